/*
 * Supplies script files to the script runner. It reads the application's common data from the
 * business service manager and copies each file's content and full path into a FileContent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SolviLix.Platform.SF.ActorsBase.Services;

using SolviLix.Platform.ScriptRunner.Types;


namespace SolviLix.Platform.SF.ActorsBase.Providers
{
    public class ScriptFileSourceManager : IScriptFilesSource
    {
        private readonly IBusinessServiceManager _serviceManager;

        public ScriptFileSourceManager(IBusinessServiceManager serviceManager)
        {
            this._serviceManager = serviceManager;
        }

        public async Task<List<FileContent>> GetScriptFilesAsync()
        {
            var appData =  await this._serviceManager.GetApplicationCommonData();
            // If the common data or its ScriptFiles is null, the result is null rather than an
            // empty list; FullPath becomes Path.
            return appData?.ScriptFiles?.Select(f=>new FileContent{Content = f.Content, Path = f.FullPath}).ToList();
        }
    }
}
