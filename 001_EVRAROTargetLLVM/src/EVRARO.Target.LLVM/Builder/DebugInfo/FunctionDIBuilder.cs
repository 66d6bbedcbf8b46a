/*
 * Collects debug-info requests for one function and, on Build, emits its LLVM debug metadata
 * through the DIBuilder of the shared DebugContext. The Add methods only validate and queue the
 * parameters, the implicit object parameter and the locals, and nothing reaches LLVM until Build,
 * so all of them must be called first. Build creates the subprogram with its subroutine type and
 * attaches it to the function. It then emits the parameter, local and static-local variables
 * scoped to that subprogram. Each parameter and local gets a declare appended to the entry block,
 * while each static local gets a global variable expression attached to its global.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using Function = EVRARO.Target.LLVM.Builder.Value.Function;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal partial class FunctionDIBuilder : IFunctionDIBuilder
    {
        [NotNull]
        private DebugContext DebugContext { get; }
        [NotNull]
        private Function Function { get; }
        /// <summary>
        /// Scope under which the subprogram is created.
        /// </summary>
        private LLVMMetadataRef ParentScope { get; }
        [NotNull]
        private DebugLocation DebugLocation { get; }
        /// <summary>
        /// Implicit object parameter set by AddThisDI; it stays null when none was registered.
        /// </summary>
        private CallParameter? This { get; set; }
        /// <summary>
        /// Registered parameters, read both by CreateSubroutineType for the signature and by
        /// CreateFunctionParamsDI for the variables.
        /// </summary>
        private IList<(CallParameter CallParameter, DebugLocation Location)> ParameterDIs { get; } =
            new List<(CallParameter, DebugLocation)>();
        private IList<(string Name, IType Type, DebugLocation Location)> LocalDIs { get; } =
            new List<(string, IType, DebugLocation)>();
        /// <summary>
        /// Static and retentive variables, emitted as global variable expressions rather than as
        /// declares.
        /// </summary>
        private IList<(string Name, IType Type, DebugLocation Location)> LocalStaticDIs { get; } =
            new List<(string, IType, DebugLocation)>();

        public FunctionDIBuilder(
            [NotNull] DebugContext debugContext,
            [NotNull] Function function,
            LLVMMetadataRef parentScope,
            [NotNull] DebugLocation debugLocation
        )
        {
            DebugContext = debugContext;
            Function = function;
            ParentScope = parentScope;
            DebugLocation = debugLocation;
        }
        
        /// <summary>
        /// When set before Build, the subprogram is flagged as introducing a virtual function.
        /// </summary>
        public bool IsVirtual { get; set; }

        public void AddThisDI(string name, IType type)
        {
            if(name == null) throw new ArgumentNullException(nameof(name));
            if(type == null) throw new ArgumentNullException(nameof(type));
            // Only the name is used, to look up the parameter; the type is checked for null but
            // not kept.
            This = Function.GetParameter(name);
        }

        public void AddReturnDI(string name ,IType type, DebugLocation location)
        {
            // The return value is described as an ordinary local variable under the given name.
            AddLocalVariableDI(name, type, location);
        }

        public void AddParameterDI(string name, IType type, DebugLocation location)
        {
            if(name == null) throw new ArgumentNullException(nameof(name));
            if(type == null) throw new ArgumentNullException(nameof(type));
            if(location == null) throw new ArgumentNullException(nameof(location));
            // The parameter is resolved when it is registered, and its type and position later
            // come from this CallParameter rather than from the type argument.
            var parameter = Function.GetParameter(name);
            ParameterDIs.Add((parameter, location));
        }

        public void AddLocalVariableDI(string name, IType type, DebugLocation location)
        {
            if(name == null) throw new ArgumentNullException(nameof(name));
            if(type == null) throw new ArgumentNullException(nameof(type));
            if(location == null) throw new ArgumentNullException(nameof(location));
             LocalDIs.Add((name, type, location));
        }

        public void AddStaticVariableDI(string name, IType type, DebugLocation location)
        {
            if(name == null) throw new ArgumentNullException(nameof(name));
            if(type == null) throw new ArgumentNullException(nameof(type));
            if(location == null) throw new ArgumentNullException(nameof(location));
            LocalStaticDIs.Add((name, type, location));
        }

        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location)
        {
            // Retentive variables are emitted exactly like static locals.
            AddStaticVariableDI(name, type, location);
        }

        public void Build()
        {
            BuildFunctionDI();
        }

        private void BuildFunctionDI()
        {
            // The subprogram's file comes from the function's own location, while locals and
            // statics take their files from their own locations.
            LLVMMetadataRef file = DebugLocation.GetFile(DebugContext.DIBuilder);
            // Order matters: CreateFunctionDI sets Function.DebugInfo, which every later step uses
            // as the scope of its variables.
            CreateFunctionDI(file);
            CreateFunctionParamsDI(file);
            CreateLocalVarsDI();
            CreateLocalStaticVarsDI();
        }

        private unsafe void CreateFunctionDI(LLVMMetadataRef file)
        {
            using MarshaledString functionName = new MarshaledString(Function.Name.LocalName);
            // Every parameter of the function, not only the registered ones, goes to the mangler
            // to form the linkage name.
            var parameters = Function.Parameters.Values
                .Select(cp => new Parameter(cp.Type, cp.Name, cp.Direction, cp.Passing, false, null))
                .ToArray();
            FullyQualifiedName qualifiedName = Function.Name;
            using MarshaledString mangledName =
                new MarshaledString(Mangling.MangleFunction(ref qualifiedName, parameters));
            uint line = (uint) DebugLocation.StartLine;
            LLVMMetadataRef subroutineDi = CreateSubroutineType(file);
            LLVMDIFlags flags = LLVMDIFlags.LLVMDIFlagPrototyped;
            if (IsVirtual)
            {
                flags |= LLVMDIFlags.LLVMDIFlagIntroducedVirtual;
            }

            // A name starting with $ replaces the flags outright, so such a function is only
            // artificial and loses the prototyped and virtual flags.
            if (Function.Name.LocalName.StartsWith("$"))
            {
                flags = LLVMDIFlags.LLVMDIFlagArtificial;
            }

            // The trailing arguments mark the function as local to its unit and as a definition,
            // start its scope at the declaration line, and mark it as not optimized.
            Function.DebugInfo = LLVM.DIBuilderCreateFunction(DebugContext.DIBuilder, ParentScope, functionName.Value, functionName.Length,
                mangledName.Value, mangledName.Length, file, line,
                subroutineDi, 1, 1, line, flags, 0);
            Function.DebugLocation = DebugLocation;
            // Attaching the subprogram to the LLVM function ties the function's instructions to
            // this scope.
            LLVM.SetSubprogram(Function.Ref, Function.DebugInfo);
        }

        public unsafe LLVMMetadataRef CreateSubroutineType(LLVMMetadataRef file)
        {
            int typeCount = Function.Parameters.Count + 1; // the return type, then the parameters
            // Slots are indexed by position plus one: with two parameters the array has 3 entries,
            // the return type in slot 0 and the parameter at position 1 in slot 2. Slots that are
            // not filled, such as one for an absent return or an unregistered parameter, stay
            // null.
            var dis = new LLVMOpaqueMetadata*[typeCount];
            if (Function.ReturnParameter.HasValue)
            {
                CallParameter cp = Function.ReturnParameter.Value;
                // Both the declared type and the passing type get debug info, but only the passing
                // type's metadata goes into the signature.
                SetTypeDebugInfo(cp.Type);
                SetTypeDebugInfo(cp.PassingType);
                LLVMMetadataRef di = cp.PassingType.TypeDebugInfo;
                dis[0] = di;
            }

            if (This.HasValue)
            {
                CallParameter cp = This.Value;
                SetTypeDebugInfo(cp.Type);
                SetTypeDebugInfo(cp.PassingType);
                LLVMMetadataRef di = cp.PassingType.TypeDebugInfo;
                // The object parameter is placed by its own position, in the same way as ordinary
                // parameters.
                dis[cp.Position0Based + 1] = di;
            }
            
            foreach ((CallParameter cp, DebugLocation _) in ParameterDIs)
            {
                SetTypeDebugInfo(cp.Type);
                SetTypeDebugInfo(cp.PassingType);
                LLVMMetadataRef di = cp.PassingType.TypeDebugInfo;
                dis[cp.Position0Based + 1] = di;
            }

            // The array is pinned so that LLVM can read the metadata pointers during the call.
            fixed (LLVMOpaqueMetadata** dis_ = dis)
            {
                return LLVM.DIBuilderCreateSubroutineType(DebugContext.DIBuilder, file, dis_, (uint) dis.Length, LLVMDIFlags.LLVMDIFlagZero);
            }
        }

        private void CreateFunctionParamsDI(LLVMMetadataRef file)
        {
            foreach ((CallParameter cp, DebugLocation location) in ParameterDIs)
            {
                CreateParamDI(file, cp, location);
            }

            // The object parameter is emitted after all the registered ones.
            if (This.HasValue)
            {
                CreateThisDI();
            }
        }

        private unsafe void CreateParamDI(LLVMMetadataRef file, CallParameter parameter, [NotNull] DebugLocation debugLocation)
        {
            using MarshaledString name = new MarshaledString(parameter.Name);
            // By-value passing sets the pass-by-value flag, and every other passing mode is marked
            // pass-by-reference.
            LLVMDIFlags flags =
                (parameter.Passing == ParameterPassing.ByValue)
                    ? LLVMDIFlags.LLVMDIFlagTypePassByValue
                    : LLVMDIFlags.LLVMDIFlagTypePassByReference;

            var parameterType = parameter.PassingType.TypeDebugInfo;

            // String parameters override the passing type: an implicitly dereferenced stack value
            // is described as a pointer to the string, otherwise the string type itself is used.
            if (parameter.Type is LLVMString t)
            {
                if (((LLVMValue) parameter.StackValue).DoImplicitDeref)
                {
                    var ptype = DebugContext.TypeSystem.CreatePointerType(t);
                    parameterType = ScalarDIBuilder.CreatePointerTypeDI(DebugContext, (LLVMPointer) ptype);
                }
                else
                {
                    parameterType = parameter.Type.TypeDebugInfo;
                }
            }
            
            // LLVM numbers arguments from 1, hence position plus one.
            LLVMMetadataRef diVar = LLVM.DIBuilderCreateParameterVariable(DebugContext.DIBuilder, Function.DebugInfo,
                name.Value, name.Length, parameter.Position0Based + 1, file, (uint) debugLocation.StartLine,
                parameterType, 0, flags);

            // The declare is attached to the parameter's stack value, not to the incoming
            // argument.
            var sv = parameter.StackValue.Ref();
            InsertDeclare(sv, diVar, debugLocation);
        }

        private unsafe void CreateThisDI()
        {
            CallParameter parameter = This.Value;
            using MarshaledString name = new MarshaledString(parameter.Name);
            // The object parameter has no file or line and is flagged as artificial and as the
            // object pointer.
            LLVMMetadataRef diVar = LLVM.DIBuilderCreateParameterVariable(DebugContext.DIBuilder, Function.DebugInfo,
                name.Value, name.Length, parameter.Position0Based + 1, null, 0,
                parameter.PassingType.TypeDebugInfo, 0, LLVMDIFlags.LLVMDIFlagArtificial | LLVMDIFlags.LLVMDIFlagObjectPointer);

            var sv = parameter.StackValue.Ref();
            // It uses the function's location because it has none of its own.
            InsertDeclare(sv, diVar, DebugLocation);
        }

        private void CreateLocalVarsDI()
        {
            foreach ((string name, IType type, DebugLocation location) in LocalDIs)
            {
                DeclareLocalVar(name, type, location);
            }
        }

        private void CreateLocalStaticVarsDI()
        {
            foreach ((string name, IType type, DebugLocation location) in LocalStaticDIs)
            {
                DeclareLocalStaticVar(name, type, location);
            }
        }
        
        private unsafe void DeclareLocalStaticVar(
            [NotNull] string name,
            [NotNull] IType type,
            [NotNull] DebugLocation location
        )
        {
            LLVMMetadataRef file = location.GetFile(DebugContext.DIBuilder);
            using MarshaledString marshaledName = new MarshaledString(name);
            // SetTypeDebugInfo fills in only pointer types, so any other type must already carry
            // its metadata.
            SetTypeDebugInfo(type.AsLLVMType());
            // The variable is local to the unit and scoped to the function, with no linkage name,
            // expression or declaration.
            LLVMMetadataRef diVar  = LLVM.DIBuilderCreateGlobalVariableExpression(DebugContext.DIBuilder,
                Function.DebugInfo, marshaledName.Value, marshaledName.Length, null, UIntPtr.Zero, file,
                (uint) location.StartLine, type.AsLLVMType().TypeDebugInfo, 1, null, null, 0);
            // The expression is attached as dbg metadata to the global found under the variable's
            // name; 3 is the length of "dbg".
            LLVM.GlobalSetMetadata(Function.GetValue(name).Ref(), DebugContext.Module.Context.GetMDKindID("dbg", 3), diVar);
        }

        private unsafe void DeclareLocalVar(
            [NotNull] string name,
            [NotNull] IType type,
            [NotNull] DebugLocation location
        )
        {
            using MarshaledString marshaledName = new MarshaledString(name);
            LLVMMetadataRef file = location.GetFile(DebugContext.DIBuilder);
            ILLVMType llvmType = type.AsLLVMType();
            SetTypeDebugInfo(llvmType);
            // The auto variable has no flags and no alignment, and is typed by the LLVM type's
            // metadata.
            LLVMMetadataRef diVar = LLVM.DIBuilderCreateAutoVariable(DebugContext.DIBuilder,
                Function.DebugInfo, marshaledName.Value, marshaledName.Length, file, (uint) location.StartLine, llvmType.TypeDebugInfo,
                0, LLVMDIFlags.LLVMDIFlagZero, 0);

            // The declare points at the storage that Function.GetValue returns for this name.
            IValue rval = Function.GetValue(name);

            InsertDeclare(rval.Ref(), diVar, location);
        }

        private void SetTypeDebugInfo([NotNull] ILLVMType type)
        {
            // Existing metadata is kept, so each type is built once however often it is asked for.
            if (type.TypeDebugInfo.Handle != IntPtr.Zero)
            {
                return;
            }

            // Only pointers are built here, and any other type without metadata is left unset.
            if (type is LLVMPointer pointer)
            {
                type.TypeDebugInfo = ScalarDIBuilder.CreatePointerTypeDI(DebugContext, pointer);
            }
        }

        /// <summary>
        /// Each declare is appended to the end of the entry block, with an empty expression and a
        /// location at the start line and column of the given location.
        /// </summary>
        private unsafe void InsertDeclare(LLVMValueRef value, LLVMMetadataRef diVar, [NotNull] DebugLocation location)
        {
            LLVMMetadataRef debugLocation = CreateLLVMStartDebugLocation(location, Function.DebugInfo);
            LLVMMetadataRef expr = LLVM.DIBuilderCreateExpression(DebugContext.DIBuilder, null, UIntPtr.Zero);
            LLVM.DIBuilderInsertDeclareAtEnd(DebugContext.DIBuilder, value, diVar, expr, debugLocation, Function.Ref.EntryBasicBlock);
        }

        private unsafe LLVMMetadataRef CreateLLVMStartDebugLocation([NotNull] DebugLocation debugLocation, LLVMMetadataRef functionDI)
        {
            // The line and column are cast to unsigned, and no inlined-at location is given.
            return LLVM.DIBuilderCreateDebugLocation(DebugContext.Module.Context, (uint) debugLocation.StartLine, (uint) debugLocation.StartColumn, functionDI, null);
        }
    }
}
