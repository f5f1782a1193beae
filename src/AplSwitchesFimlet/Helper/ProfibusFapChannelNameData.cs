using System;
using System.IO;
using System.Text;

namespace AplSwitchesFimlet.Helper
{
    class ProfibusFapChannelNameData : ProfinetDataBase
    {
        /// <summary>
        /// 4-byte channel number followed by a fixed 64-byte name field.
        /// </summary>
        public const int MinSize =
            sizeof(uint) +    // Channel
            64;               // Name

        public uint Channel { get; private set; }
        public string Name { get; private set; }

        public ProfibusFapChannelNameData()
        {

        }

        public ProfibusFapChannelNameData(byte[] data) : base(data) { }

        public ProfibusFapChannelNameData(EndianBinaryReader reader) : base(reader) { }

        protected override void DeserializeInternal(EndianBinaryReader reader)
        {
            if (reader.BytesLeft < MinSize)
            {
                throw new InvalidDataException("Passed data is too short to be valid ProfibusDiscoveryData.");
            }

            this.Channel = reader.ReadUInt32();
            this.Name = TransformDeviceString(reader.ReadBytes(64));
        }

        protected override void SerializeInternal(EndianBinaryWriter writer)
        {
            // This record is only ever parsed, never sent.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This edits the passed array in place, so the caller's bytes change.
        /// </summary>
        public static string TransformDeviceString(byte[] deviceString)
        {
            // a) Remove all leading entries in the array until the first entry containing a value above 32 and up to 126
            int iLeadCount = 0;
            for (; iLeadCount < deviceString.Length; iLeadCount++)
            {
                // Space (32) counts as padding here, so a name never starts or ends with a space.
                if (deviceString[iLeadCount] > 32 && deviceString[iLeadCount] <= 126) break;
            }

            if (iLeadCount >= deviceString.Length)
            {
                // No printable character found, hence return an empty string
                return "";
            }

            // remove tailing junk
            int iTrailCount = 0;
            for (iTrailCount = deviceString.Length - 1; iTrailCount > iLeadCount; iTrailCount--)
            {
                if (deviceString[iTrailCount] > 32 && deviceString[iTrailCount] <= 126) break;
            }
	
            // Inside the kept range, control and non-ASCII bytes become spaces; for example, the
            // bytes 00 'A' 09 'B' 00 give "A B".
            for (int i = iLeadCount; i <= iTrailCount; i++)
            {
                //b) Replace all entries with a value outside of 32-126 with a space char (0x20), inclusive
                if (deviceString[i] < 32 || deviceString[i] > 126)
                {
                    deviceString[i] = 0x20;
                }
	
            }
            //c) Transcode the remaining array to ASCII
            int iLen = (iTrailCount - iLeadCount) + 1;
            return Encoding.ASCII.GetString(deviceString, iLeadCount, iLen);
        }
    }
}
