/*
 * Every test builds a fresh FimletHost over a SimulatedSwitch parsed from a small network XML, so
 * switch state such as written parameters or a pending FAP request never carries from one test to
 * the next. LoadedHost fixes vendor 93 and lets a test vary the DeviceID and the FAPs.
 * FirstChannelWithDevice follows the order the calls need: switch node, switch scan, channel node,
 * channel scan. Tests that drive the fimlet's async code directly wrap it in
 * host.WorkerThread.Run, and the asserts after that call check what it left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeviceManagementHost;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.NodeNameFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using Xunit;

namespace AplSwitchesFimlet.Tests
{
    /// <summary>
    /// Each job of the fimlet, run as the host stand-in runs it, against the simulated switch.
    /// </summary>
    public class FimletJobTests
    {
        /// <summary>
        /// By position the FAPs get channel numbers 1 to 3. The second has no Name, so the switch
        /// fails its name read at index 0x2003. The third has no Device, so its device count at
        /// index 0x2000 is 0. Device 5 holds the one parameter, slot 1 index 10, that the transfer
        /// test reads and writes.
        /// </summary>
        private const string Faps =
            "<Fap Slot='1' Subslot='1' Name='Line A'>" +
            "  <Device Address='5' IdentNumber='0x9700' ManufacturerId='42' OrderId='ORDER-5' SerialNumber='SERIAL-5'>" +
            "    <Parameter Slot='1' Index='10' Value='0A0B'/>" +
            "  </Device>" +
            "</Fap>" +
            "<Fap Slot='1' Subslot='2'><Device Address='7' IdentNumber='0x9701' ManufacturerId='42' OrderId='O' SerialNumber='S'/></Fap>" +
            "<Fap Slot='2' Subslot='1' Name='Empty'/>";

        /// <summary>
        /// The faps argument replaces the children of Switch, and deviceId replaces the DeviceID
        /// that the switch reports in its PROFINET identification.
        /// </summary>
        private static FimletHost LoadedHost(string faps = Faps, string deviceId = "0x2005")
        {
            var network = XElement.Parse($"<Network><Switch VendorID='93' DeviceID='{deviceId}' DNSName='switch-1' MAC='00-11-22-33-44-55'>{faps}</Switch></Network>");
            var host = new FimletHost(SimulatedSwitch.FromXml(network), new ConsoleLogger("Test"));
            // Each test gets a host on which Load has already run; LoadReportsBothSwitchModels
            // calls it a second time to obtain the device types.
            host.Load();
            return host;
        }

        /// <summary>
        /// With the default FAPs this yields channel Line A and device 5, since both are the first
        /// elements their scans return.
        /// </summary>
        private static (IGatewayNode SwitchNode, IChannelNode Channel, XElement Device) FirstChannelWithDevice(FimletHost host)
        {
            var switchNode = host.CreateSwitchNode();
            var channel = host.CreateChannelNode(switchNode, host.Scan(switchNode).Elements[0]);
            return (switchNode, channel, host.Scan(channel).Elements[0]);
        }

        [Fact]
        public void LoadReportsBothSwitchModels()
        {
            using var host = LoadedHost();
            var deviceTypes = host.Load();

            // Both models come back even though this switch reports DeviceID 0x2005 only, and the
            // vendor 93 from the network file reappears as ManufacturerId.
            Assert.Equal(new ushort[] { 0x2005, 0x2006 }, deviceTypes.Select(deviceType => deviceType.DeviceModel));
            Assert.All(deviceTypes, deviceType => Assert.Equal(("profinet_io", 93u), (deviceType.CommunicationProfile, deviceType.ManufacturerId)));

            // a node type without scanner has no channel node types, given or not
            var deviceTypeInfo = new DeviceTypeInfo("profinet_io", "1", "", 93, 0x2005, null);
            Assert.Empty(new GatewayNodeType("profinet_io", deviceTypeInfo, "", nodeNameFactory: new NodeNameFactory("{tag}")).ChannelNodeTypes);
            Assert.Equal(1, new GatewayNodeType("profinet_io", deviceTypeInfo, "", nodeNameFactory: new NodeNameFactory("{tag}"), maxPendingExecutionContextsPerModule: 1, channelNodeTypes: null).MaxPendingExecutionContextsPerModule);
        }

        [Fact]
        public void IdentifyAcceptsTheSwitchAndRefusesOtherDevices()
        {
            using (var host = LoadedHost())
            {
                // DeviceID 0x2005 is one of the loaded models, so Identify gives null. The unknown
                // 0x1234 below makes it throw instead.
                Assert.Null(host.Identify());
            }

            using (var host = LoadedHost(deviceId: "0x1234"))
            {
                var error = Assert.Throws<GatewayFimletException>(() => host.Identify());
                Assert.Equal(GatewayFimletErrorCode.NoSuitableFimletFound, error.ErrorCode);
            }
        }

        [Fact]
        public void CreateSwitchNodeNamesItAfterItsDnsName()
        {
            using var host = LoadedHost(deviceId: "0x2006");
            var switchNode = host.CreateSwitchNode();

            // The DNSName attribute switch-1 from the network file follows the prefix "ARS, ".
            Assert.Equal("ARS, switch-1", switchNode.Name);
            Assert.Equal("Ethernet-APL Rail Switch ia", switchNode.Description);
        }

        [Fact]
        public void ChannelScanListsFapsWithDevices()
        {
            using (var host = LoadedHost())
            {
                var (state, channels) = host.Scan(host.CreateSwitchNode());

                Assert.Equal(ScanState.Completed, state);
                // the FAP without devices is skipped; the one without a readable name is named by its position
                Assert.Equal(new[] { "Line A", "S2" }, channels.Select(channel => (string)channel.Attribute("channel")));
                // fapApi is the fieldbus integration API 0x4600 in decimal (4 × 4096 + 6 × 256 =
                // 17920). Slot 1 and subslot 2 are the second FAP's values from the network file.
                Assert.Equal(("17920", "1", "2"), ((string)channels[1].Attribute("fapApi"), (string)channels[1].Attribute("fapSlot"), (string)channels[1].Attribute("fapSubSlot")));
            }

            using (var host = LoadedHost(faps: ""))
            {
                // With no FAP at all the scan does not come back empty: it returns one bare
                // ProfibusPa element named S, without the fapApi, fapSlot or fapSubSlot
                // attributes.
                var placeholder = Assert.Single(host.Scan(host.CreateSwitchNode()).Elements);
                Assert.Equal("<ProfibusPa channel=\"S\" />", placeholder.ToString());
            }
        }

        [Fact]
        public void ChannelNodesAreCreatedForChannelElementsOnly()
        {
            using var host = LoadedHost();
            var switchNode = host.CreateSwitchNode();
            var channel = host.CreateChannelNode(switchNode, host.Scan(switchNode).Elements[0]);

            // The node takes the FAP's Name and the PROFIBUS PA profile, and its parent is the
            // very switch node passed in.
            Assert.Equal("Line A", channel.Name);
            Assert.Equal("profibus_pa", channel.CommunicationProfile);
            Assert.Same(switchNode, channel.ParentGatewayNode);
            // An element with another name gives null rather than an exception.
            Assert.Null(host.CreateChannelNode(switchNode, new XElement("Other")));
        }

        [Fact]
        public void DeviceScanReadsIdentityOfEachDevice()
        {
            using var host = LoadedHost();
            var (switchNode, channel, device) = FirstChannelWithDevice(host);
            var identification = device.Element(FimletHost.Profibus + "Identification");

            // Ident_Number 38656 is 0x9700 in decimal (151 × 256), which is device 5's
            // IdentNumber; the other three values are copied as the network file gives them.
            Assert.Equal("5", (string)device.Attribute("Address"));
            Assert.Equal(new[] { "38656", "42", "ORDER-5", "SERIAL-5" },
                new[] { "Ident_Number", "MANUFACTURER_ID", "ORDER_ID", "SERIAL_NUMBER" }.Select(name => (string)identification.Attribute(name)));

            // the placeholder channel has no FAP to scan
            var placeholder = host.CreateChannelNode(switchNode, XElement.Parse("<ProfibusPa channel='S'/>"));
            // Scan is called twice, once for each member of the tuple, and both results must be
            // completed and empty.
            Assert.Equal((ScanState.Completed, 0), (host.Scan(placeholder).State, host.Scan(placeholder).Elements.Count));
        }

        [Fact]
        public void TransferReadsAndWritesDeviceParameters()
        {
            using var host = LoadedHost();
            var (_, channel, device) = FirstChannelWithDevice(host);
            // Joins REPLY and RESPONSE_CODES, so "/80B000" reads as an empty reply with error
            // bytes 80B000.
            string Reply(XElement response) => $"{response.Attribute("REPLY").Value}/{response.Attribute("RESPONSE_CODES").Value}";

            // Each transfer passes through the simulated FAP, whose first poll after a request
            // answers busy. A success here therefore shows that the fimlet polls index 0xB1C2
            // again.
            Assert.Equal("0A0B/000000", Reply(host.Transfer(channel, device, FimletHost.ProfibusRequest("READ", 1, 10))));
            // The write stores 0C0D0E in device 5's parameter table, and the switch keeps it, so
            // the next read returns the new value instead of 0A0B.
            Assert.Equal("/000000", Reply(host.Transfer(channel, device, FimletHost.ProfibusRequest("WRITE", 1, 10, "0C0D0E"))));
            Assert.Equal("0C0D0E/000000", Reply(host.Transfer(channel, device, FimletHost.ProfibusRequest("READ", 1, 10))));
            // Slot 1 index 11 is not in the table. The FAP's error bytes come back as
            // RESPONSE_CODES, and Transfer returns instead of throwing.
            Assert.Equal("/80B000", Reply(host.Transfer(channel, device, FimletHost.ProfibusRequest("READ", 1, 11))));

            var absent = new XElement(FimletHost.Profibus + "ConnectionPoint", new XAttribute("Address", 9));
            // Address 9 is not behind the FAP, so the FAP answers with status 0x0080 and error
            // 0x9215. The fimlet reports this as an exception, not as error bytes.
            var error = Assert.Throws<GatewayFimletException>(() => host.Transfer(channel, absent, FimletHost.ProfibusRequest("READ", 1, 10)));
            Assert.Equal(GatewayFimletErrorCode.FieldbusConnectionLost, error.ErrorCode);
        }

        [Fact]
        public void ChannelQueueRunsOneAtATimeHighestPriorityFirst()
        {
            using var host = LoadedHost();
            var (_, channel, _) = FirstChannelWithDevice(host);
            var order = new List<string>();
            var maximumQueuedPriorities = new List<TransferPriority?>();
            // Records MaximumQueuedPriority each time the channel raises PropertyChanged, so the
            // assert at the end can check every change of the highest waiting priority.
            channel.PropertyChanged += (sender, e) => maximumQueuedPriorities.Add(channel.MaximumQueuedPriority);

            host.WorkerThread.Run(async () =>
            {
                var gate = new TaskCompletionSource<bool>();
                var cancellation = new CancellationTokenSource();
                // Every body records its name and then awaits the gate, so the first body to run
                // holds the channel until the gate is set.
                Task Schedule(string name, TransferPriority priority, CancellationToken cancellationToken = default) =>
                    channel.ScheduleExecutionAsync(new OperationContext(name, priority, cancellationToken), null, async () =>
                    {
                        order.Add(name);
                        await gate.Task;
                    });

                // The channel is idle, so running starts at once; low, high and cancelled wait
                // behind it.
                var running = Schedule("running", TransferPriority.Normal);
                var low = Schedule("low", TransferPriority.Low);
                var high = Schedule("high", TransferPriority.High);
                var cancelled = Schedule("cancelled", TransferPriority.Highest, cancellation.Token);
                Assert.Equal(TransferPriority.Highest, channel.MaximumQueuedPriority);

                cancellation.Cancel();
                // The cancelled entry leaves the queue without running, so its name never reaches
                // order.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
                // Opening the gate lets running finish. High then runs before low, although it was
                // scheduled after low.
                gate.SetResult(true);
                await Task.WhenAll(running, low, high);
            });

            Assert.Equal(new[] { "running", "high", "low" }, order);
            // Trace: queuing low, high and cancelled gives Low, High, Highest. Removing cancelled
            // drops it to High. Taking high to run leaves Low, and taking low empties the queue,
            // which gives null.
            Assert.Equal(new TransferPriority?[] { TransferPriority.Low, TransferPriority.High, TransferPriority.Highest, TransferPriority.High, TransferPriority.Low, null }, maximumQueuedPriorities);
        }

        [Fact]
        public void SwitchNodeParentChannelsDecideWhereItConnects()
        {
            using var host = LoadedHost();
            var switchNode = host.CreateSwitchNode();
            var connectionPoint = host.Switch.ConnectionPoint;

            // A parent channel accepts one scanned element for the switch; a list of two, even
            // identical ones, is refused.
            Assert.Throws<InvalidOperationException>(() => switchNode.AddOrUpdateParentChannel(host.Channel, new[] { connectionPoint, connectionPoint }));

            XElement reply = null;
            host.WorkerThread.Run(() => switchNode.ConnectExecuteAndDisconnectAsync(host.NewOperation(), async executionContext =>
            {
                // INDEX 8192 is 0x2000, the device count read. The FAP at slot 1 subslot 1 holds
                // one device, so the reply is 01.
                var request = XElement.Parse("<sendData OPERATION='READ' API='17920' SLOT='1' SUBSLOT='1' INDEX='8192' REQUEST=''/>");
                reply = (await executionContext.TransferAsync(new[] { request }, CancellationToken.None)).Single();
            }));
            Assert.Equal("01", (string)reply.Attribute("REPLY"));

            switchNode.RemoveParentChannel(host.Channel);
            Assert.Empty(switchNode.ParentChannelNodes);
            // Without a parent channel the switch node has nothing to connect through, so
            // ConnectAsync fails with NodeConnectionFailed.
            var error = Assert.Throws<GatewayFimletException>(() => host.WorkerThread.Run(() => switchNode.ConnectAsync(host.NewOperation())));
            Assert.Equal(GatewayFimletErrorCode.NodeConnectionFailed, error.ErrorCode);
            // Removing a channel that is no longer a parent throws.
            Assert.Throws<InvalidOperationException>(() => switchNode.RemoveParentChannel(host.Channel));
        }

        [Fact]
        public void SwitchNodeConnectionStaysClosedOnceDisconnected()
        {
            using var host = LoadedHost();
            var switchNode = host.CreateSwitchNode();
            host.WorkerThread.Run(async () =>
            {
                var operation = host.NewOperation();
                var connection = await switchNode.ConnectAsync(operation);
                IConnection profinetConnection = null;
                // Keeps the connection the executor sees, so it can be disconnected on its own
                // below.
                await connection.ExecuteAsync(operation, executionContext => Task.FromResult(profinetConnection = executionContext.Connection));
                var changes = 0;
                connection.PropertyChanged += (sender, e) => changes++;
                await connection.DisconnectAsync(operation);
                await profinetConnection.DisconnectAsync(operation);
                // Disconnecting the captured connection after the outer connection is already
                // closed raises no further change on the outer one, so changes stays at 1.
                Assert.Equal(1, changes);

                // the connection is lost and cannot be repaired before the disconnect
                connection = await switchNode.ConnectAsync(operation);
                switchNode.RemoveParentChannel(host.Channel);
                // The executor itself throws a connection-lost error, and ExecuteAsync passes a
                // GatewayFimletException out.
                await Assert.ThrowsAsync<GatewayFimletException>(() => connection.ExecuteAsync(operation, executionContext =>
                    throw new GatewayFimletException(GatewayFimletErrorCode.BoundDuringExecuteConnectionLost, executionContext.Connection.ConnectedChannel, "lost")));
                await connection.DisconnectAsync(operation);
                // Adding the channel back does not reopen the disconnected connection:
                // ExecuteAsync throws without calling the executor.
                switchNode.AddOrUpdateParentChannel(host.Channel, new[] { host.Switch.ConnectionPoint });
                var executed = false;
                await Assert.ThrowsAsync<GatewayFimletException>(() => connection.ExecuteAsync(operation, executionContext => Task.FromResult(executed = true)));
                Assert.False(executed);
            });
        }
    }
}
