// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. The raw C functions of LLVM's C API (llvm-c/*.h) that the LLVM target
// calls, in their pointer forms; the ones only the handle types use are internal.

using System.Runtime.InteropServices;

namespace LLVMSharp.Interop
{
    public static unsafe partial class LLVM
    {
        /// <summary>
        /// This is a fixed Linux soname, whereas LLVMSharp names a generic libLLVM; where this file
        /// cannot be loaded, every call to an import here throws DllNotFoundException.
        /// </summary>
        private const string LibraryPath = "libLLVM-14.so.1";

        // Core.h: modules, types, values

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMModuleCreateWithName", ExactSpelling = true)]
        internal static extern LLVMOpaqueModule* ModuleCreateWithName(sbyte* ModuleID);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDisposeModule", ExactSpelling = true)]
        internal static extern void DisposeModule(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetDataLayoutStr", ExactSpelling = true)]
        internal static extern sbyte* GetDataLayoutStr(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetDataLayout", ExactSpelling = true)]
        internal static extern void SetDataLayout(LLVMOpaqueModule* M, sbyte* DataLayoutStr);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetTarget", ExactSpelling = true)]
        internal static extern sbyte* GetTarget(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetTarget", ExactSpelling = true)]
        internal static extern void SetTarget(LLVMOpaqueModule* M, sbyte* Triple);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddModuleFlag", ExactSpelling = true)]
        public static extern void AddModuleFlag(LLVMOpaqueModule* M, LLVMModuleFlagBehavior Behavior, sbyte* Key, nuint KeyLen, LLVMOpaqueMetadata* Val);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMPrintModuleToString", ExactSpelling = true)]
        internal static extern sbyte* PrintModuleToString(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetModuleContext", ExactSpelling = true)]
        internal static extern LLVMOpaqueContext* GetModuleContext(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddFunction", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* AddFunction(LLVMOpaqueModule* M, sbyte* Name, LLVMOpaqueType* FunctionTy);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddGlobal", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* AddGlobal(LLVMOpaqueModule* M, LLVMOpaqueType* Ty, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetNamedGlobal", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* GetNamedGlobal(LLVMOpaqueModule* M, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetMDKindIDInContext", ExactSpelling = true)]
        internal static extern uint GetMDKindIDInContext(LLVMOpaqueContext* C, sbyte* Name, uint SLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDisposeMessage", ExactSpelling = true)]
        internal static extern void DisposeMessage(sbyte* Message);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetTypeKind", ExactSpelling = true)]
        internal static extern LLVMTypeKind GetTypeKind(LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMPrintTypeToString", ExactSpelling = true)]
        internal static extern sbyte* PrintTypeToString(LLVMOpaqueType* Val);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInt1Type", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* Int1Type();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInt8Type", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* Int8Type();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInt16Type", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* Int16Type();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInt32Type", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* Int32Type();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInt64Type", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* Int64Type();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetIntTypeWidth", ExactSpelling = true)]
        internal static extern uint GetIntTypeWidth(LLVMOpaqueType* IntegerTy);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMFloatType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* FloatType();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDoubleType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* DoubleType();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMVoidType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* VoidType();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMFunctionType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* FunctionType(LLVMOpaqueType* ReturnType, LLVMOpaqueType** ParamTypes, uint ParamCount, int IsVarArg);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMStructType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* StructType(LLVMOpaqueType** ElementTypes, uint ElementCount, int Packed);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMStructCreateNamed", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* StructCreateNamed(LLVMOpaqueContext* C, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetStructName", ExactSpelling = true)]
        internal static extern sbyte* GetStructName(LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMStructSetBody", ExactSpelling = true)]
        internal static extern void StructSetBody(LLVMOpaqueType* StructTy, LLVMOpaqueType** ElementTypes, uint ElementCount, int Packed);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetElementType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* GetElementType(LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMArrayType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* ArrayType(LLVMOpaqueType* ElementType, uint ElementCount);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMPointerType", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* PointerType(LLVMOpaqueType* ElementType, uint AddressSpace);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMTypeOf", ExactSpelling = true)]
        internal static extern LLVMOpaqueType* TypeOf(LLVMOpaqueValue* Val);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetValueName2", ExactSpelling = true)]
        internal static extern sbyte* GetValueName2(LLVMOpaqueValue* Val, nuint* Length);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetValueName2", ExactSpelling = true)]
        internal static extern void SetValueName2(LLVMOpaqueValue* Val, sbyte* Name, nuint NameLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMPrintValueToString", ExactSpelling = true)]
        internal static extern sbyte* PrintValueToString(LLVMOpaqueValue* Val);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMMetadataAsValue", ExactSpelling = true)]
        public static extern LLVMOpaqueValue* MetadataAsValue(LLVMOpaqueContext* C, LLVMOpaqueMetadata* MD);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMValueAsMetadata", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* ValueAsMetadata(LLVMOpaqueValue* Val);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstPointerNull", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstPointerNull(LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstInt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstInt(LLVMOpaqueType* IntTy, ulong N, int SignExtend);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstReal", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstReal(LLVMOpaqueType* RealTy, double N);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstStruct", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstStruct(LLVMOpaqueValue** ConstantVals, uint Count, int Packed);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstArray", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstArray(LLVMOpaqueType* ElementTy, LLVMOpaqueValue** ConstantVals, uint Length);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstNamedStruct", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstNamedStruct(LLVMOpaqueType* StructTy, LLVMOpaqueValue** ConstantVals, uint Count);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSizeOf", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* SizeOf(LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstGEP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstGEP(LLVMOpaqueValue* ConstantVal, LLVMOpaqueValue** ConstantIndices, uint NumIndices);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstPtrToInt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstPtrToInt(LLVMOpaqueValue* ConstantVal, LLVMOpaqueType* ToType);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstIntToPtr", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstIntToPtr(LLVMOpaqueValue* ConstantVal, LLVMOpaqueType* ToType);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstBitCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstBitCast(LLVMOpaqueValue* ConstantVal, LLVMOpaqueType* ToType);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMConstPointerCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* ConstPointerCast(LLVMOpaqueValue* ConstantVal, LLVMOpaqueType* ToType);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetLinkage", ExactSpelling = true)]
        internal static extern void SetLinkage(LLVMOpaqueValue* Global, LLVMLinkage Linkage);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetVisibility", ExactSpelling = true)]
        internal static extern void SetVisibility(LLVMOpaqueValue* Global, LLVMVisibility Viz);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGlobalSetMetadata", ExactSpelling = true)]
        public static extern void GlobalSetMetadata(LLVMOpaqueValue* Global, uint Kind, LLVMOpaqueMetadata* MD);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetInitializer", ExactSpelling = true)]
        internal static extern void SetInitializer(LLVMOpaqueValue* GlobalVar, LLVMOpaqueValue* ConstantVal);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetGlobalConstant", ExactSpelling = true)]
        internal static extern void SetGlobalConstant(LLVMOpaqueValue* GlobalVar, int IsConstant);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetVolatile", ExactSpelling = true)]
        internal static extern void SetVolatile(LLVMOpaqueValue* MemoryAccessInst, int IsVolatile);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetParam", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* GetParam(LLVMOpaqueValue* Fn, uint Index);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetEntryBasicBlock", ExactSpelling = true)]
        internal static extern LLVMOpaqueBasicBlock* GetEntryBasicBlock(LLVMOpaqueValue* Fn);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAppendBasicBlock", ExactSpelling = true)]
        internal static extern LLVMOpaqueBasicBlock* AppendBasicBlock(LLVMOpaqueValue* Fn, sbyte* Name);

        // Core.h: instruction builders

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreateBuilderInContext", ExactSpelling = true)]
        internal static extern LLVMOpaqueBuilder* CreateBuilderInContext(LLVMOpaqueContext* C);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMPositionBuilderAtEnd", ExactSpelling = true)]
        internal static extern void PositionBuilderAtEnd(LLVMOpaqueBuilder* Builder, LLVMOpaqueBasicBlock* Block);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDisposeBuilder", ExactSpelling = true)]
        internal static extern void DisposeBuilder(LLVMOpaqueBuilder* Builder);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetCurrentDebugLocation", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* GetCurrentDebugLocation(LLVMOpaqueBuilder* Builder);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetCurrentDebugLocation", ExactSpelling = true)]
        public static extern void SetCurrentDebugLocation(LLVMOpaqueBuilder* Builder, LLVMOpaqueValue* L);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildRetVoid", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildRetVoid(LLVMOpaqueBuilder* B);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildRet", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildRet(LLVMOpaqueBuilder* B, LLVMOpaqueValue* V);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildBr", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildBr(LLVMOpaqueBuilder* B, LLVMOpaqueBasicBlock* Dest);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildCondBr", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildCondBr(LLVMOpaqueBuilder* B, LLVMOpaqueValue* If, LLVMOpaqueBasicBlock* Then, LLVMOpaqueBasicBlock* Else);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildSwitch", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildSwitch(LLVMOpaqueBuilder* B, LLVMOpaqueValue* V, LLVMOpaqueBasicBlock* Else, uint NumCases);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddCase", ExactSpelling = true)]
        public static extern void AddCase(LLVMOpaqueValue* Switch, LLVMOpaqueValue* OnVal, LLVMOpaqueBasicBlock* Dest);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildAdd", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildAdd(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFAdd", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFAdd(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildSub", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildSub(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFSub", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFSub(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildMul", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildMul(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFMul", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFMul(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildUDiv", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildUDiv(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFDiv", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFDiv(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildShl", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildShl(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildAShr", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildAShr(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildAnd", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildAnd(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildOr", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildOr(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildXor", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildXor(LLVMOpaqueBuilder* B, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildNot", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildNot(LLVMOpaqueBuilder* B, LLVMOpaqueValue* V, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildAlloca", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildAlloca(LLVMOpaqueBuilder* B, LLVMOpaqueType* Ty, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildLoad", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildLoad(LLVMOpaqueBuilder* B, LLVMOpaqueValue* PointerVal, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildStore", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildStore(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueValue* Ptr);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildGEP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildGEP(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Pointer, LLVMOpaqueValue** Indices, uint NumIndices, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildInBoundsGEP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildInBoundsGEP(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Pointer, LLVMOpaqueValue** Indices, uint NumIndices, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildStructGEP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildStructGEP(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Pointer, uint Idx, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildZExt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildZExt(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildSExt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildSExt(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFPTrunc", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFPTrunc(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFPExt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFPExt(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildUIToFP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildUIToFP(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildSIToFP", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildSIToFP(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildPtrToInt", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildPtrToInt(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildBitCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildBitCast(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildTruncOrBitCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildTruncOrBitCast(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildPointerCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildPointerCast(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildIntCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildIntCast(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFPCast", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFPCast(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Val, LLVMOpaqueType* DestTy, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildICmp", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildICmp(LLVMOpaqueBuilder* B, LLVMIntPredicate Op, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildFCmp", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildFCmp(LLVMOpaqueBuilder* B, LLVMRealPredicate Op, LLVMOpaqueValue* LHS, LLVMOpaqueValue* RHS, sbyte* Name);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMBuildCall", ExactSpelling = true)]
        internal static extern LLVMOpaqueValue* BuildCall(LLVMOpaqueBuilder* B, LLVMOpaqueValue* Fn, LLVMOpaqueValue** Args, uint NumArgs, sbyte* Name);

        // Core.h: memory buffers and pass managers

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreateMemoryBufferWithMemoryRangeCopy", ExactSpelling = true)]
        public static extern LLVMOpaqueMemoryBuffer* CreateMemoryBufferWithMemoryRangeCopy(sbyte* InputData, nuint InputDataLength, sbyte* BufferName);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetBufferStart", ExactSpelling = true)]
        public static extern sbyte* GetBufferStart(LLVMOpaqueMemoryBuffer* MemBuf);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetBufferSize", ExactSpelling = true)]
        public static extern nuint GetBufferSize(LLVMOpaqueMemoryBuffer* MemBuf);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDisposeMemoryBuffer", ExactSpelling = true)]
        public static extern void DisposeMemoryBuffer(LLVMOpaqueMemoryBuffer* MemBuf);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreatePassManager", ExactSpelling = true)]
        public static extern LLVMOpaquePassManager* CreatePassManager();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMRunPassManager", ExactSpelling = true)]
        public static extern int RunPassManager(LLVMOpaquePassManager* PM, LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDisposePassManager", ExactSpelling = true)]
        public static extern void DisposePassManager(LLVMOpaquePassManager* PM);

        // Analysis.h, BitWriter.h

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMVerifyModule", ExactSpelling = true)]
        internal static extern int VerifyModule(LLVMOpaqueModule* M, LLVMVerifierFailureAction Action, sbyte** OutMessage);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMWriteBitcodeToMemoryBuffer", ExactSpelling = true)]
        internal static extern LLVMOpaqueMemoryBuffer* WriteBitcodeToMemoryBuffer(LLVMOpaqueModule* M);

        // BitReader.h, IRReader.h, Linker.h

        /// <summary>LLVMParseIRInContext: takes the buffer over. Free a message with DisposeMessage.</summary>
        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMParseIRInContext", ExactSpelling = true)]
        internal static extern int ParseIRInContext(LLVMOpaqueContext* ContextRef, LLVMOpaqueMemoryBuffer* MemBuf, LLVMOpaqueModule** OutM, sbyte** OutMessage);

        /// <summary>LLVMParseBitcodeInContext: the buffer stays the caller's. Free a message with DisposeMessage.</summary>
        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMParseBitcodeInContext", ExactSpelling = true)]
        internal static extern int ParseBitcodeInContext(LLVMOpaqueContext* ContextRef, LLVMOpaqueMemoryBuffer* MemBuf, LLVMOpaqueModule** OutModule, sbyte** OutMessage);

        /// <summary>LLVMLinkModules2: destroys Src; nonzero on error.</summary>
        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMLinkModules2", ExactSpelling = true)]
        internal static extern int LinkModules2(LLVMOpaqueModule* Dest, LLVMOpaqueModule* Src);

        // DebugInfo.h

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDebugMetadataVersion", ExactSpelling = true)]
        public static extern uint DebugMetadataVersion();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreateDIBuilder", ExactSpelling = true)]
        public static extern LLVMOpaqueDIBuilder* CreateDIBuilder(LLVMOpaqueModule* M);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderFinalize", ExactSpelling = true)]
        public static extern void DIBuilderFinalize(LLVMOpaqueDIBuilder* Builder);

        /// <summary>
        /// LLVM 14's LLVMDIBuilderCreateCompileUnit takes also SysRoot and SDK (19 arguments); the
        /// LLVM target calls the 15-argument overload below.
        /// </summary>
        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateCompileUnit", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateCompileUnit(LLVMOpaqueDIBuilder* Builder, LLVMDWARFSourceLanguage Lang, LLVMOpaqueMetadata* FileRef, sbyte* Producer, nuint ProducerLen, int isOptimized, sbyte* Flags, nuint FlagsLen, uint RuntimeVer, sbyte* SplitName, nuint SplitNameLen, LLVMDWARFEmissionKind Kind, uint DWOId, int SplitDebugInlining, int DebugInfoForProfiling, sbyte* SysRoot, nuint SysRootLen, sbyte* SDK, nuint SDKLen);

        /// <summary>
        /// The compile unit without SysRoot and SDK, which LLVM 14 added to the C function: they are
        /// handed on as empty strings.
        /// </summary>
        public static LLVMOpaqueMetadata* DIBuilderCreateCompileUnit(LLVMOpaqueDIBuilder* Builder, LLVMDWARFSourceLanguage Lang, LLVMOpaqueMetadata* FileRef, sbyte* Producer, nuint ProducerLen, int isOptimized, sbyte* Flags, nuint FlagsLen, uint RuntimeVer, sbyte* SplitName, nuint SplitNameLen, LLVMDWARFEmissionKind Kind, uint DWOId, int SplitDebugInlining, int DebugInfoForProfiling)
        {
            // SysRoot and SDK both point at this one local zero byte with length 0; the byte lives
            // only until this method returns.
            sbyte empty = 0;
            return DIBuilderCreateCompileUnit(Builder, Lang, FileRef, Producer, ProducerLen, isOptimized, Flags, FlagsLen, RuntimeVer, SplitName, SplitNameLen, Kind, DWOId, SplitDebugInlining, DebugInfoForProfiling, &empty, 0, &empty, 0);
        }

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateFile", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateFile(LLVMOpaqueDIBuilder* Builder, sbyte* Filename, nuint FilenameLen, sbyte* Directory, nuint DirectoryLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateNameSpace", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateNameSpace(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* ParentScope, sbyte* Name, nuint NameLen, int ExportSymbols);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateFunction", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateFunction(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, sbyte* LinkageName, nuint LinkageNameLen, LLVMOpaqueMetadata* File, uint LineNo, LLVMOpaqueMetadata* Ty, int IsLocalToUnit, int IsDefinition, uint ScopeLine, LLVMDIFlags Flags, int IsOptimized);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateDebugLocation", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateDebugLocation(LLVMOpaqueContext* Ctx, uint Line, uint Column, LLVMOpaqueMetadata* Scope, LLVMOpaqueMetadata* InlinedAt);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateSubroutineType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateSubroutineType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* File, LLVMOpaqueMetadata** ParameterTypes, uint NumParameterTypes, LLVMDIFlags Flags);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateEnumerator", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateEnumerator(LLVMOpaqueDIBuilder* Builder, sbyte* Name, nuint NameLen, long Value, int IsUnsigned);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateEnumerationType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateEnumerationType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNumber, ulong SizeInBits, uint AlignInBits, LLVMOpaqueMetadata** Elements, uint NumElements, LLVMOpaqueMetadata* ClassTy);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateArrayType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateArrayType(LLVMOpaqueDIBuilder* Builder, ulong Size, uint AlignInBits, LLVMOpaqueMetadata* Ty, LLVMOpaqueMetadata** Subscripts, uint NumSubscripts);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateBasicType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateBasicType(LLVMOpaqueDIBuilder* Builder, sbyte* Name, nuint NameLen, ulong SizeInBits, uint Encoding, LLVMDIFlags Flags);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreatePointerType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreatePointerType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* PointeeTy, ulong SizeInBits, uint AlignInBits, uint AddressSpace, sbyte* Name, nuint NameLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateMemberType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateMemberType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNo, ulong SizeInBits, uint AlignInBits, ulong OffsetInBits, LLVMDIFlags Flags, LLVMOpaqueMetadata* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateReplaceableCompositeType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateReplaceableCompositeType(LLVMOpaqueDIBuilder* Builder, uint Tag, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* Scope, LLVMOpaqueMetadata* File, uint Line, uint RuntimeLang, ulong SizeInBits, uint AlignInBits, LLVMDIFlags Flags, sbyte* UniqueIdentifier, nuint UniqueIdentifierLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateStructType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateStructType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNumber, ulong SizeInBits, uint AlignInBits, LLVMDIFlags Flags, LLVMOpaqueMetadata* DerivedFrom, LLVMOpaqueMetadata** Elements, uint NumElements, uint RunTimeLang, LLVMOpaqueMetadata* VTableHolder, sbyte* UniqueId, nuint UniqueIdLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateClassType", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateClassType(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNumber, ulong SizeInBits, uint AlignInBits, ulong OffsetInBits, LLVMDIFlags Flags, LLVMOpaqueMetadata* DerivedFrom, LLVMOpaqueMetadata** Elements, uint NumElements, LLVMOpaqueMetadata* VTableHolder, LLVMOpaqueMetadata* TemplateParamsNode, sbyte* UniqueIdentifier, nuint UniqueIdentifierLen);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateTypedef", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateTypedef(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Type, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNo, LLVMOpaqueMetadata* Scope, uint AlignInBits);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderGetOrCreateSubrange", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderGetOrCreateSubrange(LLVMOpaqueDIBuilder* Builder, long LowerBound, long Count);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateExpression", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateExpression(LLVMOpaqueDIBuilder* Builder, ulong* Addr, nuint Length);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateGlobalVariableExpression", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateGlobalVariableExpression(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, sbyte* Linkage, nuint LinkLen, LLVMOpaqueMetadata* File, uint LineNo, LLVMOpaqueMetadata* Ty, int LocalToUnit, LLVMOpaqueMetadata* Expr, LLVMOpaqueMetadata* Decl, uint AlignInBits);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderInsertDeclareAtEnd", ExactSpelling = true)]
        public static extern LLVMOpaqueValue* DIBuilderInsertDeclareAtEnd(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueValue* Storage, LLVMOpaqueMetadata* VarInfo, LLVMOpaqueMetadata* Expr, LLVMOpaqueMetadata* DebugLoc, LLVMOpaqueBasicBlock* Block);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateAutoVariable", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateAutoVariable(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, LLVMOpaqueMetadata* File, uint LineNo, LLVMOpaqueMetadata* Ty, int AlwaysPreserve, LLVMDIFlags Flags, uint AlignInBits);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMDIBuilderCreateParameterVariable", ExactSpelling = true)]
        public static extern LLVMOpaqueMetadata* DIBuilderCreateParameterVariable(LLVMOpaqueDIBuilder* Builder, LLVMOpaqueMetadata* Scope, sbyte* Name, nuint NameLen, uint ArgNo, LLVMOpaqueMetadata* File, uint LineNo, LLVMOpaqueMetadata* Ty, int AlwaysPreserve, LLVMDIFlags Flags);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMMetadataReplaceAllUsesWith", ExactSpelling = true)]
        public static extern void MetadataReplaceAllUsesWith(LLVMOpaqueMetadata* TempTargetMetadata, LLVMOpaqueMetadata* Replacement);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSetSubprogram", ExactSpelling = true)]
        public static extern void SetSubprogram(LLVMOpaqueValue* Func, LLVMOpaqueMetadata* SP);

        // Target.h, ExecutionEngine.h

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreateTargetData", ExactSpelling = true)]
        public static extern LLVMOpaqueTargetData* CreateTargetData(sbyte* StringRep);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMSizeOfTypeInBits", ExactSpelling = true)]
        public static extern ulong SizeOfTypeInBits(LLVMOpaqueTargetData* TD, LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMABISizeOfType", ExactSpelling = true)]
        public static extern ulong ABISizeOfType(LLVMOpaqueTargetData* TD, LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMABIAlignmentOfType", ExactSpelling = true)]
        public static extern uint ABIAlignmentOfType(LLVMOpaqueTargetData* TD, LLVMOpaqueType* Ty);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMGetExecutionEngineTargetData", ExactSpelling = true)]
        public static extern LLVMOpaqueTargetData* GetExecutionEngineTargetData(LLVMOpaqueExecutionEngine* EE);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMLinkInMCJIT", ExactSpelling = true)]
        internal static extern void LinkInMCJIT();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeMCJITCompilerOptions", ExactSpelling = true)]
        internal static extern void InitializeMCJITCompilerOptions(LLVMMCJITCompilerOptions* Options, nuint SizeOfOptions);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMCreateMCJITCompilerForModule", ExactSpelling = true)]
        internal static extern int CreateMCJITCompilerForModule(LLVMOpaqueExecutionEngine** OutJIT, LLVMOpaqueModule* M, LLVMMCJITCompilerOptions* Options, nuint SizeOfOptions, sbyte** OutError);

        // Target initialisation. LLVMInitializeNativeTarget, ...NativeAsmParser and ...NativeAsmPrinter are
        // inline functions in Target.h, so there is nothing to import. They initialise the target the LLVM
        // target generates code for, x86-64, the same on x86_64 and arm64 machines: DebugContext makes an
        // MCJIT for a module with an x86_64 triple, which needs the X86 target wherever it runs.

        /// <summary>As the inline LLVMInitializeNativeTarget does for X86: target info, target, machine code layer; 0 on success as there.</summary>
        public static int InitializeNativeTarget()
        {
            // The three calls keep the inline's order, with target info first. The inline returns
            // 1 where no native target is built in, but this returns a fixed 0, and a library
            // without these exports fails with EntryPointNotFoundException instead.
            InitializeX86TargetInfo();
            InitializeX86Target();
            InitializeX86TargetMC();
            return 0;
        }

        /// <summary>As the inline LLVMInitializeNativeAsmParser does for X86; 0 on success as there.</summary>
        public static int InitializeNativeAsmParser()
        {
            // The inline returns 1 where no native assembly parser exists, but this returns a
            // fixed 0 and reports a missing X86 parser only by throwing.
            InitializeX86AsmParser();
            return 0;
        }

        /// <summary>As the inline LLVMInitializeNativeAsmPrinter does for X86; 0 on success as there.</summary>
        public static int InitializeNativeAsmPrinter()
        {
            // The inline returns 1 where no native assembly printer exists, but this returns a
            // fixed 0 and reports a missing X86 printer only by throwing.
            InitializeX86AsmPrinter();
            return 0;
        }

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeX86TargetInfo", ExactSpelling = true)]
        internal static extern void InitializeX86TargetInfo();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeX86Target", ExactSpelling = true)]
        internal static extern void InitializeX86Target();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeX86TargetMC", ExactSpelling = true)]
        internal static extern void InitializeX86TargetMC();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeX86AsmParser", ExactSpelling = true)]
        internal static extern void InitializeX86AsmParser();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeX86AsmPrinter", ExactSpelling = true)]
        internal static extern void InitializeX86AsmPrinter();

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMInitializeWebAssemblyTarget", ExactSpelling = true)]
        public static extern void InitializeWebAssemblyTarget();

        // Transforms/*.h

        /// <summary>
        /// LLVM 12 removed the ConstantPropagation pass and LLVMAddConstantPropagationPass with it; its
        /// release notes name InstSimplify as the replacement, so this adds LLVMAddInstructionSimplifyPass.
        /// </summary>
        public static void AddConstantPropagationPass(LLVMOpaquePassManager* PM) => AddInstructionSimplifyPass(PM);

        /// <summary>
        /// This is internal, so code outside the assembly reaches it only through
        /// AddConstantPropagationPass, whereas LLVMSharp exposes it publicly.
        /// </summary>
        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddInstructionSimplifyPass", ExactSpelling = true)]
        internal static extern void AddInstructionSimplifyPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddCFGSimplificationPass", ExactSpelling = true)]
        public static extern void AddCFGSimplificationPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddDeadStoreEliminationPass", ExactSpelling = true)]
        public static extern void AddDeadStoreEliminationPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddEarlyCSEPass", ExactSpelling = true)]
        public static extern void AddEarlyCSEPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddGVNPass", ExactSpelling = true)]
        public static extern void AddGVNPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddInstructionCombiningPass", ExactSpelling = true)]
        public static extern void AddInstructionCombiningPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddLoopDeletionPass", ExactSpelling = true)]
        public static extern void AddLoopDeletionPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddLoopIdiomPass", ExactSpelling = true)]
        public static extern void AddLoopIdiomPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddLoopUnrollPass", ExactSpelling = true)]
        public static extern void AddLoopUnrollPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddLoopUnswitchPass", ExactSpelling = true)]
        public static extern void AddLoopUnswitchPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddPromoteMemoryToRegisterPass", ExactSpelling = true)]
        public static extern void AddPromoteMemoryToRegisterPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddReassociatePass", ExactSpelling = true)]
        public static extern void AddReassociatePass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddLoopVectorizePass", ExactSpelling = true)]
        public static extern void AddLoopVectorizePass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddFunctionInliningPass", ExactSpelling = true)]
        public static extern void AddFunctionInliningPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddAlwaysInlinerPass", ExactSpelling = true)]
        public static extern void AddAlwaysInlinerPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddGlobalDCEPass", ExactSpelling = true)]
        public static extern void AddGlobalDCEPass(LLVMOpaquePassManager* PM);

        [DllImport(LibraryPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LLVMAddGlobalOptimizerPass", ExactSpelling = true)]
        public static extern void AddGlobalOptimizerPass(LLVMOpaquePassManager* PM);
    }
}
