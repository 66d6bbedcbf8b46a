/* Runtime module "st_strings" of the LLVM target: STRING / WSTRING assignment, comparison and
 * character access, as Intrinsics.cs declares them. Freestanding, no headers.
 * A string is LLVMString's struct {max_cap, cur_len, data[max_cap + 1]} of Char (i8, STRING) or
 * WChar (i16, WSTRING); it is passed as a pointer to its first element, so s[0] is the capacity,
 * s[1] the current length and s[2 ..] the characters, kept 0-terminated.
 * Nothing here traps: a NULL string counts as empty (and is never written); a length beyond
 * the capacity is read as the capacity; assignment cuts the source to the destination's capacity;
 * comparison returns <0 / 0 / >0 (code units compared unsigned, then the shorter string is the
 * smaller); a position is 1-based and valid from 1 to the current length: GetAt outside gives 0,
 * SetAt outside does nothing (it never changes the length).
 */
typedef unsigned char u8;
typedef unsigned short u16;
typedef int i32;
typedef unsigned int u32;

#define AX_LEN(s) ((s) ? ((s)[1] < (s)[0] ? (u32)(s)[1] : (u32)(s)[0]) : 0u)

#define AX_STRING(S, C)                                                                     \
void ax_AssignST_##S(C *dest, C *src)                                                       \
{                                                                                           \
    u32 n = AX_LEN(src), i;                                                                 \
    if (!dest || dest == src) return;                                                       \
    if (n > dest[0]) n = dest[0];                                                           \
    for (i = 0; i < n; i++) dest[2 + i] = src[2 + i];                                       \
    dest[1] = (C)n;                                                                         \
    dest[2 + n] = 0;                                                                        \
}                                                                                           \
i32 ax_CmpST_##S(C *op1, C *op2)                                                            \
{                                                                                           \
    u32 l1 = AX_LEN(op1), l2 = AX_LEN(op2), i;                                              \
    for (i = 0; i < l1 && i < l2; i++)                                                      \
        if (op1[2 + i] != op2[2 + i]) return op1[2 + i] < op2[2 + i] ? -1 : 1;              \
    return l1 < l2 ? -1 : l1 > l2 ? 1 : 0;                                                  \
}                                                                                           \
C ax_GetAtST_##S(C *src, C pos)                                                             \
{ return (pos >= 1 && pos <= AX_LEN(src)) ? src[1 + pos] : 0; }                             \
void ax_SetAtST_##S(C *src, C pos, C value)                                                 \
{ if (pos >= 1 && pos <= AX_LEN(src)) src[1 + pos] = value; }

AX_STRING(String, u8)
AX_STRING(WString, u16)
