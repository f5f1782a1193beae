/*
 * Checks two public helpers. NodeNameFactory fills the {tag} and {address} placeholders of a name
 * template from a generic, PROFIBUS or PROFINET connection point element. PackedAscii packs text
 * four characters into three bytes and unpacks it again.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.NodeNameFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using Xunit;

namespace AplSwitchesFimlet.Tests
{
    /// <summary>
    /// The fimlet's public NodeNameFactory and PackedAscii.
    /// </summary>
    public class PublicHelperTests
    {
        private static readonly XNamespace Profinet = "http://PI/FDI/2012/PROFILE/PROFINET";

        /// <summary>
        /// This builds a PROFINET connection point with its identification, its MAC and the DNS
        /// name under test.
        /// </summary>
        private static XElement ProfinetConnectionPoint(string dnsName) =>
            new XElement(Profinet + "ConnectionPoint",
                new XElement(Profinet + "Identification", new XAttribute("VendorID", "0x5d"), new XAttribute("DeviceID", "0x2005")),
                new XAttribute("MAC", "00-11-22-33-44-55"),
                new XAttribute("DNSName", dnsName));

        [Fact]
        public void NodeNameFactoryFillsTagAndAddressPerConnectionPointKind()
        {
            var factory = new NodeNameFactory("{tag} at {address}");

            Assert.Equal("TT at A1", factory.CreateNodeName(null, GenericProtocol.CreateConnectionPointElement("A1", 1, 2, tag: "TT")));
            // For PROFIBUS the tag comes from the fourth argument ("ORDER") and the address from
            // the bus address 7.
            Assert.Equal("ORDER at 7", factory.CreateNodeName(null, ProfibusProtocol.CreateConnectionPointElement(7, 0x1234, 93, "ORDER", "SERIAL")));
            Assert.Equal("switch-1 at 00-11-22-33-44-55", factory.CreateNodeName(null, ProfinetConnectionPoint("switch-1")));
            // A blank DNS name falls back to the MAC for the tag.
            Assert.Equal("00-11-22-33-44-55 at 00-11-22-33-44-55", factory.CreateNodeName(null, ProfinetConnectionPoint(" ")));

            var unknown = new XElement("Other");
            // An element of an unrecognised kind cannot fill the placeholders, so it raises
            // DeviceModelIsAmbiguous. A template without placeholders is still returned unchanged
            // for that element.
            var error = Assert.Throws<GatewayFimletException>(() => factory.CreateNodeName(null, unknown));
            Assert.Equal(GatewayFimletErrorCode.DeviceModelIsAmbiguous, error.ErrorCode);
            Assert.Equal("fixed", new NodeNameFactory("fixed").CreateNodeName(null, unknown));
        }

        [Fact]
        public void PackedAsciiPacksFourCharactersIntoThreeBytes()
        {
            // "ab" is upper-cased and padded to four characters, "AB  ". The six-bit values 1, 2,
            // 32 and 32 are concatenated into 24 bits, which gives 04 28 20.
            Assert.Equal(new byte[] { 0x04, 0x28, 0x20 }, PackedAscii.Pack("ab", 4).ToArray());
            Assert.Equal("AB  ", PackedAscii.Unpack(new byte[] { 0x04, 0x28, 0x20 }));
            Assert.Equal("ABCD1-@ ", PackedAscii.Unpack(PackedAscii.Pack("abcd1-@", 8).ToArray()));
            // The length argument 4 truncates "abcdef" to its first four characters.
            Assert.Equal("ABCD", PackedAscii.Unpack(PackedAscii.Pack("abcdef", 4).ToArray()));
            Assert.Throws<ArgumentNullException>(() => PackedAscii.Unpack(null));
        }
    }
}
