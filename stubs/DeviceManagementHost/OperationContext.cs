// Stands in for the DRAVEVIO device-management host: the context of one of its operations.
using System.Threading;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DeviceManagementHost
{
    public sealed class OperationContext : IFimOperationContext
    {
        public OperationContext(string invokeId, TransferPriority priority = TransferPriority.Normal, CancellationToken cancellationToken = default)
        {
            InvokeId = invokeId;
            Priority = new DynamicPriority(priority);
            CancellationToken = cancellationToken;
        }

        public string InvokeId { get; }

        public DynamicPriority Priority { get; }

        public CancellationToken CancellationToken { get; }

        public IFimOperationContext CreateChildOperationContext(string name)
        {
            return new OperationContext(InvokeId + "." + name, Priority.Priority, CancellationToken);
        }
    }
}
