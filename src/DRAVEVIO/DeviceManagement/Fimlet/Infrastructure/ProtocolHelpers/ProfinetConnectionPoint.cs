/*
 * Immutable record of a PROFINET device's identity and network settings, as filled in by
 * ProfinetProtocol.ParseConnectionPointElement. Vendor and device ids arrive as parsed numbers.
 * MAC, IPv4, subnet mask, gateway and DNS name are raw attribute text that is empty when absent,
 * while Position may be null.
 */
namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal class ProfinetConnectionPoint
    {
        public ProfinetConnectionPoint(string macAddress, ushort vendorId, ushort deviceId, string ipAddress,
            string subnetMask, string gateway, string dnsName, string position)
        {
            MacAddress = macAddress;
            VendorId = vendorId;
            DeviceId = deviceId;
            IPAddress = ipAddress;
            SubnetMask = subnetMask;
            Gateway = gateway;
            DnsName = dnsName;
            Position = position;
        }

        public ushort DeviceId { get; }

        public ushort VendorId { get; }

        public string MacAddress { get; }

        public string IPAddress { get; }

        public string SubnetMask { get; }

        public string Gateway { get; }

        public string DnsName { get; }

        public string Position { get; }

    }
}
