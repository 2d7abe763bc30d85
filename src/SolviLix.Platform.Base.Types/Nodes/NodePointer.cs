/*
 * Splits a pointer string into its full ID and the service name before the first colon.
 */
using System;

namespace SolviLix.Platform.Base.Types.Nodes
{
    public class NodePointer
    {
        public NodePointer(string pointer)
        {
            // Whitespace-only input is rejected here too, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(pointer))
            {
                throw new ArgumentNullException(nameof(pointer));
            }

            ID = pointer;
            
            int i = pointer.IndexOf(":");

            // No colon (-1) or a leading colon (0) leaves Service null; "svc:abc" and "svc:" both
            // give "svc".
            if(i <= 0)
            {
                Service = null;
            }
            else if(i == pointer.Length - 1)
            {
                Service = pointer.Substring(0, i);
            }
            else
            {
                Service = pointer.Substring(0, i);
            }
        }

        public string ID { get; private set; }
        public string Service { get; private set; }
    }
}
