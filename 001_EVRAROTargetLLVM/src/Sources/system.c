/* Runtime module "system" of the LLVM target: LOWER_BOUND / UPPER_BOUND of an ARRAY[*] and the
 * comparison of two references to ARRAY[*], as Intrinsics.cs declares them. Freestanding, no headers.
 * Layouts (LLVMArrayWithBoundsStat, LLVMArrayBounds): %"$ax.ArrayWithBound" = {i8* array_ptr,
 * i32 num_bounds, %"$ax.ArrayBounds"* bounds}, %"$ax.ArrayBounds" = {i32 lower, i32 upper,
 * i32 count_next_dims}, one per dimension, the first dimension first.
 * Nothing here traps: the dimension is 1-based; a dimension outside 1 .. num_bounds (or a NULL
 * array) gives 0 for both bounds. ax_cmp_ArrayWithBounds is TRUE when both are NULL or the same,
 * or when both point at the same array data with the same number of dimensions and the same lower
 * and upper bound in each; FALSE when only one of them is NULL.
 */
typedef unsigned char u8;
typedef int i32;
typedef unsigned int u32;

typedef struct ax_ArrayBounds { i32 lower, upper, count_next_dims; } ax_ArrayBounds;
typedef struct ax_ArrayWithBound { u8 *array_ptr; i32 num_bounds; ax_ArrayBounds *bounds; } ax_ArrayWithBound;

static const ax_ArrayBounds *ax_dim(const ax_ArrayWithBound *a, u32 dimension)
{
    if (!a || !a->bounds || a->num_bounds <= 0 || dimension < 1 || dimension > (u32)a->num_bounds)
        return 0;
    return &a->bounds[dimension - 1];
}

i32 ax_LowerBound(ax_ArrayWithBound *arrayPointer, u32 dimension)
{
    const ax_ArrayBounds *b = ax_dim(arrayPointer, dimension);
    return b ? b->lower : 0;
}

i32 ax_UpperBound(ax_ArrayWithBound *arrayPointer, u32 dimension)
{
    const ax_ArrayBounds *b = ax_dim(arrayPointer, dimension);
    return b ? b->upper : 0;
}

_Bool ax_cmp_ArrayWithBounds(ax_ArrayWithBound *lhs, ax_ArrayWithBound *rhs)
{
    i32 i;
    if (lhs == rhs) return 1;
    if (!lhs || !rhs || lhs->array_ptr != rhs->array_ptr || lhs->num_bounds != rhs->num_bounds) return 0;
    if (lhs->bounds == rhs->bounds) return 1;
    if (!lhs->bounds || !rhs->bounds) return lhs->num_bounds <= 0;
    for (i = 0; i < lhs->num_bounds; i++)
        if (lhs->bounds[i].lower != rhs->bounds[i].lower || lhs->bounds[i].upper != rhs->bounds[i].upper)
            return 0;
    return 1;
}
