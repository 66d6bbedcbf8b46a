/*
 * Copies a managed string into a zero-terminated UTF-8 buffer on the unmanaged heap so it can be
 * passed as a native char pointer, and frees that buffer on Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EVRARO.Target.LLVM.Extensions
{
    internal unsafe struct MarshaledString : IDisposable
    {
        public MarshaledString(string input)
        {
            IntPtr ptr;
            if (string.IsNullOrEmpty(input))
            {
                ptr = Marshal.AllocHGlobal(1);
                Marshal.WriteByte(ptr, 0, 0);
                // A null or empty input still gets a one-byte buffer holding only the terminator,
                // so Value is not null before Dispose.
                Length = new UIntPtr(0);
            }
            else
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var len   = bytes.Length;
                ptr = Marshal.AllocHGlobal(len + 1);
                Marshal.Copy(bytes, 0, ptr, len);
                Marshal.WriteByte(ptr, len, 0);
                // Length counts the UTF-8 bytes without the terminator: "héllo" is 6 bytes, so 7
                // are allocated and Length is 6.
                Length = new UIntPtr(((uint)len));
            }

            Value = (sbyte*)ptr;
        }

        public UIntPtr Length { get; private set; }

        public sbyte* Value { get; private set; }

        public void Dispose()
        {
            // A second Dispose on the same instance returns here because the first one set Value
            // to null.
            if (Value == (sbyte*)0)
            {
                return;
            }

            Marshal.FreeHGlobal(((IntPtr)Value));

            Value  = null;
            Length = new UIntPtr(0);
        }

        public static implicit operator sbyte*(in MarshaledString value) => value.Value;

        public override string ToString() => new ReadOnlySpan<byte>(Value, (int)Length.ToUInt32()).AsString();
    }
}
