/*
 * Shared base for the big-endian PROFINET data units. Constructors either leave an empty instance
 * or deserialize straight from a byte array or a reader. The public Serialize overloads produce
 * bytes, and subclasses supply DeserializeInternal and SerializeInternal. Because constructors
 * call the virtual DeserializeInternal, a subclass override runs before that subclass's own
 * constructor body.
 */
namespace AplSwitchesFimlet.Helper
{
    using System;
    using System.IO;

    internal abstract class ProfinetDataBase
    { 
        protected ProfinetDataBase() { }

        protected ProfinetDataBase(byte[] data)
        {
            Deserialize(data);       
        }

        protected ProfinetDataBase(EndianBinaryReader reader)
        {
            Deserialize(reader);
        }

        protected virtual void Deserialize(byte[] data)
        {
            // Null data is read as empty, so a subclass's minimum-size check reports it as too
            // short.
            var reader = new EndianBinaryReader(data ?? new byte[0], Endianness.BigEndian);
            DeserializeInternal(reader);
            reader.Close();
        }

        protected virtual void Deserialize(EndianBinaryReader reader)
        {
            // A reader passed in must already be big-endian. Otherwise this throws before any byte
            // is read.
            if (reader.Endian != Endianness.BigEndian)
            {
                throw new ArgumentException("reader must be adjusted to big endian!", nameof(reader));
            }
            DeserializeInternal(reader);
        }

        protected abstract void DeserializeInternal(EndianBinaryReader reader);

        public virtual void Serialize(EndianBinaryWriter writer)
        {
            if (writer.Endian != Endianness.BigEndian)
            {
                throw new ArgumentException("writer must be adjusted to big endian!", nameof(writer));
            }

            SerializeInternal(writer);
        }
        /// <summary>
        /// Builds its own big-endian writer and so skips the endian check. The bytes are taken
        /// before the writer is closed.
        /// </summary>
        public virtual byte[] Serialize()
        {
            MemoryStream ms = new MemoryStream();
            var writer = new EndianBinaryWriter(ms, Endianness.BigEndian);
            SerializeInternal(writer);
            byte[] data = ms.ToArray();
            writer.Close();
            return data;
        }

        protected abstract void SerializeInternal(EndianBinaryWriter writer);
    }
}
