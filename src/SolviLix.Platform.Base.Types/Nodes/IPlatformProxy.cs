/*
 * Declares how a pointer string for a service is made and resolved to a node asynchronously.
 */
using System.Threading.Tasks;

namespace SolviLix.Platform.Base.Types.Nodes
{
    public interface IPlatformNodeProxy<TN>
    {
        string NewNodePointer(string serviceName);

        Task<TN> GetNodeAsync(string nodePointer);
    }
}
