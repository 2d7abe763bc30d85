/*
 * Packs every file under a folder, subfolders included, into a zip on a caller's stream, naming
 * entries by relative path, and restores such a zip by replacing the target folder with its
 * extracted tree.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using SolviLix.Platform.Base.Types.Backup;

namespace SolviLix.Platform.Base.Backup
{
    public class BackupZipper: IFileZipper
    {
        /// <summary>
        /// Must be positive, or CopyToAsync throws on the first file.
        /// </summary>
        private readonly int _bufferSize;

        public BackupZipper(int bufferSize)
        {
            _bufferSize = bufferSize;
        }

        public async Task ZipFolderToStreamAsync(string folderPath, Stream targetStream, bool leaveOpen, CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories);
            // Disposal writes the zip's central directory; leaveOpen decides whether targetStream
            // also closes.
            using (var archive = new ZipArchive(targetStream, ZipArchiveMode.Create, leaveOpen))
            {
                foreach (var fl in files)
                {
                    // Checked per file, so cancellation also takes effect between entries, not
                    // only mid-copy.
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry fileInArchive =
                        archive.CreateEntry(Path.GetRelativePath(folderPath, fl), System.IO.Compression.CompressionLevel.Fastest);
                    using (Stream entryStream = fileInArchive.Open())
                        using (FileStream fileStream = File.OpenRead(fl))
                            await fileStream.CopyToAsync(entryStream, _bufferSize, cancellationToken);
                }
            }
        }

        public void UnzipFolderFromFile(string targetFolderPath, string zipFilePath, bool overwriteTarget = true)
        {
            if (Directory.Exists(targetFolderPath))
            {
                // The flag is the recursive argument, so with false an existing non-empty folder
                // makes this throw before anything is extracted.
                Directory.Delete(targetFolderPath, overwriteTarget);
            }

            using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
            {
                archive.ExtractToDirectory(targetFolderPath);
            }
        }
    }
}
