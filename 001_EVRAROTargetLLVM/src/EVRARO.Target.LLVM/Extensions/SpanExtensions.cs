/*
 * Decodes a span of UTF-8 bytes into a managed string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace EVRARO.Target.LLVM.Extensions
{
    [ExcludeFromCodeCoverage]
    internal static class SpanExtensions
    {
        public static string AsString(this ReadOnlySpan<byte> self)
        {
            // Empty spans return before pinning, so the fixed block always points at a span of at
            // least one byte.
            if (self.IsEmpty)
            {
                return string.Empty;
            }

            unsafe
            {
                fixed (byte* pData = &self.GetPinnableReference())
                {
                    return Encoding.UTF8.GetString(pData, self.Length);
                }
            }
        }
    }
}
