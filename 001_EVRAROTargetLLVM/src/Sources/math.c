/* Runtime module "math" of the LLVM target: what Intrinsics.cs declares as ax_umod_*, ax_smod_*,
 * ax_sdiv_*, ax_shl_*, ax_shr_* (i8..i64) and ax_[su]roundtoeven_f32/f64_i8..i64.
 * Freestanding, no headers. Nothing here traps or has undefined behaviour:
 *  - x MOD 0 = 0 (as IEC 61131-3 defines MOD), x / 0 = 0 (ax_sdiv);
 *    MOD has the sign of the dividend (as C's %); MIN / -1 = MIN (wraps), MIN MOD -1 = 0.
 *  - shifts: the count is read as unsigned; a count >= the width gives 0, for SHL and for SHR
 *    (SHR is logical, it fills with zeros, as IEC 61131-3 SHR on bit strings).
 *  - round half to even: NaN gives 0; a result beyond the target type saturates to its MIN/MAX
 *    (for the unsigned ones, anything that rounds to <= 0 gives 0).
 */
typedef signed char i8;
typedef unsigned char u8;
typedef short i16;
typedef unsigned short u16;
typedef int i32;
typedef unsigned int u32;
typedef long long i64;
typedef unsigned long long u64;

#define AX_INT_OPS(N)                                                                       \
u##N ax_umod_i##N(u##N lhs, u##N rhs) { return rhs ? (u##N)(lhs % rhs) : 0; }               \
i##N ax_smod_i##N(i##N lhs, i##N rhs)                                                       \
{ return (rhs == 0 || rhs == -1) ? 0 : (i##N)(lhs % rhs); }                                 \
i##N ax_sdiv_i##N(i##N lhs, i##N rhs)                                                       \
{                                                                                           \
    if (rhs == 0) return 0;                                                                 \
    if (rhs == -1) return (i##N)(u##N)(0u - (u##N)lhs);                                     \
    return (i##N)(lhs / rhs);                                                               \
}                                                                                           \
i##N ax_shl_i##N(i##N value, i##N count)                                                    \
{ return (u##N)count >= N ? 0 : (i##N)(u##N)((u##N)value << (u##N)count); }                 \
i##N ax_shr_i##N(i##N value, i##N count)                                                    \
{ return (u##N)count >= N ? 0 : (i##N)(u##N)((u##N)value >> (u##N)count); }

AX_INT_OPS(8)
AX_INT_OPS(16)
AX_INT_OPS(32)
AX_INT_OPS(64)

/* Rounds a double (not NaN) to an integral value, ties to even, without libm:
 * below 2^52 adding and taking away 2^52 rounds in the default rounding mode (to nearest even). */
static double ax_rte(double x)
{
    const double two52 = 4503599627370496.0;
    double a = x < 0 ? -x : x;
    if (a < two52)
        a = (a + two52) - two52;
    return x < 0 ? -a : a;
}

/* F: 32/64 (float/double, widened exactly to double), N: width, LIM: 2^(N-1), ULIM: 2^N */
#define AX_ROUND(F, FT, N, LIM, ULIM)                                                       \
i##N ax_sroundtoeven_f##F##_i##N(FT value)                                                  \
{                                                                                           \
    double r;                                                                               \
    if (value != value) return 0;                                                           \
    r = ax_rte((double)value);                                                              \
    if (r >= LIM) return (i##N)((u##N)~(u##N)0 >> 1);                                       \
    if (r < -LIM) return (i##N)(-(i64)((u##N)~(u##N)0 >> 1) - 1);                           \
    return (i##N)(i64)r;                                                                    \
}                                                                                           \
u##N ax_uroundtoeven_f##F##_i##N(FT value)                                                  \
{                                                                                           \
    double r;                                                                               \
    if (!(value > 0)) return 0;                                                             \
    r = ax_rte((double)value);                                                              \
    if (r >= ULIM) return (u##N)~(u##N)0;                                                   \
    return (u##N)(u64)r;                                                                    \
}

#define AX_ROUND_ALL(F, FT)                                                                 \
AX_ROUND(F, FT, 8, 128.0, 256.0)                                                            \
AX_ROUND(F, FT, 16, 32768.0, 65536.0)                                                       \
AX_ROUND(F, FT, 32, 2147483648.0, 4294967296.0)                                             \
AX_ROUND(F, FT, 64, 9223372036854775808.0, 18446744073709551616.0)

AX_ROUND_ALL(32, float)
AX_ROUND_ALL(64, double)
