/*
 * Remoting contract for a service that returns its backup settings as a data contract and takes a
 * cancellable backup on request.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Services.Remoting;
using SolviLix.Platform.SF.ActorsBase.ActorContracts;

namespace SolviLix.Platform.SF.ActorsBase.Interfaces
{
    public interface IBackupActorService: IService
    {
        Task<BackupConfigurationContract> GetBackupConfiguration();

        Task TakeBackupAsync(CancellationToken cancellationToken);
    }
}
