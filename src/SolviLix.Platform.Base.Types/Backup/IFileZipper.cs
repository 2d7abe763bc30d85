/*
 * Declares a contract for zipping a folder into a stream asynchronously and extracting a zip file
 * into a folder.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolviLix.Platform.Base.Types.Backup
{
    public interface IFileZipper
    {
        Task ZipFolderToStreamAsync(string folderPath, Stream targetStream, bool leaveOpen, CancellationToken cancellationToken);

        void UnzipFolderFromFile(string targetFolderPath, string zipFilePath, bool overwriteTarget);
    }
}
