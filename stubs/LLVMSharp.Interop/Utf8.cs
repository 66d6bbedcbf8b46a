// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. Strings to and from LLVM's C API.

using System.Text;

namespace LLVMSharp.Interop
{
    internal static unsafe class Utf8
    {
        /// <summary>UTF-8 bytes of <paramref name="value"/> with a terminating NUL (null counts as empty).</summary>
        public static byte[] Encode(string value)
        {
            value ??= string.Empty;
            var bytes = new byte[Encoding.UTF8.GetByteCount(value) + 1];
            Encoding.UTF8.GetBytes(value, 0, value.Length, bytes, 0);
            return bytes;
        }

        /// <summary>Copies a NUL-terminated string that LLVM owns; LLVM's copy stays as it is.</summary>
        public static string Copy(sbyte* value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var length = 0;
            while (value[length] != 0)
            {
                length++;
            }

            return Encoding.UTF8.GetString((byte*)value, length);
        }

        /// <summary>Copies a string of known length that LLVM owns; LLVM's copy stays as it is.</summary>
        public static string Copy(sbyte* value, nuint length)
        {
            return value == null ? string.Empty : Encoding.UTF8.GetString((byte*)value, checked((int)length));
        }

        /// <summary>Copies a message that LLVM hands over, then frees it with LLVMDisposeMessage.</summary>
        public static string TakeMessage(sbyte* message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            try
            {
                return Copy(message);
            }
            finally
            {
                LLVM.DisposeMessage(message);
            }
        }
    }
}
