using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using SolviLix.Platform.ScriptRunner.Types;

namespace SolviLix.Platform.ScriptRunner
{
	public class ScriptFilesProvider : IScriptFilesProvider
	{
		private static readonly TimeSpan CycleDelay = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan OldDirsTimeSpan = TimeSpan.FromDays(1);
		/// <summary>
		/// Static, so one lock covers every provider instance in the process.
		/// </summary>
		private static readonly SemaphoreSlim LoadLock = new SemaphoreSlim(1, 1);

		private readonly IScriptFilesSource _serviceManager;
		private readonly TimeSpan _timeout;

		private const string RootFilesFolder = "AppScriptFiles";
		private const string ReadyFolderPrefix = "Version_";
		private const string LoadingFolderPrefix = "Loading_";
		private const int OldDirsToKeep = 2;

		public ScriptFilesProvider(IScriptFilesSource serviceManager, TimeSpan timeout)
		{
			_serviceManager = serviceManager;
			_timeout = timeout;
		}

		/// <summary>
		/// Gets files and saves to file system
		/// Cleans old
		/// </summary>
		public async Task<IEnumerable<string>> GetScriptFilesAsync(string version, string scriptsPathPrefix = "../")
		{
			var readyFolder = ReadyFolderPrefix + version;
			var root = Path.Combine(Directory.GetCurrentDirectory(), RootFilesFolder);
			var loading = Path.Combine(root, LoadingFolderPrefix + version);
			var ready = Path.Combine(root, readyFolder);

			var startTime = DateTime.UtcNow;

			// one caller at a time decides and loads: the others wait here, then find the ready folder
			await LoadLock.WaitAsync();
			try
			{
				// A ready folder means a finished copy of that version. A loading folder means a
				// load is in progress or was abandoned.
				if (!await Task.Run(() => Directory.Exists(ready)))
				{
					if (Directory.Exists(loading))
					{ // wait until ready folder appears or time to wait expired
						while (!await Task.Run(() => Directory.Exists(ready)))
						{
							// After _timeout from the start of this call, the loading folder is
							// treated as abandoned: it is deleted and the files are loaded here.
							if (DateTime.UtcNow.Subtract(startTime) > _timeout)
							{ // time to wait elapsed, other parallel instance probably stuck
								await DirectoryDeleteAsync(loading);
								await LoadFilesAsync(loading, ready, root);
								break;
							}
							await Task.Delay(CycleDelay);
						}
					}
					else
					{
						await LoadFilesAsync(loading, ready, root);
					}
				}
			}
			finally
			{
				LoadLock.Release();
			}

			// create json structure composed of local file paths (to node 'require' file according to structure [relative path + file name])
			var nodeFiles = new List<string>();
			if (Directory.Exists(ready))
			{
				var localFiles = await Task.Run(() => Directory.GetFiles(ready, "*", SearchOption.AllDirectories));
				foreach (var file in localFiles)
				{
					// The path is made relative to the ready folder with forward slashes. With
					// prefix "../" and version "5", ready\lib\a.js becomes
					// "../AppScriptFiles/Version_5/lib/a.js".
					var nodeFileName = file.Substring(ready.Length + 1).Replace(@"\", "/");
					nodeFiles.Add(scriptsPathPrefix + RootFilesFolder + "/" + readyFolder + "/" + nodeFileName);
				}
			}

			return nodeFiles;
		}

		/// <summary>
		/// Loads files from services to file system
		/// </summary>
		private async Task LoadFilesAsync(string loading, string ready, string root)
		{
			var files = await _serviceManager.GetScriptFilesAsync();
			// If the source gives null or no files, nothing is written and no ready folder
			// appears, so the caller gets an empty list.
			if (files?.Any() ?? false)
			{
				await Task.Run(() => Directory.CreateDirectory(loading));
				// The trailing separator keeps a sibling such as "Loading_5x" from passing the
				// prefix check for "Loading_5".
				var loadingRoot = Path.GetFullPath(loading).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				// write known files
				foreach (var file in files)
				{
					var filePath = Path.GetFullPath(Path.Combine(loading, file.Path));
					// Any entry whose resolved path falls outside the loading folder stops the
					// whole load.
					if (!filePath.StartsWith(loadingRoot, StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidDataException($"Script file path '{file.Path}' is outside of the script files folder.");
					}
					var fileDir = Path.GetDirectoryName(filePath);
					if (!await Task.Run(() => Directory.Exists(fileDir)))
					{
						await Task.Run(() => Directory.CreateDirectory(fileDir));
					}
					await WriteFileAsync(file.Content, filePath);
				}
				// clear ready if exists
				if (await Task.Run(() => Directory.Exists(ready)))
				{
					await DirectoryDeleteAsync(ready);
				}
				// rename
				await Task.Run(() => Directory.Move(loading, ready));
				await CleanupOldFoldersAsync(ready, root);
			}
		}

		private static async Task WriteFileAsync(byte[] fileContent, string filePath)
		{
			using (var sourceStream = new MemoryStream(fileContent))
			using (var destinationStream = File.Create(filePath))
				await sourceStream.CopyToAsync(destinationStream);
		}

		private static Task DirectoryDeleteAsync(string path)
		{
			return Task.Run(() => { Directory.Delete(path, true); });
		}

		/// <summary>
		/// Cleans directories created more than 1 day ago, except the 2 most recent of them
		/// </summary>
		/// <param name="ready">ready directory</param>
		/// <param name="root">root directory</param>
		private async Task CleanupOldFoldersAsync(string ready, string root)
		{
			// Local time, to match Directory.GetCreationTime.
			var currDt = DateTime.Now;
			var oldReadyDirs = Directory.EnumerateDirectories(root, ReadyFolderPrefix + "*")
				.Where(d => d != ready);
			// Only folders older than a day are considered, and the two newest of those are kept.
			// Out of five old folders, three are deleted. Folders younger than a day are never
			// deleted.
			var toDelete = oldReadyDirs
				.Select(d => new { Folder = d, CreationTime = Directory.GetCreationTime(d) })
				.ToList()
				.Where(d => currDt.Subtract(d.CreationTime) > OldDirsTimeSpan)
				.OrderByDescending(d => d.CreationTime)
				.Skip(OldDirsToKeep)
				.ToList();
			foreach (var dir in toDelete)
			{
				await DirectoryDeleteAsync(dir.Folder);
			}
		}
	}
}
