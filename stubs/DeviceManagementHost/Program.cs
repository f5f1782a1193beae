// Stands in for the DRAVEVIO device-management host: loads the fimlet, hands it the switch of a
// network file, scans it and runs the read and write commands given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DeviceManagementHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: DeviceManagementHost NETWORK.xml [read CHANNEL ADDRESS SLOT INDEX | write CHANNEL ADDRESS SLOT INDEX HEX] ...");
                return 2;
            }

            using var host = new FimletHost(SimulatedSwitch.FromXml(XElement.Load(args[0])), new ConsoleLogger("Host"));

            foreach (var deviceType in host.Load())
            {
                Console.WriteLine($"Supported device type: {deviceType.CommunicationProfile} manufacturer {deviceType.ManufacturerId} device 0x{deviceType.DeviceModel:x4} revision {deviceType.DeviceRevision?.Major}");
            }

            try
            {
                host.Identify();
            }
            catch (GatewayFimletException exception)
            {
                Console.WriteLine($"Switch not supported: {exception.ErrorCode}: {exception.Message}");
                return 1;
            }

            var switchNode = host.CreateSwitchNode();
            Console.WriteLine($"Switch: {switchNode.Name} ({switchNode.Description})");

            var channels = new Dictionary<string, (IChannelNode Node, List<XElement> Devices)>();
            foreach (var channelElement in host.Scan(switchNode).Elements)
            {
                var channelNode = host.CreateChannelNode(switchNode, channelElement);
                var devices = host.Scan(channelNode).Elements;
                channels[channelNode.Name] = (channelNode, devices);
                Console.WriteLine($"Channel {channelNode.Name}: {devices.Count} device(s)");
                foreach (var device in devices)
                {
                    var identification = device.Element(FimletHost.Profibus + "Identification");
                    Console.WriteLine($"  address {device.Attribute("Address")?.Value} ident 0x{int.Parse(identification.Attribute("Ident_Number").Value):x4}" +
                                      $" manufacturer {identification.Attribute("MANUFACTURER_ID")?.Value} order id '{identification.Attribute("ORDER_ID")?.Value}'" +
                                      $" serial number '{identification.Attribute("SERIAL_NUMBER")?.Value}'");
                }
            }

            for (var i = 1; i < args.Length;)
            {
                var command = args[i];
                var count = command == "write" ? 6 : 5;
                if ((command != "read" && command != "write") || i + count > args.Length)
                {
                    Console.Error.WriteLine($"Unknown or incomplete command at '{command}'");
                    return 2;
                }

                var commandArgs = args.Skip(i).Take(count).ToArray();
                i += count;
                Console.Write(string.Join(" ", commandArgs) + ": ");
                if (!channels.TryGetValue(commandArgs[1], out var channel))
                {
                    Console.WriteLine("no such channel");
                    continue;
                }

                var address = commandArgs[2];
                // A device the scan did not find is addressed by its address alone.
                var device = channel.Devices.FirstOrDefault(d => d.Attribute("Address")?.Value == address)
                             ?? new XElement(FimletHost.Profibus + "ConnectionPoint", new XAttribute("Address", address));
                var request = FimletHost.ProfibusRequest(command.ToUpperInvariant(), byte.Parse(commandArgs[3]), byte.Parse(commandArgs[4]), command == "write" ? commandArgs[5] : "");
                try
                {
                    var response = host.Transfer(channel.Node, device, request);
                    Console.WriteLine($"reply '{response.Attribute("REPLY")?.Value}' error bytes {response.Attribute("RESPONSE_CODES")?.Value}");
                }
                catch (GatewayFimletException exception)
                {
                    Console.WriteLine($"failed: {exception.ErrorCode}: {exception.Message}");
                }
            }

            return 0;
        }
    }
}
