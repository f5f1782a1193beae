// Stands in for the DRAVEVIO device-management host: loads the fimlet and drives its nodes on the
// worker thread, over its PROFINET channel to the simulated switch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using AplSwitchesFimlet;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DeviceManagementHost
{
    public sealed class FimletHost : IDisposable
    {
        public static readonly XNamespace Profibus = "http://PI/2012/FDI/PROFILE/PROFIBUS";

        private readonly ILogger _logger;
        private int _invokeCount;

        public FimletHost(SimulatedSwitch simulatedSwitch, ILogger logger)
        {
            _logger = logger;
            Switch = simulatedSwitch;
            Channel = new ProfinetChannel(new ProfinetNetworkNode("Network"), simulatedSwitch);
        }

        public WorkerThread WorkerThread { get; } = new WorkerThread();

        public SimulatedSwitch Switch { get; }

        /// <summary>
        /// The host's PROFINET channel the switch was found on.
        /// </summary>
        public ProfinetChannel Channel { get; }

        public IGatewayFimlet Fimlet { get; private set; }

        public OperationContext NewOperation()
        {
            return new OperationContext("invoke-" + ++_invokeCount);
        }

        public IReadOnlyList<DeviceTypeInfo> Load()
        {
            return WorkerThread.Run(() =>
            {
                Fimlet = new GatewayFimletFactory().Create();
                Fimlet.Initialize(new HostConfiguration(), _logger, WorkerThread);
                return Task.FromResult<IReadOnlyList<DeviceTypeInfo>>(Fimlet.SupportedDeviceTypes.ToList());
            });
        }

        public DeviceIdentity Identify()
        {
            return WorkerThread.Run(() => Fimlet.DetermineDeviceIdentityAsync(Channel, Switch.ConnectionPoint));
        }

        public IGatewayNode CreateSwitchNode()
        {
            return WorkerThread.Run(() => Fimlet.CreateGatewayNodeAsync(Channel, new[] { Switch.ConnectionPoint }));
        }

        /// <summary>
        /// The last state the scanner reported, with every element it reported.
        /// </summary>
        public (ScanState State, List<XElement> Elements) Scan(INodeBase node)
        {
            return WorkerThread.Run(async () =>
            {
                var state = ScanState.Error;
                var elements = new List<XElement>();
                await node.Scanner.ScanAsync(NewOperation(), (scanState, scannedNodeElements) =>
                {
                    state = scanState;
                    elements.AddRange(scannedNodeElements);
                    return Task.CompletedTask;
                });
                return (state, elements);
            });
        }

        public IChannelNode CreateChannelNode(IGatewayNode switchNode, XElement scannedNodeElement)
        {
            return WorkerThread.Run(() => switchNode.CreateChannelNodeAsync(scannedNodeElement));
        }

        /// <summary>
        /// Connects to the device through its channel node, transfers one request and disconnects.
        /// </summary>
        public XElement Transfer(IChannelNode channelNode, XElement device, XElement request)
        {
            return WorkerThread.Run(async () =>
            {
                var operation = NewOperation();
                var connection = await channelNode.ConnectAsync(operation, device);
                try
                {
                    XElement response = null;
                    await connection.ExecuteAsync(operation, async executionContext =>
                        response = (await executionContext.TransferAsync(new[] { request }, operation.CancellationToken)).Single());
                    return response;
                }
                finally
                {
                    await connection.DisconnectAsync(operation);
                }
            });
        }

        public static XElement ProfibusRequest(string operation, byte slot, byte index, string hexValue = "")
        {
            return new XElement(Profibus + "sendData",
                new XAttribute("OPERATION", operation),
                new XAttribute("SLOT", slot),
                new XAttribute("INDEX", index),
                new XAttribute("REQUEST", hexValue));
        }

        public void Dispose()
        {
            WorkerThread.Dispose();
        }

        private sealed class HostConfiguration : IConfiguration
        {
        }
    }
}
