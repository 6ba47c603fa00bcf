using System.Runtime.InteropServices;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// A byte[] and a uint[] view of one array, with no copy: both references share offset 0.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BufferCastUnion
    {
        [FieldOffset(0)]
        public byte[] byteBuffer;

        [FieldOffset(0)]
        public uint[] uintBuffer;

        [FieldOffset(8)]
        public int bufferSize;
    }
}
