// Stands in for the DRAVEVIO device-management host's plug-in interface assembly: only the members
// that the fimlet and the host stand-in use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.NodeAttributes;

namespace DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway
{
    public interface INodeBase
    {
        string Name { get; }

        string SourceName { get; }

        /// <summary>
        /// Null when the node cannot be scanned.
        /// </summary>
        IScanner Scanner { get; }
    }

    /// <summary>
    /// A node reachable through several parent channels.
    /// </summary>
    public interface INodeWithMultipleParents : INodeBase
    {
        IReadOnlyDictionary<IChannelNode, IReadOnlyList<XElement>> ParentChannelNodes { get; }

        Task<IConnection> ConnectAsync(IFimOperationContext operationContext);
    }

    public interface IGatewayNode : INodeWithMultipleParents
    {
        string Description { get; }

        Task<IChannelNode> CreateChannelNodeAsync(XElement scannedNodeElement);

        void AddOrUpdateParentChannel(IChannelNode parentChannel, IReadOnlyList<XElement> scannedNodeElements);

        void RemoveParentChannel(IChannelNode parentChannel);

        Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor);

        Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor);
    }

    /// <summary>
    /// A channel of a gateway node; its devices are the scanned child node elements.
    /// </summary>
    public interface IChannelNode : INodeBase, INotifyPropertyChanged
    {
        string CommunicationProfile { get; }

        CommunicationDirection? CommunicationDirection { get; }

        XElement ScannedNodeElement { get; set; }

        IGatewayNode ParentGatewayNode { get; }

        /// <summary>
        /// Highest priority of the work waiting on this channel; null when none waits.
        /// </summary>
        TransferPriority? MaximumQueuedPriority { get; }

        Task<IConnection> ConnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement);

        Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, Func<IExecutionContext, Task> executor);

        Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, Func<IExecutionContext, Task> executor);

        Task ScheduleExecutionAsync(IFimOperationContext operationContext, IConnection parentConnection, Func<Task> executor);

        IAddressSetter AddressSetter { get; }
    }

    public interface IAddressSetter
    {
    }

    public enum CommunicationDirection
    {
    }

    public interface IScanner
    {
        Task ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification);
    }

    public delegate Task ScanNotification(ScanState scanState, IEnumerable<XElement> scannedNodeElements);

    public enum ScanState
    {
        NodeAvailable,
        Completed,
        Cancelled,
        Error,
    }

    public interface IConnection : INotifyPropertyChanged
    {
        IReadOnlyList<string> CommunicationProfileStack { get; }

        IChannelNode ConnectedChannel { get; }

        XElement ScannedNodeElement { get; }

        CommunicationStateValue Status { get; }

        Task ExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor);

        Task DisconnectAsync(IFimOperationContext operationContext);
    }

    /// <summary>
    /// Handed to an executor while it runs on a connection.
    /// </summary>
    public interface IExecutionContext
    {
        IFimOperationContext OperationContext { get; }

        IConnection Connection { get; }

        /// <summary>
        /// Sends the requests in order and returns one response each.
        /// </summary>
        Task<IEnumerable<XElement>> TransferAsync(IEnumerable<XElement> requests, CancellationToken cancellationToken);
    }

    /// <summary>
    /// One operation of the host, with its priority and cancellation.
    /// </summary>
    public interface IFimOperationContext
    {
        string InvokeId { get; }

        DynamicPriority Priority { get; }

        CancellationToken CancellationToken { get; }

        IFimOperationContext CreateChildOperationContext(string name);
    }

    /// <summary>
    /// A priority that can be raised while its operation waits or runs.
    /// </summary>
    public class DynamicPriority
    {
        public DynamicPriority(TransferPriority priority)
        {
            Priority = priority;
        }

        public TransferPriority Priority { get; private set; }

        /// <summary>
        /// Raises the priority to the given one; a lower one leaves it as it is.
        /// </summary>
        public void Boost(TransferPriority priority)
        {
            if (priority > Priority)
            {
                Priority = priority;
            }
        }
    }

    /// <summary>
    /// Ordered from low to high.
    /// </summary>
    public enum TransferPriority
    {
        Low,
        Normal,
        High,
        Highest,
    }
}

namespace DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.NodeAttributes
{
    public enum CommunicationStateValue
    {
        Disconnected,
        Connected,
    }
}
