using System.Runtime.InteropServices;

namespace SymbolMessages
{
    /// <summary>
    /// The message record: three ints, then five UTF-16 text fields at the byte offsets that
    /// Module1.ResetMessageBlock and Module1.SetMessageString use.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct _RENRETOR_MSG
    {
        [FieldOffset(0)] public int Value0;
        [FieldOffset(4)] public int Value1;
        [FieldOffset(8)] public int Value2;
        [FieldOffset(12)] public fixed char Text0[128];
        [FieldOffset(268)] public fixed char Text1[257];
        [FieldOffset(782)] public fixed char Text2[257];
        [FieldOffset(1296)] public fixed char Text3[260];
        [FieldOffset(1816)] public fixed char Text4[33];
    }
}
