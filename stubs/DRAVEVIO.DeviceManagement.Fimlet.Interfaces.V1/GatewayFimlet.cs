// Stands in for the DRAVEVIO device-management host's plug-in interface assembly: only the members
// that the fimlet and the host stand-in use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway
{
    /// <summary>
    /// Entry point the host looks for in a gateway fimlet assembly.
    /// </summary>
    public interface IGatewayFimletFactory
    {
        IGatewayFimlet Create();
    }

    /// <summary>
    /// A fimlet that creates gateway nodes for the device types it supports.
    /// </summary>
    public interface IGatewayFimlet
    {
        void Initialize(IConfiguration configuration, ILogger logger, IWorkerThread workerThread);

        IEnumerable<DeviceTypeInfo> SupportedDeviceTypes { get; }

        Task<DeviceIdentity> DetermineDeviceIdentityAsync(IChannelNode parentChannel, XElement scannedNodeElement);

        Task<IGatewayNode> CreateGatewayNodeAsync(IChannelNode parentChannelNode, IReadOnlyList<XElement> scannedNodeElements);
    }

    /// <summary>
    /// Identity of a device that redundant scanned elements are matched against.
    /// </summary>
    public class DeviceIdentity
    {
    }

    /// <summary>
    /// Major, minor and revision of a device type; minor and revision are optional.
    /// </summary>
    public struct DeviceRevision
    {
        public DeviceRevision(short major, short? minor = null, short? revision = null)
        {
            Major = major;
            Minor = minor;
            Revision = revision;
        }

        public short Major { get; }

        public short? Minor { get; }

        public short? Revision { get; }
    }

    /// <summary>
    /// A device type that a fimlet supports, under the communication profile it is reached with.
    /// </summary>
    public class DeviceTypeInfo
    {
        /// <summary>
        /// Version and branch are taken for the host's records; nothing here reads them.
        /// </summary>
        public DeviceTypeInfo(string nodeTypeName, string version, string branch, uint manufacturerId, ushort deviceType, DeviceRevision? revision)
        {
            CommunicationProfile = nodeTypeName;
            ManufacturerId = manufacturerId;
            DeviceModel = deviceType;
            DeviceRevision = revision;
        }

        public string CommunicationProfile { get; }

        public uint ManufacturerId { get; }

        public ushort DeviceModel { get; }

        public DeviceRevision? DeviceRevision { get; }
    }

    /// <summary>
    /// A failure reported to the host, with the node it concerns.
    /// </summary>
    public class GatewayFimletException : FimletException
    {
        public GatewayFimletException(GatewayFimletErrorCode errorCode, INodeBase node, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            Node = node;
        }

        public GatewayFimletErrorCode ErrorCode { get; }

        public INodeBase Node { get; }
    }

    public enum GatewayFimletErrorCode
    {
        General,
        Other,
        Timeout,
        NoSuitableFimletFound,
        FimletConfigurationIssue,
        FimletInternalError,
        InternalGatewayFimletError,
        DeviceModelIsAmbiguous,
        ScanNodeFailed,
        NodeConnectionFailed,
        ConnectAndExecuteFailed,
        GatewayFailedToOpenConnection,
        GatewayUnexpectedError,
        BoundDuringExecuteConnectionLost,
        BoundDuringExecuteDeviceLost,
        FieldbusConnectionLost,
        RemoteAccessFailed,
        TransferDataFailed,
    }
}
