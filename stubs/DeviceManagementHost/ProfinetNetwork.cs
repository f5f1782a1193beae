// Stands in for the DRAVEVIO device-management host: its own PROFINET network node and channel,
// through which the fimlet reaches the switch.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.NodeAttributes;

namespace DeviceManagementHost
{
    /// <summary>
    /// The host's network node: the parent of the PROFINET channel, with no parents of its own.
    /// </summary>
    public sealed class ProfinetNetworkNode : IGatewayNode
    {
        public ProfinetNetworkNode(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string SourceName => Name;

        public IScanner Scanner => null;

        public string Description => "PROFINET network";

        public IReadOnlyDictionary<IChannelNode, IReadOnlyList<XElement>> ParentChannelNodes { get; } = new Dictionary<IChannelNode, IReadOnlyList<XElement>>();

        public Task<IConnection> ConnectAsync(IFimOperationContext operationContext) => throw new NotSupportedException();

        public Task<IChannelNode> CreateChannelNodeAsync(XElement scannedNodeElement) => throw new NotSupportedException();

        public void AddOrUpdateParentChannel(IChannelNode parentChannel, IReadOnlyList<XElement> scannedNodeElements) => throw new NotSupportedException();

        public void RemoveParentChannel(IChannelNode parentChannel) => throw new NotSupportedException();

        public Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor) => throw new NotSupportedException();

        public Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor) => throw new NotSupportedException();
    }

    /// <summary>
    /// The host's PROFINET channel; its connections hand each sendData to the simulated switch.
    /// </summary>
    public sealed class ProfinetChannel : IChannelNode
    {
        private readonly SimulatedSwitch _switch;

        public ProfinetChannel(ProfinetNetworkNode network, SimulatedSwitch simulatedSwitch)
        {
            ParentGatewayNode = network;
            _switch = simulatedSwitch;
            ScannedNodeElement = new XElement("PROFINET");
        }

        public string Name => "PROFINET";

        public string SourceName => Name;

        public IScanner Scanner => null;

        public string CommunicationProfile => "profinet_io";

        public CommunicationDirection? CommunicationDirection => null;

        public XElement ScannedNodeElement { get; set; }

        public IGatewayNode ParentGatewayNode { get; }

        public TransferPriority? MaximumQueuedPriority => null;

        public IAddressSetter AddressSetter => null;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        public Task<IConnection> ConnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement)
        {
            return Task.FromResult<IConnection>(new ProfinetConnection(this, scannedChildNodeElement, _switch));
        }

        public async Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, Func<IExecutionContext, Task> executor)
        {
            var connection = await ConnectAsync(operationContext, scannedChildNodeElement);
            await connection.ExecuteAsync(operationContext, executor);
            return connection;
        }

        public async Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, Func<IExecutionContext, Task> executor)
        {
            var connection = await ConnectAsync(operationContext, scannedChildNodeElement);
            try
            {
                await connection.ExecuteAsync(operationContext, executor);
            }
            finally
            {
                await connection.DisconnectAsync(operationContext);
            }
        }

        public Task ScheduleExecutionAsync(IFimOperationContext operationContext, IConnection parentConnection, Func<Task> executor) => throw new NotSupportedException();
    }

    public sealed class ProfinetConnection : IConnection, IExecutionContext
    {
        private readonly SimulatedSwitch _switch;
        private IFimOperationContext _operationContext;

        public ProfinetConnection(IChannelNode channel, XElement scannedNodeElement, SimulatedSwitch simulatedSwitch)
        {
            ConnectedChannel = channel;
            ScannedNodeElement = scannedNodeElement;
            _switch = simulatedSwitch;
        }

        public IReadOnlyList<string> CommunicationProfileStack => new[] { ConnectedChannel.CommunicationProfile };

        public IChannelNode ConnectedChannel { get; }

        public XElement ScannedNodeElement { get; }

        public CommunicationStateValue Status { get; private set; } = CommunicationStateValue.Connected;

        public event PropertyChangedEventHandler PropertyChanged;

        IFimOperationContext IExecutionContext.OperationContext => _operationContext;

        IConnection IExecutionContext.Connection => this;

        /// <summary>
        /// Runs the executor with this connection as its execution context.
        /// </summary>
        public Task ExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            _operationContext = operationContext;
            return executor(this);
        }

        async Task<IEnumerable<XElement>> IExecutionContext.TransferAsync(IEnumerable<XElement> requests, CancellationToken cancellationToken)
        {
            // A real network answers later; the fimlet's code resumes on the worker thread.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            return requests.Select(_switch.Answer).ToList();
        }

        public Task DisconnectAsync(IFimOperationContext operationContext)
        {
            Status = CommunicationStateValue.Disconnected;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            return Task.CompletedTask;
        }
    }
}
