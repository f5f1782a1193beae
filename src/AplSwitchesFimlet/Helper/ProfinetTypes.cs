/*
 * Fieldbus type codes carried in the 16-bit FieldbusSpecificType header field.
 */
namespace AplSwitchesFimlet.Helper
{
    public abstract class ProfinetTypes
    {
        public enum FieldbusSpecificType : ushort
        {
            PROFIBUS = 0x0001,
        }
    }
}
