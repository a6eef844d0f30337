/*
 * Declares native C++ structures as seen from managed code: NativeBlock is a fixed 32-byte value
 * whose Destroy calls into Module1, and NativePair declares a pointer-to-pointer copy method.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    [NativeCppClass]
    public struct NativeBlock
    {
        private long data;

        public static unsafe void Destroy(NativeBlock* block)
        {
            Module1.cba(block, true, 0ul);
        }
    }

    [NativeCppClass]
    internal struct NativePair
    {
        public static unsafe void CopyFrom(NativePair* target, NativePair* source)
        {
        }
    }
}
