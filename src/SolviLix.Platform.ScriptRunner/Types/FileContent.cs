/*
 * One script file: its path relative to the loading folder, and its raw bytes.
 */
namespace SolviLix.Platform.ScriptRunner.Types
{
	public class FileContent
	{
		public string Path { get; set; }
		public byte[] Content { get; set; }
	}
}
