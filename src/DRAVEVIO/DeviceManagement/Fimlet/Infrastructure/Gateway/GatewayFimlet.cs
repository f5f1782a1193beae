/*
 * Matches scanned connection-point XML elements against a fixed list of gateway node types, then
 * uses the matched type to work out a device identity or to build a gateway node. Initialize must
 * run before nodes are created, because it sets up the shared context and the logger that later
 * calls use. Matching goes through FindGatewayNodeType, which picks a protocol from the element
 * name and compares profile, model and revision fields. Node creation may also ask the type's
 * identity provider for an identity, so that it can build an active device selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal class GatewayFimlet : DeviceManagement.Fimlet.Interfaces.V1.Gateway.IGatewayFimlet
    {
        /// <summary>
        /// Rejects a blank or whitespace name with ArgumentNullException, and rejects a null or
        /// empty array. The array is cloned so that later changes to the caller's array leave the
        /// stored list untouched.
        /// </summary>
        public GatewayFimlet(string name, params GatewayNodeType[] gatewayNodeTypes)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (gatewayNodeTypes is null)
            {
                throw new ArgumentNullException(nameof(gatewayNodeTypes));
            }

            if(gatewayNodeTypes.Length == 0)
            {
                throw new ArgumentException($"Argument {nameof(gatewayNodeTypes)} must contain at least one element.");
            }

            _name = name;
            _gatewayNodeTypes = (IReadOnlyList<GatewayNodeType>)gatewayNodeTypes.Clone();
        }

        /// <summary>
        /// Copies the sequence into a new list, so it is enumerated exactly once. That is why the
        /// emptiness check runs on the copy rather than on the input.
        /// </summary>
        public GatewayFimlet(string name, IEnumerable<GatewayNodeType> gatewayNodeTypes)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (gatewayNodeTypes is null)
            {
                throw new ArgumentNullException(nameof(gatewayNodeTypes));
            }

            _name = name;
            _gatewayNodeTypes = new List<GatewayNodeType>(gatewayNodeTypes);

            if (_gatewayNodeTypes.Count == 0)
            {
                throw new ArgumentException($"Argument {nameof(gatewayNodeTypes)} must contain at least one element.");
            }
        }

        public void Initialize(DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IConfiguration configuration, DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger logger, DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IWorkerThread workerThread)
        {
            // The logger scoped by name goes into the shared context, and this class's own logger
            // is nested one level below it.
            var loggerWithSource = logger.CreateSubLogger(_name);
            FimletContext = new GatewayFimletContext(configuration, loggerWithSource, workerThread);
            _logger = loggerWithSource.CreateSubLogger(nameof(GatewayFimlet));
            _logger.Debug(() => $"Initialize {System.Reflection.Assembly.GetExecutingAssembly().Location}");
        }

        /// <summary>
        /// Projects lazily on each enumeration, in the order the node types were supplied.
        /// </summary>
        public IEnumerable<DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceTypeInfo> SupportedDeviceTypes => _gatewayNodeTypes.Select(gatewayNodeType => gatewayNodeType.DeviceTypeInfo);

        /// <summary>
        /// A null element is logged and yields null instead of throwing. An element that matches no
        /// node type throws NoSuitableFimletFound. A matched type without an identity provider also
        /// yields null.
        /// </summary>
        public async Task<DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceIdentity> DetermineDeviceIdentityAsync(DeviceManagement.Fimlet.Interfaces.V1.Gateway.IChannelNode parentChannel, System.Xml.Linq.XElement scannedNodeElement)
        {
            if (scannedNodeElement is null)
            {
                _logger?.Error(() => $"DetermineDeviceIdentity invalid scannedNodeElement");
                return null;
            }

            _logger?.Debug(() => scannedNodeElement.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));

            var gatewayNodeType = FindGatewayNodeType(parentChannel, scannedNodeElement);
            if (gatewayNodeType is null)
            {
                var message = $"No matching gateway node type found for {scannedNodeElement?.ToString()}";
                _logger.Error(() => message);
                throw new GatewayFimletException(GatewayFimletErrorCode.NoSuitableFimletFound, parentChannel, message);
            }

            if (gatewayNodeType.DeviceIdentityProvider is null)
            {
                return null;
            }

            return await gatewayNodeType.DeviceIdentityProvider.DetermineDeviceIdentityAsync(parentChannel, scannedNodeElement);
        }

        /// <summary>
        /// Requires at least one element: the node type and the identity both come from the first
        /// element only, while the whole list is passed on to the created node.
        /// </summary>
        public async Task<DeviceManagement.Fimlet.Interfaces.V1.Gateway.IGatewayNode> CreateGatewayNodeAsync(DeviceManagement.Fimlet.Interfaces.V1.Gateway.IChannelNode parentChannelNode, IReadOnlyList<System.Xml.Linq.XElement> scannedNodeElements)
        {
            var gatewayNodeType = FindGatewayNodeType(parentChannelNode, scannedNodeElements[0]);
            if (gatewayNodeType is null)
            {
                var message = $"No matching gateway node type found for {scannedNodeElements[0]}";
                _logger.Error(() => message);
                throw new GatewayFimletException(GatewayFimletErrorCode.NoSuitableFimletFound, parentChannelNode, message);
            }

            // One node context is created per node, and the selector and the node share it.
            var nodeContext = new GatewayNodeContext(FimletContext);
            IActiveDeviceSelector activeDeviceSelector = null;
            // An active device selector is built only when the type has a selector factory, and in
            // that case a device identity is mandatory.
            if (gatewayNodeType.ActiveDeviceSelectorFactory is not null)
            {
                DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceIdentity deviceIdentity = null;
                try
                {
                    deviceIdentity = await gatewayNodeType.DeviceIdentityProvider.DetermineDeviceIdentityAsync(parentChannelNode, scannedNodeElements[0]);
                }
                catch (GatewayFimletException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new GatewayFimletException(GatewayFimletErrorCode.FimletConfigurationIssue, parentChannelNode, "Failed to create device identity.", ex);
                }
                // A provider that returns no identity is treated as the same configuration issue,
                // because the selector cannot be created without one.
                if (deviceIdentity is null)
                {
                    throw new GatewayFimletException(GatewayFimletErrorCode.FimletConfigurationIssue, parentChannelNode, "Failed to create device identity.");
                }

                activeDeviceSelector = gatewayNodeType.ActiveDeviceSelectorFactory.Create(nodeContext, deviceIdentity);
            }

            var gatewayNode = new GatewayNode(this, parentChannelNode, scannedNodeElements, activeDeviceSelector, nodeContext, gatewayNodeType);

            return gatewayNode;
        }

        /// <summary>
        /// Chooses the protocol by element name. Each branch takes the first match in list order,
        /// so the order given to the constructor settles ties. An unrecognised element name, or an
        /// element with no matching type, returns null.
        /// </summary>
        protected virtual GatewayNodeType FindGatewayNodeType(DeviceManagement.Fimlet.Interfaces.V1.Gateway.IChannelNode parentChannelNode, System.Xml.Linq.XElement scannedNodeElement)
        {
            GatewayNodeType gatewayNodeType = null;

            if (scannedNodeElement.Name == DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.GenericProtocol.ConnectionPointElementName)
            {
                DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.GenericProtocol.ParseConnectionPointElement(scannedNodeElement,
                    out _, out ushort manufacturerId, out ushort deviceModel,
                    out _, out _, out var deviceRevisionMajor);
                // A scan supplies only a major revision. Minor and revision stay null, and
                // DeviceRevisionMatches compares them as 0.
                DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceRevision? deviceRevision = deviceRevisionMajor.HasValue ? new DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceRevision(major: (short)deviceRevisionMajor.Value) : null;

                _logger.Debug(() => $"{manufacturerId}:{deviceModel} Profile {parentChannelNode.CommunicationProfile}");

                // A generic element needs an exact match on profile, manufacturer and model, plus
                // a compatible revision.
                gatewayNodeType = _gatewayNodeTypes.FirstOrDefault(nodeType =>
                        nodeType.DeviceTypeInfo.CommunicationProfile == parentChannelNode.CommunicationProfile
                        && nodeType.DeviceTypeInfo.ManufacturerId == manufacturerId
                        && nodeType.DeviceTypeInfo.DeviceModel == deviceModel
                        && DeviceRevisionMatches(nodeType.DeviceTypeInfo.DeviceRevision, deviceRevision));
            }
            else if (scannedNodeElement.Name == DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfibusProtocol.ConnectionPointElementName)
            {
                var connectionPoint = DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfibusProtocol.ParseConnectionPointElement(scannedNodeElement);
                // An ident number of 0 yields no match. Otherwise the profile must begin with
                // "profibus" (ordinal, so case-sensitive) and the model must equal the ident
                // number; manufacturer and revision are not compared.
                if (connectionPoint.IdentNumber != 0)
                {
                    gatewayNodeType = _gatewayNodeTypes.FirstOrDefault(nodeType => nodeType.DeviceTypeInfo.CommunicationProfile.StartsWith("profibus", StringComparison.Ordinal) && nodeType.DeviceTypeInfo.DeviceModel == connectionPoint.IdentNumber);
                }
            }
            else if (scannedNodeElement.Name == DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.ConnectionPointElementName)
            {
                var connectionPoint = DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.ParseConnectionPointElement(scannedNodeElement);
                // Profinet needs the exact protocol profile and a model equal to the parsed device
                // id.
                gatewayNodeType = _gatewayNodeTypes.FirstOrDefault(nodeType => nodeType.DeviceTypeInfo.CommunicationProfile == DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers.ProfinetProtocol.CommunicationProfile && nodeType.DeviceTypeInfo.DeviceModel == connectionPoint.DeviceId);
            }

            return gatewayNodeType;
        }

        /// <summary>
        /// Two absent revisions match, and exactly one absent revision does not. Otherwise the
        /// type's revision must be less than or equal to the scanned one, compared as major, then
        /// minor, then revision, with missing parts counted as 0. For example, type 2.1 against
        /// scanned 2.3 matches through the minor check, type 2.0.0 against scanned 2 matches at 0
        /// &lt;= 0, and type 3.0 against scanned 2 fails.
        /// </summary>
        private static bool DeviceRevisionMatches(DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceRevision? deviceRevisionOfGatewayNodeType, DeviceManagement.Fimlet.Interfaces.V1.Gateway.DeviceRevision? deviceRevisionOfScannedNode)
        {
            if (deviceRevisionOfGatewayNodeType is null && deviceRevisionOfScannedNode is null)
            {
                return true;
            }

            if(deviceRevisionOfGatewayNodeType is null || deviceRevisionOfScannedNode is null)
            {
                return false;
            }

            var gatewayNodeTypeMajor = deviceRevisionOfGatewayNodeType.Value.Major;
            var scannedNodeMajor = deviceRevisionOfScannedNode.Value.Major;
            // A lower major on the type accepts the scan, whatever its minor and revision.
            if (gatewayNodeTypeMajor < scannedNodeMajor)
            {
                return true;
            }

            var gatewayNodeTypeMinor = deviceRevisionOfGatewayNodeType.Value.Minor ?? 0;
            var scannedNodeMinor = deviceRevisionOfScannedNode.Value.Minor ?? 0;
            if (gatewayNodeTypeMajor == scannedNodeMajor && gatewayNodeTypeMinor < scannedNodeMinor)
            {
                return true;
            }

            var gatewayNodeTypeRevision = deviceRevisionOfGatewayNodeType.Value.Revision ?? 0;
            var scannedNodeRevision = deviceRevisionOfScannedNode.Value.Revision ?? 0;
            // Every later check also requires equal majors, so a type with a higher major always
            // fails here.
            return gatewayNodeTypeMajor == scannedNodeMajor && gatewayNodeTypeMinor == scannedNodeMinor && gatewayNodeTypeRevision <= scannedNodeRevision;
        }

        /// <summary>
        /// Null until Initialize runs, which also means any node context built before that receives
        /// null.
        /// </summary>
        public GatewayFimletContext FimletContext { get; private set; }

        private readonly IReadOnlyList<GatewayNodeType> _gatewayNodeTypes;
        private readonly string _name;
        /// <summary>
        /// Null until Initialize. Only the null-element path in DetermineDeviceIdentityAsync guards
        /// against this.
        /// </summary>
        private DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger _logger;
    }
}
