/* Runtime module "dyn_cast" of the LLVM target: dynamic casts between class and interface
 * references and the equality of interface references, as Intrinsics.cs declares them.
 * Freestanding, no headers. Layouts, as LLVMStructBuilder, LLVMClassDescriptor,
 * LLVMInterfaceTableEntry and LLVMInterfaceDescriptor build them:
 *  - class reference: pointer to the instance; the instance's first pointer (its "$cd", reached
 *    through the "$base" chain) points to the class descriptor of its dynamic class;
 *  - class descriptor: {i8* base_cd, i64 inst_byte_size, i16 num_itf, itf_table*, vtable};
 *    base_cd is the base class's descriptor or NULL;
 *  - interface table entry: {i64 offset, i64 type_id, i8* itf_desc}: offset is the byte offset,
 *    inside the instance, of the "$iDesc_<itf>" slot for interface type_id, itf_desc the descriptor
 *    instance the class made for it;
 *  - interface reference: pointer to such a "$iDesc_<itf>" slot inside the instance (i8**); the
 *    slot holds a pointer to an interface descriptor instance {i8* cd, vtable}, whose cd is the
 *    descriptor of the class the instance belongs to.
 * Nothing here traps: a NULL reference, an unknown type id, a class outside the base chain or
 * an interface reference whose descriptor is not in its class's tables give NULL (0 for equality).
 */
typedef unsigned char u8;
typedef short i16;
typedef unsigned short u16;
typedef long long i64;

typedef struct ax_ItfEntry { i64 offset; i64 type_id; u8 *itf_desc; } ax_ItfEntry;
typedef struct ax_ClassDesc {
    struct ax_ClassDesc *base_cd;
    i64 inst_byte_size;
    u16 num_itf;
    ax_ItfEntry *itf_table;
    /* the vtable follows */
} ax_ClassDesc;
typedef struct ax_ItfDesc { ax_ClassDesc *cd; /* the vtable follows */ } ax_ItfDesc;

/* the class instance an interface reference points into, or NULL */
static u8 *ax_itf_instance(u8 **itf)
{
    const ax_ItfDesc *desc = itf ? (const ax_ItfDesc *)*itf : 0;
    const ax_ClassDesc *cd;
    u16 i;
    if (!desc) return 0;
    for (cd = desc->cd; cd; cd = cd->base_cd)
        for (i = 0; i < cd->num_itf; i++)
            if (cd->itf_table[i].itf_desc == (const u8 *)desc) {
                u8 *instance = (u8 *)itf - cd->itf_table[i].offset;
                if (*(ax_ClassDesc **)instance == desc->cd) return instance;
            }
    return 0;
}

u8 **ax_dyn_cast_class_itf(i64 typeId, u8 *classInstance)
{
    const ax_ClassDesc *cd;
    u16 i;
    if (!classInstance) return 0;
    for (cd = *(ax_ClassDesc **)classInstance; cd; cd = cd->base_cd)
        for (i = 0; i < cd->num_itf; i++)
            if (cd->itf_table[i].type_id == typeId)
                return (u8 **)(classInstance + cd->itf_table[i].offset);
    return 0;
}

u8 *ax_dyn_cast_class_class(u8 *classDescriptor, u8 *classInstance)
{
    const ax_ClassDesc *cd;
    if (!classInstance) return 0;
    for (cd = *(ax_ClassDesc **)classInstance; cd; cd = cd->base_cd)
        if ((const u8 *)cd == classDescriptor) return classInstance;
    return 0;
}

u8 *ax_dyn_cast_itf_class(u8 *classDescriptor, u8 **interfaceDescInstance)
{
    return ax_dyn_cast_class_class(classDescriptor, ax_itf_instance(interfaceDescInstance));
}

u8 **ax_dyn_cast_itf_itf(i64 typeId, u8 **interfaceDescInstance)
{
    return ax_dyn_cast_class_itf(typeId, ax_itf_instance(interfaceDescInstance));
}

i16 ax_ref_equals_interfaces(u8 **leftItfDescriptorInstance, u8 **rightItfDescriptorInstance)
{
    u8 *left;
    if (leftItfDescriptorInstance == rightItfDescriptorInstance) return 1;
    left = ax_itf_instance(leftItfDescriptorInstance);
    return left && left == ax_itf_instance(rightItfDescriptorInstance);
}
