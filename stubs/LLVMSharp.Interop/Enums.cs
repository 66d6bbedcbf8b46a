// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. Only the enum members the LLVM target uses, with the values of
// LLVM 14's C headers (llvm-c/Core.h, Analysis.h, DebugInfo.h, TargetMachine.h).

using System;

namespace LLVMSharp.Interop
{
    /// <summary>
    /// Only five kinds are named here, so LLVMGetTypeKind on any other type, such as a struct,
    /// yields an unnamed value, whereas LLVMSharp's enum names every kind.
    /// </summary>
    public enum LLVMTypeKind
    {
        LLVMFloatTypeKind = 2,
        LLVMDoubleTypeKind = 3,
        LLVMIntegerTypeKind = 8,
        LLVMArrayTypeKind = 11,
        LLVMPointerTypeKind = 12,
    }

    public enum LLVMLinkage
    {
        LLVMExternalLinkage = 0,
        LLVMLinkOnceODRLinkage = 3,
        LLVMInternalLinkage = 8,
    }

    public enum LLVMVisibility
    {
        LLVMHiddenVisibility = 1,
    }

    public enum LLVMIntPredicate
    {
        LLVMIntEQ = 32,
        LLVMIntNE = 33,
        LLVMIntUGT = 34,
        LLVMIntUGE = 35,
        LLVMIntULT = 36,
        LLVMIntULE = 37,
        LLVMIntSGT = 38,
        LLVMIntSGE = 39,
        LLVMIntSLT = 40,
        LLVMIntSLE = 41,
    }

    public enum LLVMRealPredicate
    {
        LLVMRealOEQ = 1,
        LLVMRealOGT = 2,
        LLVMRealOGE = 3,
        LLVMRealOLT = 4,
        LLVMRealOLE = 5,
        LLVMRealONE = 6,
    }

    [Flags]
    public enum LLVMDIFlags
    {
        LLVMDIFlagZero = 0,
        LLVMDIFlagArtificial = 1 << 6,
        LLVMDIFlagPrototyped = 1 << 8,
        LLVMDIFlagObjectPointer = 1 << 10,
        LLVMDIFlagIntroducedVirtual = 1 << 18,
        LLVMDIFlagTypePassByValue = 1 << 22,
        LLVMDIFlagTypePassByReference = 1 << 23,
    }

    public enum LLVMModuleFlagBehavior
    {
        LLVMModuleFlagBehaviorWarning = 1,
    }

    public enum LLVMDWARFSourceLanguage
    {
        LLVMDWARFSourceLanguageC_plus_plus = 3,
    }

    public enum LLVMDWARFEmissionKind
    {
        LLVMDWARFEmissionFull = 1,
    }

    public enum LLVMCodeModel
    {
        LLVMCodeModelDefault = 0,
    }

    public enum LLVMVerifierFailureAction
    {
        LLVMPrintMessageAction = 1,
    }
}
