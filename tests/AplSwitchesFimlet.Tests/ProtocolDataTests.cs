/*
 * Checks the byte and XML layouts that the protocol helpers parse and build. Each test feeds
 * hand-written hex through Hex and then compares the parsed fields, or the bytes that Serialize
 * returns, with the expected values. The tests cover function-block call requests and their status
 * replies, the identification data block, the PROFIBUS discovery table, channel-name records,
 * PROFINET response codes and the location read from XML attributes. Malformed binary input is
 * expected to raise InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using AplSwitchesFimlet.Helper;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
using Xunit;

namespace AplSwitchesFimlet.Tests
{
    /// <summary>
    /// The byte layouts that the scanners and the transfer forwarder read from the switch.
    /// </summary>
    public class ProtocolDataTests
    {
        /// <summary>
        /// The hex is written with spaces between fields so it is easier to read. Stripping the
        /// spaces lets Convert.FromHexString parse the whole layout, and that call throws if an odd
        /// number of digits is left.
        /// </summary>
        private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        [Fact]
        public void FbCallProfibusRequestsSerializeHeaderAndPayload()
        {
            // The request is an 8-byte header (0100 0001, then 0004 for a read or 0002 for a
            // write, then 0000) followed by the arguments 5, 1 and 10 as single bytes 05 01 0A. A
            // read ends with F0, while a write carries a length byte 02 and then the data AB CD.
            Assert.Equal(Hex("0100 0001 0004 0000 05 01 0A F0"), FB_Call_Profibus.CreateReadRequest(5, 1, 10).Serialize());
            Assert.Equal(Hex("0100 0001 0002 0000 05 01 0A 02 ABCD"), FB_Call_Profibus.CreateWriteRequest(5, 1, 10, new byte[] { 0xAB, 0xCD }).Serialize());
        }

        [Fact]
        public void FbCallResponsesParseByStatus()
        {
            // The third header word 0000 means Done. The payload length byte 02 is followed by AB
            // CD, which become Data, and a done reply that carries data is reported as a read.
            var done = new FB_Call_Profibus(new FB_Call(Hex("0100 0001 0000 0000 05 01 0A 02 ABCD")));
            Assert.Equal(FB_Call.FB_Call_Status.Done, done.Status);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, done.Data);
            Assert.Equal(FB_Call_Profibus.FB_Call_Profibus_Type.Read, done.Type);

            // A done reply whose length byte is 00 has empty Data and is expected to be reported
            // as a write.
            var writeDone = new FB_Call_Profibus(Hex("0100 0001 0000 0000 05 01 0A 00"));
            Assert.Empty(writeDone.Data);
            Assert.Equal(FB_Call_Profibus.FB_Call_Profibus_Type.Write, writeDone.Type);

            // Status word 0080 means Error and the next word 8056 becomes ErrorCode. The three
            // payload bytes 80 B0 00 map in order to ErrorDecode, ErrorCode1 and ErrorCode2.
            var error = new FB_Call_Profibus(new FB_Call(Hex("0100 0001 0080 8056 05 01 0A 80 B0 00")));
            Assert.Equal(FB_Call.FB_Call_Status.Error, error.Status);
            Assert.Equal(0x8056, error.ErrorCode);
            Assert.Equal(new byte[] { 0x80, 0xB0, 0x00 }, new[] { error.ErrorDecode, error.ErrorCode1, error.ErrorCode2 });
            Assert.Equal(FB_Call_Profibus.FB_Call_Profibus_Type.Write, error.Type);
            Assert.Empty(error.Data);

            // An 8-byte header alone is accepted. Status 0002 gives Busy, and a value the parser
            // does not list, such as 0007, gives Unknown rather than throwing.
            Assert.Equal(FB_Call.FB_Call_Status.Busy, new FB_Call(Hex("0100 0001 0002 0000")).Status);
            Assert.Equal(FB_Call.FB_Call_Status.Unknown, new FB_Call(Hex("0100 0001 0007 0000")).Status);
        }

        [Fact]
        public void FbCallRejectsMalformedResponses()
        {
            // Seven bytes are one short of the 8-byte header.
            Assert.Throws<InvalidDataException>(() => new FB_Call(Hex("0100 0001 0000 00")));
            // wrong fieldbus type, wrong version, declared length shorter than the data, error without its bytes
            Assert.Throws<InvalidDataException>(() => new FB_Call_Profibus(Hex("0100 0002 0000 0000 05 01 0A 00")));
            Assert.Throws<InvalidDataException>(() => new FB_Call_Profibus(Hex("0200 0001 0000 0000 05 01 0A 00")));
            // The length byte says 01, but two bytes (AB CD) follow it.
            Assert.Throws<InvalidDataException>(() => new FB_Call_Profibus(Hex("0100 0001 0000 0000 05 01 0A 01 ABCD")));
            Assert.Throws<InvalidDataException>(() => new FB_Call_Profibus(Hex("0100 0001 0080 8057 05 01 0A 80")));
        }

        [Fact]
        public void RealIdentificationDataBlockListsApisSlotsAndSubslots()
        {
            // The declared length 002C (44) counts everything after the type and length words, so
            // the 48-byte block minus 4 gives 44. After version 0101 comes the API count 1, then
            // API 00004600 with 2 slots. Each slot holds a number, a 4-byte module ident and a
            // subslot count, followed by its subslots, each with a number and a 4-byte ident.
            var data = Hex(
                "0013 002C 0101 0001 00004600 0002" +
                "0001 000000AA 0001 0001 00000011" +
                "0002 000000BB 0002 0001 00000021 0002 00000022");
            var block = new RealIdentificationDataBlock(data);

            var api = Assert.Single(block.Apis);
            Assert.Equal(0x4600u, api.ApiNumber);
            Assert.Equal(new ushort[] { 1, 2 }, api.Slots.Select(slot => slot.SlotNumber));
            Assert.Equal(0xBBu, api.Slots[1].ModuleIdentNumber);
            Assert.Equal(new ushort[] { 1, 2 }, api.Slots[1].Subslots.Select(subslot => subslot.SubslotNumber));
            Assert.Equal(0x22u, api.Slots[1].Subslots[1].SubmoduleIdentNumber);
            // Serialize must rebuild the exact input bytes, so parsing loses nothing.
            Assert.Equal(data, block.Serialize());

            // wrong block type, wrong version, declared length not the data's
            Assert.Throws<InvalidDataException>(() => new RealIdentificationDataBlock(Hex("0014 0004 0101 0000")));
            Assert.Throws<InvalidDataException>(() => new RealIdentificationDataBlock(Hex("0013 0004 0100 0000")));
            // Length 0006 is rejected because the 8-byte block leaves only 4 bytes after the type
            // and length words.
            Assert.Throws<InvalidDataException>(() => new RealIdentificationDataBlock(Hex("0013 0006 0101 0000")));
        }

        [Fact]
        public void ProfibusDiscoveryDataKeepsOnlyOccupiedAddresses()
        {
            // The table is a 4-byte header followed by 127 two-byte entries, 258 bytes in all. The
            // entry for address a sits at offset 4 + a*2, so address 3 starts at byte 10 and
            // address 126 at byte 256. Entries left at zero are dropped from DiscoveredDevices.
            var table = new byte[4 + 127 * 2];
            Hex("0100 0001").CopyTo(table, 0);
            Hex("1234").CopyTo(table, 4 + 3 * 2);
            Hex("0001").CopyTo(table, 4 + 126 * 2);

            var discovery = new ProfibusDiscoveryData(table);
            Assert.Equal(new[] { (byte)3, (byte)126 }, discovery.DiscoveredDevices.Keys.OrderBy(address => address));
            Assert.Equal(0x1234, discovery.DiscoveredDevices[3]);

            var built = new ProfibusDiscoveryData();
            built.DiscoveredDevices.Add(3, 0x1234);
            Assert.Equal(0x1234, Assert.Single(new ProfibusDiscoveryData(built.Serialize()).DiscoveredDevices).Value);

            // Setting byte 3 to 2 changes the header's second word to 0002, which the parser
            // rejects.
            table[3] = 2;
            Assert.Throws<InvalidDataException>(() => new ProfibusDiscoveryData(table));
            Assert.Throws<InvalidDataException>(() => new ProfibusDiscoveryData(table.Take(257).ToArray()));
        }

        [Fact]
        public void ChannelNameDataTrimsAndCleansTheName()
        {
            // The record is a 4-byte channel number followed by a 64-byte name field. Byte 3 set
            // to 2 gives Channel 2, and the unused name bytes stay zero.
            var record = new byte[4 + 64];
            record[3] = 2;
            Encoding.ASCII.GetBytes("  PA\tline 1").CopyTo(record, 4);

            var name = new ProfibusFapChannelNameData(record);
            Assert.Equal(2u, name.Channel);
            // The leading spaces are trimmed and the tab becomes a single space.
            Assert.Equal("PA line 1", name.Name);

            Assert.Equal("", ProfibusFapChannelNameData.TransformDeviceString(new byte[] { 0, 0x20, 0x7F }));
            // The zero bytes are removed and the non-ASCII byte 0xC4 turns into a space, so the
            // bytes produce "A B".
            Assert.Equal("A B", ProfibusFapChannelNameData.TransformDeviceString(new byte[] { 0, (byte)'A', 0xC4, (byte)'B', 0 }));
            // 67 bytes is one short of the 68-byte record.
            Assert.Throws<InvalidDataException>(() => new ProfibusFapChannelNameData(new byte[67]));
        }

        [Fact]
        public void ProfinetResponseSucceedsOnlyOnZeroResponseCodes()
        {
            // This builds a receive element from the reply data and the response codes, both given
            // as hex strings.
            XElement Receive(string reply, string codes) => ProfinetProtocol.CreateReceiveDataElement(reply, codes);

            var success = new ProfinetResponse(Receive("0102", "00000000"));
            Assert.True(success.Success);
            Assert.Equal(new byte[] { 1, 2 }, success.ResponseData);

            var error = new ProfinetResponse(Receive("", "DE80A000"));
            Assert.False(error.Success);
            Assert.False(error.IsRpcTimeoutError());
            // Only this response code is recognised as an RPC timeout; DE80A000 above fails
            // without being one.
            Assert.True(new ProfinetResponse(Receive("", "81814503")).IsRpcTimeoutError());
            Assert.False(new ProfinetResponse(Receive("0102", "")).Success);
            // A null element is reported as a failure instead of throwing.
            Assert.False(new ProfinetResponse((XElement)null).Success);
        }

        [Fact]
        public void FapLocationNeedsAllThreeAddressAttributes()
        {
            var location = ChannelScannerFactory.FapLocation.FromXElement(XElement.Parse("<ProfibusPa fapApi='17920' fapSlot='1' fapSubSlot='2' channel='PA1'/>"));
            Assert.Equal((17920, 1, 2, "PA1"), ((int)location.Api, (int)location.Slot, (int)location.SubSlot, location.Channel));

            Assert.Null(ChannelScannerFactory.FapLocation.FromXElement(XElement.Parse("<ProfibusPa channel='S'/>")));
            // A non-numeric slot, like a missing attribute, yields null rather than an exception.
            Assert.Null(ChannelScannerFactory.FapLocation.FromXElement(XElement.Parse("<ProfibusPa fapApi='17920' fapSlot='x' fapSubSlot='2'/>")));
        }
    }
}
