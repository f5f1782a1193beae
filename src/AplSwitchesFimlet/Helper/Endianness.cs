namespace AplSwitchesFimlet.Helper
{
    /// <summary>
    /// Byte order of serialized data.
    /// </summary>
    internal enum Endianness
    {
        /// <summary>
        /// Least significant byte first.
        /// </summary>
        LittleEndian = 0,
        /// <summary>
        /// Most significant byte first.
        /// </summary>
        BigEndian = 1,
    }
}
