/*
 * Declares LLVM and runtime helper functions in a Module only when first asked for, and hands back
 * their FunctionPrototype. A name table built in the constructor maps each supported intrinsic
 * name to a factory. Public getters build that name from the operand types and route it through
 * GetIntrinsic, so a type with no table entry fails early. Every factory ends in GetOrDeclare,
 * which caches by name so a module receives at most one extern declaration per function. The
 * dynamic-cast, reference-equality and string copy and compare helpers skip the table and call
 * GetOrDeclare directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    internal partial class Intrinsics
    {
        /// <summary>
        /// Target module that receives every extern declaration made here.
        /// </summary>
        [NotNull]
        private Module Module { get; }

        /// <summary>
        /// The module's type system, cast to the LLVM-specific interface; the constructor's cast
        /// throws InvalidCastException if the module supplies any other implementation.
        /// </summary>
        [NotNull]
        private ILLVMTypeSystem TypeSystem { get; }

        /// <summary>
        /// String type built once in the constructor over TypeSystem.Char; shared by the copy,
        /// compare, get-at and set-at declarations for the narrow variant.
        /// </summary>
        [NotNull]
        private ILLVMType StringType { get; }

        /// <summary>
        /// Wide counterpart of StringType, built over TypeSystem.WChar and used wherever isString
        /// or isChar is false.
        /// </summary>
        [NotNull]
        private ILLVMType WStringType { get; }

        /// <summary>
        /// Maps each intrinsic name that GetIntrinsic accepts to a factory. The factories are not
        /// run here, so nothing is declared until a name is requested.
        /// </summary>
        [NotNull]
        private IDictionary<string, Func<FunctionPrototype>> AllIntrinsics { get; }

        /// <summary>
        /// Cache of prototypes already added to Module, keyed by the declared function name;
        /// GetOrDeclare is the only writer.
        /// </summary>
        [NotNull]
        private IDictionary<string, FunctionPrototype> DeclaredIntrinsics { get; }

        /// <summary>
        /// Builds the lookup tables. TypeSystem must be assigned before the two string types are
        /// created, because both read it. The lambdas capture this and read TypeSystem only when a
        /// factory runs.
        /// </summary>
        public Intrinsics([NotNull] Module module)
        {
            // Created first so GetOrDeclare never sees a null cache, even if a factory runs early.
            DeclaredIntrinsics = new Dictionary<string, FunctionPrototype>();
            Module = module;
            TypeSystem = (ILLVMTypeSystem) module.TypeSystem;
            // The narrow string type is named "string" and built over Char; the wide one below
            // mirrors it with WChar.
            StringType = TypeSystem.CreateStringType("string", TypeSystem.Char, 1).AsLLVMType();
            WStringType = TypeSystem.CreateStringType("wstring", TypeSystem.WChar, 1).AsLLVMType();

            // Each key must equal the name that the matching Assemble*Name helper produces for the
            // same types, because the public getters look keys up by that composed name. For
            // example, GetShiftLeft(Int16) builds "ax_shl_i16", which resolves to
            // GetOrDeclareShiftLeft(Int16). The IO.* keys must likewise match what TypeName
            // builds.
            AllIntrinsics = new Dictionary<string, Func<FunctionPrototype>>
            {
                ["llvm.bswap.i16"] = () => GetOrDeclareSwap(TypeSystem.Byte16),
                ["llvm.bswap.i32"] = () => GetOrDeclareSwap(TypeSystem.Byte32),
                ["llvm.bswap.i64"] = () => GetOrDeclareSwap(TypeSystem.Byte64),

                ["llvm.pow.f32"] = () => GetOrDeclarePow(TypeSystem.Float, TypeSystem.Float),
                ["llvm.pow.f64"] = () => GetOrDeclarePow(TypeSystem.Double, TypeSystem.Double),
                ["llvm.powi.f32.i32"] = () => GetOrDeclarePow(TypeSystem.Float, TypeSystem.Int32),
                ["llvm.powi.f64.i32"] = () => GetOrDeclarePow(TypeSystem.Double, TypeSystem.Int32),

                ["llvm.fshl.i8"] = () => GetOrDeclareRotate(TypeSystem.Byte8, "l"),
                ["llvm.fshl.i16"] = () => GetOrDeclareRotate(TypeSystem.Byte16, "l"),
                ["llvm.fshl.i32"] = () => GetOrDeclareRotate(TypeSystem.Byte32, "l"),
                ["llvm.fshl.i64"] = () => GetOrDeclareRotate(TypeSystem.Byte64, "l"),

                ["llvm.fshr.i8"] = () => GetOrDeclareRotate(TypeSystem.Byte8, "r"),
                ["llvm.fshr.i16"] = () => GetOrDeclareRotate(TypeSystem.Byte16, "r"),
                ["llvm.fshr.i32"] = () => GetOrDeclareRotate(TypeSystem.Byte32, "r"),
                ["llvm.fshr.i64"] = () => GetOrDeclareRotate(TypeSystem.Byte64, "r"),

                ["ax_uroundtoeven_f32_i8"] = () => GetOrDeclareRoundToEven(TypeSystem.UInt8, TypeSystem.Float),
                ["ax_uroundtoeven_f32_i16"] = () => GetOrDeclareRoundToEven(TypeSystem.UInt16, TypeSystem.Float),
                ["ax_uroundtoeven_f32_i32"] = () => GetOrDeclareRoundToEven(TypeSystem.UInt32, TypeSystem.Float),
                ["ax_uroundtoeven_f32_i64"] = () => GetOrDeclareRoundToEven(TypeSystem.UInt64, TypeSystem.Float),

                ["ax_uroundtoeven_f64_i8"] = () => GetOrDeclareRoundToEven(TypeSystem.UInt8, TypeSystem.Double),
                ["ax_uroundtoeven_f64_i16"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.UInt16, TypeSystem.Double),
                ["ax_uroundtoeven_f64_i32"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.UInt32, TypeSystem.Double),
                ["ax_uroundtoeven_f64_i64"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.UInt64, TypeSystem.Double),

                ["ax_sroundtoeven_f32_i8"] = () => GetOrDeclareRoundToEven(TypeSystem.Int8, TypeSystem.Float),
                ["ax_sroundtoeven_f32_i16"] = () => GetOrDeclareRoundToEven(TypeSystem.Int16, TypeSystem.Float),
                ["ax_sroundtoeven_f32_i32"] = () => GetOrDeclareRoundToEven(TypeSystem.Int32, TypeSystem.Float),
                ["ax_sroundtoeven_f32_i64"] = () => GetOrDeclareRoundToEven(TypeSystem.Int64, TypeSystem.Float),

                ["ax_sroundtoeven_f64_i8"] = () => GetOrDeclareRoundToEven(TypeSystem.Int8, TypeSystem.Double),
                ["ax_sroundtoeven_f64_i16"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.Int16, TypeSystem.Double),
                ["ax_sroundtoeven_f64_i32"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.Int32, TypeSystem.Double),
                ["ax_sroundtoeven_f64_i64"] = () =>
                    GetOrDeclareRoundToEven(TypeSystem.Int64, TypeSystem.Double),

                ["ax_umod_i8"] = () => GetOrDeclareMod(TypeSystem.UInt8, "u"),
                ["ax_umod_i16"] = () => GetOrDeclareMod(TypeSystem.UInt16, "u"),
                ["ax_umod_i32"] = () => GetOrDeclareMod(TypeSystem.UInt32, "u"),
                ["ax_umod_i64"] = () => GetOrDeclareMod(TypeSystem.UInt64, "u"),

                ["ax_smod_i8"] = () => GetOrDeclareMod(TypeSystem.Int8, "s"),
                ["ax_smod_i16"] = () => GetOrDeclareMod(TypeSystem.Int16, "s"),
                ["ax_smod_i32"] = () => GetOrDeclareMod(TypeSystem.Int32, "s"),
                ["ax_smod_i64"] = () => GetOrDeclareMod(TypeSystem.Int64, "s"),

                ["ax_sdiv_i8"] = () => GetOrDeclareSDiv(TypeSystem.Int8),
                ["ax_sdiv_i16"] = () => GetOrDeclareSDiv(TypeSystem.Int16),
                ["ax_sdiv_i32"] = () => GetOrDeclareSDiv(TypeSystem.Int32),
                ["ax_sdiv_i64"] = () => GetOrDeclareSDiv(TypeSystem.Int64),

                ["ax_shl_i8"] = () => GetOrDeclareShiftLeft(TypeSystem.Int8),
                ["ax_shl_i16"] = () => GetOrDeclareShiftLeft(TypeSystem.Int16),
                ["ax_shl_i32"] = () => GetOrDeclareShiftLeft(TypeSystem.Int32),
                ["ax_shl_i64"] = () => GetOrDeclareShiftLeft(TypeSystem.Int64),

                ["ax_shr_i8"] = () => GetOrDeclareShiftRight(TypeSystem.Int8),
                ["ax_shr_i16"] = () => GetOrDeclareShiftRight(TypeSystem.Int16),
                ["ax_shr_i32"] = () => GetOrDeclareShiftRight(TypeSystem.Int32),
                ["ax_shr_i64"] = () => GetOrDeclareShiftRight(TypeSystem.Int64),

                [KnownIntrinsics.StringGetAt] = () => GetOrDeclareStringGetAt(true),
                [KnownIntrinsics.WStringGetAt] = () => GetOrDeclareStringGetAt(false),

                [KnownIntrinsics.StringSetAt] = () => GetOrDeclareStringSetAt(true),
                [KnownIntrinsics.WStringSetAt] = () => GetOrDeclareStringSetAt(false),
                
                [KnownIntrinsics.LowerBound] = () => GetOrDeclareArrayBound(true),
                [KnownIntrinsics.UpperBound] = () => GetOrDeclareArrayBound(false),

                [IO.setBoolValue] = () => GetOrDeclareIoAccessSet(TypeSystem.Bool),
                [IO.setByteValue] = () => GetOrDeclareIoAccessSet(TypeSystem.Int8),
                [IO.setWordValue] = () => GetOrDeclareIoAccessSet(TypeSystem.Int16),
                [IO.setDWordValue] = () => GetOrDeclareIoAccessSet(TypeSystem.Int32),
                [IO.setLWordValue] = () => GetOrDeclareIoAccessSet(TypeSystem.Int64),

                [IO.getBoolValue] = () => GetOrDeclareIoAccessGet(TypeSystem.Bool),
                [IO.getByteValue] = () => GetOrDeclareIoAccessGet(TypeSystem.Int8),
                [IO.getWordValue] = () => GetOrDeclareIoAccessGet(TypeSystem.Int16),
                [IO.getDWordValue] = () => GetOrDeclareIoAccessGet(TypeSystem.Int32),
                [IO.getLWordValue] = () => GetOrDeclareIoAccessGet(TypeSystem.Int64),

                ["ax_cmp_ArrayWithBounds"] = GetOrDeclareCmpArrayWithBounds
            };
        }

        /// <summary>
        /// Resolves a name through AllIntrinsics and runs its factory. Repeated calls return the
        /// cached prototype, because every factory goes through GetOrDeclare.
        /// </summary>
        public FunctionPrototype GetIntrinsic([NotNull] string name)
        {
            // Names outside the table fail here rather than reaching the module. This covers
            // unsupported widths such as a 128-bit shift, whose composed name has no entry.
            if (!AllIntrinsics.TryGetValue(name, out var gen))
            {
                throw new BuilderException($"Unknown intrinsic '{name}'.");
            }

            // Runs the factory. On the first call it declares the function in Module; later calls
            // return the same prototype from DeclaredIntrinsics.
            return gen();
        }

        /// <summary>
        /// Returns LLVM's left funnel shift at the type's bit width. In LLVM, passing the same
        /// value as both the first and second operand makes this a rotate. Only widths 8, 16, 32
        /// and 64 are in the table.
        /// </summary>
        public FunctionPrototype GetRotateLeft([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleRotateName(type, "l"));
        }

        /// <summary>
        /// Right-funnel counterpart of GetRotateLeft. The name is composed with direction "r", for
        /// example "llvm.fshr.i32" for a 32-bit type.
        /// </summary>
        public FunctionPrototype GetRotateRight([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleRotateName(type, "r"));
        }

        /// <summary>
        /// The name takes its sign from destType and its float width from srcType. For example,
        /// destType Int16 and srcType Double give "ax_sroundtoeven_f64_i16".
        /// </summary>
        public FunctionPrototype GetRoundToEven(ILLVMType destType, ILLVMType srcType)
        {
            return GetIntrinsic(AssembleRoundToEvenName(destType, srcType));
        }

        /// <summary>
        /// The s or u prefix is chosen from the type's own signedness, so callers cannot request a
        /// mismatched variant. For example, UInt32 gives "ax_umod_i32".
        /// </summary>
        public FunctionPrototype GetMod([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleModName(type, type.IsSigned ? "s" : "u"));
        }

        /// <summary>
        /// Only signed types have table entries ("ax_sdiv_i8" to "ax_sdiv_i64"). The name uses only
        /// the bit width, so an unsigned type of a listed width resolves to the signed helper of
        /// that width.
        /// </summary>
        public FunctionPrototype GetSDiv([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleSDivName(type));
        }

        /// <summary>
        /// Composes "ax_shl_i&lt;width&gt;"; the runtime helper takes the value and the count in
        /// the same type.
        /// </summary>
        public FunctionPrototype GetShiftLeft([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleShiftLeftName(type));
        }

        /// <summary>
        /// Composes "ax_shr_i&lt;width&gt;". Like GetShiftLeft, it covers widths 8 to 64 through
        /// the Int* table entries.
        /// </summary>
        public FunctionPrototype GetShiftRight([NotNull] ILLVMType type)
        {
            return GetIntrinsic(AssembleShiftRightName(type));
        }


        /// <summary>
        /// Takes a raw LLVM type, not an ILLVMType. The switch maps its integer width onto the type
        /// system's Byte* types, because the swap entries in the table are keyed by those.
        /// </summary>
        public FunctionPrototype GetBSwap(LLVMTypeRef type)
        {
            var asType = type.IntWidth switch
            {
                8 => TypeSystem.Byte8,
                16 => TypeSystem.Byte16,
                32 => TypeSystem.Byte32,
                64 => TypeSystem.Byte64,
                _ => null
            };

            // Widths outside the switch fall through to null and are reported here with the
            // offending type.
            if (asType == null)
                throw new BuilderException($"Swapping bytes for {type} not possible.");
            
            var name = AssembleSwapName(asType);
            
            return GetIntrinsic(name);
        }

        /// <summary>
        /// The name depends on whether the exponent is integer or floating. For example, Double
        /// with Int32 gives "llvm.powi.f64.i32", and Float with Float gives "llvm.pow.f32".
        /// </summary>
        public FunctionPrototype GetPow([NotNull] ILLVMType returnType, [NotNull] ILLVMType exponentType)
        {
            var name = AssemblePowName(returnType, exponentType);
            return GetIntrinsic(name);
        }
        
        
        /// <summary>
        /// These runtime cast helpers are declared straight through GetOrDeclare and are not in
        /// AllIntrinsics, so GetIntrinsic cannot resolve them by name. Here the result is a pointer
        /// to a byte pointer, and the target is selected by a 64-bit typeId.
        /// </summary>
        public FunctionPrototype GetDynamicCastClassToInterface()
        {
            return GetOrDeclare("ax_dyn_cast_class_itf", () =>
            {
                ILLVMType bytePtrPtr = TypeSystem.CreatePointerType(TypeSystem.CreateBytePtr());
                return Module.AddExternFunctionNonMangling("ax_dyn_cast_class_itf",
                    new Parameter(bytePtrPtr, "ret", ParameterDirection.Output),
                    new Parameter(TypeSystem.Int64, "typeId"),
                    new Parameter(TypeSystem.CreateBytePtr(), "classInstance"));
            });
        }

        /// <summary>
        /// Here the cast target is given by a class descriptor pointer, not a typeId. The source is
        /// an interface instance passed as a byte pointer pointer, and the result is a plain byte
        /// pointer.
        /// </summary>
        public FunctionPrototype GetDynamicCastInterfaceToClass()
        {
            return GetOrDeclare("ax_dyn_cast_itf_class", () =>
            {
                ILLVMType bytePtr = TypeSystem.CreateBytePtr();
                ILLVMType bytePtrPtr = TypeSystem.CreatePointerType(bytePtr);
                return Module.AddExternFunctionNonMangling("ax_dyn_cast_itf_class",
                    new Parameter(bytePtr, "ret", ParameterDirection.Output),
                    new Parameter(bytePtr, "classDescriptor"),
                    new Parameter(bytePtrPtr, "interfaceDescInstance"));
            });
        }

        /// <summary>
        /// Same shape as the class-to-interface cast, with typeId selecting the target. The input
        /// here is itself an interface instance, typed byte pointer pointer.
        /// </summary>
        public FunctionPrototype GetDynamicCastInterfaceToInterface()
        {
            return GetOrDeclare("ax_dyn_cast_itf_itf", () =>
            {
                ILLVMType bytePtrPtr = TypeSystem.CreatePointerType(TypeSystem.CreateBytePtr());
                return Module.AddExternFunctionNonMangling("ax_dyn_cast_itf_itf",
                    new Parameter(bytePtrPtr, "ret", ParameterDirection.Output),
                    new Parameter(TypeSystem.Int64, "typeId"),
                    new Parameter(bytePtrPtr, "interfaceDescInstance"));
            });
        }

        /// <summary>
        /// Both the descriptor and the instance are plain byte pointers, and so is the result.
        /// </summary>
        public FunctionPrototype GetDynamicCastClassToClass()
        {
            return GetOrDeclare("ax_dyn_cast_class_class", () =>
            {
                ILLVMType bytePtr = TypeSystem.CreateBytePtr();
                return Module.AddExternFunctionNonMangling("ax_dyn_cast_class_class",
                    new Parameter(bytePtr, "ret", ParameterDirection.Output),
                    new Parameter(bytePtr, "classDescriptor"),
                    new Parameter(bytePtr, "classInstance"));
            });
        }

        /// <summary>
        /// Compares two interface instances through their descriptor pointers and returns an Int16,
        /// not Bool.
        /// </summary>
        public FunctionPrototype GetReferenceEquals4Interfaces()
        {
            return GetOrDeclare("ax_ref_equals_interfaces", () =>
            {
                ILLVMType bytePtrPtr = TypeSystem.CreatePointerType(TypeSystem.CreateBytePtr());
                return Module.AddExternFunctionNonMangling("ax_ref_equals_interfaces",
                    new Parameter(TypeSystem.Int16, "ret", ParameterDirection.Output),
                    new Parameter(bytePtrPtr, "leftItfDescriptorInstance"),
                    new Parameter(bytePtrPtr, "rightItfDescriptorInstance"));
            });
        }


        /// <summary>
        /// The narrow and wide variants get distinct names, and therefore separate cache entries.
        /// Both operands are passed by reference.
        /// </summary>
        public FunctionPrototype GetStringCopy(bool isString)
        {
            string name = isString ? "ax_AssignST_String" : "ax_AssignST_WString";
            return GetOrDeclare(name, () =>
            {
                ILLVMType assignmentType = isString ? StringType : WStringType;
                // Passes null in the place where other declarations pass their Output "ret"
                // parameter, so this helper declares no result.
                return Module.AddExternFunctionNonMangling(name,
                    null,
                    new Parameter(assignmentType, "dest", ParameterDirection.Input, ParameterPassing.ByReference),
                    new Parameter(assignmentType, "src", ParameterDirection.Input, ParameterPassing.ByReference)
                );
            });
        }

        /// <summary>
        /// Same pattern as GetStringCopy, but the declared result is an Int32.
        /// </summary>
        public FunctionPrototype GetStringCompare(bool isString)
        {
            string name = isString ? "ax_CmpST_String" : "ax_CmpST_WString";
            return GetOrDeclare(name, () =>
            {
                ILLVMType stringType = isString ? StringType : WStringType;
                return Module.AddExternFunctionNonMangling(name,
                    new Parameter(TypeSystem.Int32, "ret", ParameterDirection.Output),
                    new Parameter(stringType, "op1", ParameterDirection.Input, ParameterPassing.ByReference),
                    new Parameter(stringType, "op2", ParameterDirection.Input, ParameterPassing.ByReference)
                );
            });
        }


        /// <summary>
        /// Declares an llvm.bswap.* function with the same type for operand and result; the width
        /// in the name comes from that type.
        /// </summary>
        private FunctionPrototype GetOrDeclareSwap([NotNull] ILLVMType type)
        {
            string name = AssembleSwapName(type);

            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "id")));
        }

        /// <summary>
        /// An integer exponent is always declared as Int32, whatever its original width, which
        /// matches the ".i32" suffix AssemblePowName adds for powi.
        /// </summary>
        private FunctionPrototype GetOrDeclarePow([NotNull] ILLVMType returnType,
                                                  [NotNull] ILLVMType exponentType)
        {
            string name = AssemblePowName(returnType, exponentType);

            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(returnType, "ret", ParameterDirection.Output),
                new Parameter(returnType, "Val"),
                new Parameter(exponentType.Ref.IsInteger() ? TypeSystem.Int32 : exponentType, "power")));
        }

        /// <summary>
        /// Declares the three-operand funnel shift that LLVM defines: two values to concatenate and
        /// a shift amount, all of the same type.
        /// </summary>
        private FunctionPrototype GetOrDeclareRotate([NotNull] ILLVMType type, [NotNull] string direction)
        {
            string name = AssembleRotateName(type, direction);

            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "a"),
                new Parameter(type, "b"),
                new Parameter(type, "c")));
        }

        /// <summary>
        /// Declares a one-argument conversion from the float type srcType to the integer type
        /// destType, under the name from AssembleRoundToEvenName.
        /// </summary>
        private FunctionPrototype GetOrDeclareRoundToEven([NotNull] ILLVMType destType,
                                                          [NotNull] ILLVMType srcType)
        {
            string name = AssembleRoundToEvenName(destType, srcType);
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(destType, "ret", ParameterDirection.Output),
                new Parameter(srcType, "value")));
        }
        
        /// <summary>
        /// Builds the name from the value's bit width; for example, Int16 gives "ax_setWordValue",
        /// equal to IO.setWordValue. Declares no result, takes the symbol name as an Int8 passed by
        /// reference, and takes the value by value.
        /// </summary>
        private FunctionPrototype GetOrDeclareIoAccessSet([NotNull] ILLVMType type)
        {
            string name = $"ax_set{TypeName(type)}Value";
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                null,
                new Parameter(TypeSystem.Int8, "symbolName", ParameterDirection.Input, ParameterPassing.ByReference),
                new Parameter(type, "value", ParameterDirection.Input, ParameterPassing.ByValue)));
        }
        
        /// <summary>
        /// Getter counterpart of GetOrDeclareIoAccessSet. Its name comes from the same TypeName
        /// mapping, for example Int32 gives "ax_getDWordValue".
        /// </summary>
        private FunctionPrototype GetOrDeclareIoAccessGet([NotNull] ILLVMType type)
        {
            string name = $"ax_get{TypeName(type)}Value";
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Input),
                new Parameter(TypeSystem.Int8, "symbolName", ParameterDirection.Input, ParameterPassing.ByReference)));
        }

        /// <summary>
        /// Maps a bit width to the word used in the IO helper names: 1 is Bool, 8 Byte, 16 Word, 32
        /// DWord and 64 LWord. These must stay in step with the IO constants.
        /// </summary>
        [NotNull]
        private static string TypeName([NotNull] ILLVMType type)
        {
            return type.Ref.IntWidth switch
            {
                1 => "Bool",
                8 => "Byte",
                16 => "Word",
                32 => "DWord",
                64 => "LWord",
                _ => ""
            };
        }
        
        /// <summary>
        /// The sign string is inserted into the name as given, so the table entries pass "u" with
        /// UInt* types and "s" with Int* types.
        /// </summary>
        private FunctionPrototype GetOrDeclareMod([NotNull] ILLVMType type, [NotNull] string sign)
        {
            string name = AssembleModName(type, sign);
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "lhs"),
                new Parameter(type, "rhs")));
        }

        /// <summary>
        /// Declares a two-operand helper whose result and operands share one type.
        /// </summary>
        private FunctionPrototype GetOrDeclareSDiv([NotNull] ILLVMType type)
        {
            string name = AssembleSDivName(type);
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "lhs"),
                new Parameter(type, "rhs")));
        }

        /// <summary>
        /// Value and count are declared with the same type, so callers must bring the count to the
        /// value's width first.
        /// </summary>
        private FunctionPrototype GetOrDeclareShiftLeft([NotNull] ILLVMType type)
        {
            string name = AssembleShiftLeftName(type);
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "value"),
                new Parameter(type, "count")));
        }

        /// <summary>
        /// Same signature shape as the left shift, with the name from AssembleShiftRightName.
        /// </summary>
        private FunctionPrototype GetOrDeclareShiftRight([NotNull] ILLVMType type)
        {
            string name = AssembleShiftRightName(type);
            
            return GetOrDeclare(name, () => Module.AddExternFunctionNonMangling(name,
                new Parameter(type, "ret", ParameterDirection.Output),
                new Parameter(type, "value"),
                new Parameter(type, "count")));
        }
        
        /// <summary>
        /// isChar selects the narrow variant: Char elements with a UInt8 index. The wide variant
        /// uses WChar elements with a UInt16 index.
        /// </summary>
        private FunctionPrototype GetOrDeclareStringGetAt(bool isChar)
        {
            string name = isChar ? "ax_GetAtST_String" : "ax_GetAtST_WString";
            return GetOrDeclare(name, () =>
            {
                ILLVMType charType = isChar ? TypeSystem.Char : TypeSystem.WChar;
                ILLVMType stringType = isChar ? StringType : WStringType;
                ILLVMType indexType = isChar ? TypeSystem.UInt8 : TypeSystem.UInt16;

                return Module.AddExternFunctionNonMangling(name,
                    new Parameter(charType, "ret", ParameterDirection.Output),
                    new Parameter(stringType, "src"),
                    new Parameter(indexType, "pos"));
            });
        }

        /// <summary>
        /// Mirrors GetOrDeclareStringGetAt, but declares no result and takes the new character as a
        /// third operand.
        /// </summary>
        public FunctionPrototype GetOrDeclareStringSetAt(bool isChar)
        {
            string name = isChar ? "ax_SetAtST_String" : "ax_SetAtST_WString";
            return GetOrDeclare(name, () =>
            {
                ILLVMType charType = isChar ? TypeSystem.Char : TypeSystem.WChar;
                ILLVMType stringType = isChar ? StringType : WStringType;
                ILLVMType indexType = isChar ? TypeSystem.UInt8 : TypeSystem.UInt16;

                return Module.AddExternFunctionNonMangling(name, null,
                    new Parameter(stringType, "src"),
                    new Parameter(indexType, "pos"),
                    new Parameter(charType, "value"));
            });
        }

        /// <summary>
        /// Both bounds share one signature: an Int32 result, the static array-with-bounds type
        /// passed by reference, and a UInt32 dimension number.
        /// </summary>
        public FunctionPrototype GetOrDeclareArrayBound(bool isLowerBound)
        {
            string name = isLowerBound ? "ax_LowerBound" : "ax_UpperBound";

            return GetOrDeclare(name, () =>
            {
                ILLVMType returnType = TypeSystem.Int32;
                LLVMArrayWithBoundsStat arrayWithBoundsStatType = TypeSystem.ArrayWithBoundsStaticType;

                return Module.AddExternFunctionNonMangling(name,
                    new Parameter(returnType, "ret", ParameterDirection.Output),
                    new Parameter(arrayWithBoundsStatType, "arrayPointer", ParameterDirection.Input, ParameterPassing.ByReference),
                    new Parameter(TypeSystem.UInt32, "dimension"));
            });
        }

        /// <summary>
        /// Registered in AllIntrinsics as a method group, so GetIntrinsic("ax_cmp_ArrayWithBounds")
        /// and a direct call share one cache entry.
        /// </summary>
        public FunctionPrototype GetOrDeclareCmpArrayWithBounds()
        {
            return GetOrDeclare("ax_cmp_ArrayWithBounds", () =>
            {
                LLVMArrayWithBoundsStat arrayWithBoundsStatType = TypeSystem.ArrayWithBoundsStaticType;
                return Module.AddExternFunctionNonMangling("ax_cmp_ArrayWithBounds",
                    new Parameter(TypeSystem.Bool, "ret", ParameterDirection.Output),
                    new Parameter(arrayWithBoundsStatType, "lhs", ParameterDirection.Input, ParameterPassing.ByReference),
                    new Parameter(arrayWithBoundsStatType, "rhs", ParameterDirection.Input, ParameterPassing.ByReference));
            });
        }
        
        /// <summary>
        /// Runs declare at most once per name. If it throws, nothing is stored, and the next
        /// request tries again.
        /// </summary>
        private FunctionPrototype GetOrDeclare([NotNull] string name, [NotNull] Func<FunctionPrototype> declare)
        {
            if (DeclaredIntrinsics.TryGetValue(name, out var proto))
                return proto;
            
            proto = declare();
            // Stored only after declare returns, so the cache never holds a prototype that failed
            // to declare.
            DeclaredIntrinsics[name] = proto;
            return proto;
        }

        /// <summary>
        /// For example, a 32-bit type gives "llvm.bswap.i32".
        /// </summary>
        [NotNull]
        private static string AssembleSwapName([NotNull] ILLVMType type) 
            => $"llvm.bswap.i{type.Ref.IntWidth}";

        /// <summary>
        /// Composes LLVM pow and powi names from the two types.
        /// </summary>
        [NotNull]
        private static string AssemblePowName([NotNull] ILLVMType returnType,
                                              [NotNull] ILLVMType exponentType)
        {
            // The exponent check calls IsInteger on the ILLVMType itself, while the base check
            // below uses Ref.
            var exponentString = exponentType.IsInteger() ? "powi" : "pow";
            var returnTypeString = returnType.Ref.IsDouble() ? "f64" : "f32";
            // LLVM 14 names powi after its exponent type too, which GetOrDeclarePow makes an INT
            var exponentTypeString = exponentType.IsInteger() ? ".i32" : "";

            // For example, Float with Int32 gives "llvm.powi.f32.i32", and Double with Double
            // gives "llvm.pow.f64".
            return $"llvm.{exponentString}.{returnTypeString}{exponentTypeString}";
        }
        
        /// <summary>
        /// For example, Byte8 with direction "l" gives "llvm.fshl.i8".
        /// </summary>
        [NotNull]
        private static string AssembleRotateName([NotNull] ILLVMType type, [NotNull] string direction)
            => $"llvm.fsh{direction}.i{type.Ref.IntWidth}";

        /// <summary>
        /// A source that is not float is treated as 64-bit. For example, Int16 with Double gives
        /// "ax_sroundtoeven_f64_i16".
        /// </summary>
        [NotNull]
        private static string AssembleRoundToEvenName([NotNull] ILLVMType destType, [NotNull] ILLVMType srcType)
        {
            // Any floating source other than Float maps to "64".
            var srcTypeString = srcType.Ref.IsFloat() ? "32" : "64";
            var sign = destType.IsSigned ? "s" : "u";
            
            return $"ax_{sign}roundtoeven_f{srcTypeString}_i{destType.Ref.IntWidth}";
        }
        
        /// <summary>
        /// For example, Int64 with "s" gives "ax_smod_i64".
        /// </summary>
        [NotNull]
        private static string AssembleModName([NotNull] ILLVMType type, [NotNull] string sign)
            => $"ax_{sign}mod_i{type.Ref.IntWidth}";

        /// <summary>
        /// Uses only the bit width of the type, not its signedness.
        /// </summary>
        [NotNull]
        private static string AssembleSDivName([NotNull] ILLVMType type)
            => $"ax_sdiv_i{type.Ref.IntWidth}";

        /// <summary>
        /// For example, a 32-bit type gives "ax_shl_i32".
        /// </summary>
        [NotNull]
        private static string AssembleShiftLeftName([NotNull] ILLVMType type)
            => $"ax_shl_i{type.Ref.IntWidth}";

        /// <summary>
        /// For example, a 64-bit type gives "ax_shr_i64".
        /// </summary>
        [NotNull]
        private static string AssembleShiftRightName([NotNull] ILLVMType type)
            => $"ax_shr_i{type.Ref.IntWidth}";
        
        /// <summary>
        /// Public names of the IO accessors. They also serve as AllIntrinsics keys, so each must
        /// equal the name GetOrDeclareIoAccessSet or GetOrDeclareIoAccessGet composes for its
        /// width.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public static class IO
        {
            /// <summary>
            /// Matches the 1-bit Bool case of TypeName.
            /// </summary>
            [NotNull]
            public const string setBoolValue = "ax_setBoolValue";
            [NotNull]
            public const string setByteValue = "ax_setByteValue";
            [NotNull]
            public const string setWordValue = "ax_setWordValue";
            [NotNull]
            public const string setDWordValue = "ax_setDWordValue";
            [NotNull]
            public const string setLWordValue = "ax_setLWordValue";

            /// <summary>
            /// Getter names follow the same width-to-word mapping as the setters above.
            /// </summary>
            [NotNull]
            public const string getBoolValue = "ax_getBoolValue";
            [NotNull]
            public const string getByteValue = "ax_getByteValue";
            [NotNull]
            public const string getWordValue = "ax_getWordValue";
            [NotNull]
            public const string getDWordValue = "ax_getDWordValue";
            [NotNull]
            public const string getLWordValue = "ax_getLWordValue";
        }
    }
}
