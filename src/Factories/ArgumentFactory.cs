/*
 * Converts Roslyn operations into Argument model objects. CreateArgument(IOperation) dispatches on
 * OperationKind to typed overloads, several of which unwrap to a child operation and recurse. Each
 * overload either builds an Argument carrying its own ValueProperties (strings, numbers, types) or
 * a ValueReference to the Id of an existing or newly created Variable, Formal or Field; the
 * argument's Id is usually registered back on that entity through AddArgumentReference. Static
 * state (an optional builder facade, a field facade and a flow-reference solver) is installed by
 * setters and changes how names resolve for every later call. Cases that cannot be resolved become
 * the placeholder argument from CreateErrorArgument.
 */
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Caldetec;
using PeltaRo.Utils;
using PeltaRo.Visitors;
using PeltaRo.Visitors.Inners;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using OperationKind = Microsoft.CodeAnalysis.OperationKind;
using PeltaRo.Factories;
using PeltaRo.Factories.ErrorHelper;

// ReSharper disable all

namespace PeltaRo.Factories;

public static class ArgumentFactory
{
    /// <summary>
    /// Optional lookup source shared by every caller of this static class; while it is null, the
    /// name lookups below go straight to the static CaldetecBuilder instead.
    /// </summary>
    private static CaldeTecVariableExtractorSSAFacade? CaldetecBuilderFacade = null;

    /// <summary>
    /// Prefix for fallback variables made for flow captures the solver cannot resolve; it is joined
    /// with the builder's current variable count, so with 7 variables the name is "Local#7".
    /// </summary>
    public const string LOCAL = "Local#";
    /// <summary>
    /// Description carried by every placeholder argument that CreateErrorArgument returns.
    /// </summary>
    public const string InvalidArgument = "InvalidArgument";

    public static void SetCaldetecBuilderFacade(CaldeTecVariableExtractorSSAFacade facade)
    {
        CaldetecBuilderFacade = facade;
    }

    public static void ResetCaldetecBuilderFacade()
    {
        CaldetecBuilderFacade = null;
    }

    public static bool IsCaldetecBuilderFacadeSet()
    {
        return CaldetecBuilderFacade != null;
    }

    /// <summary>
    /// Consulted only for variable declarators; while it is null, every declarator gets its
    /// variable from VariableFactory.
    /// </summary>
    private static IFieldRetargetedHelperFacade? FieldFacade = null;
    /// <summary>
    /// Must be set before any IFlowCaptureReferenceOperation is converted, otherwise those captures
    /// log a debug message and become placeholder arguments.
    /// </summary>
    private static Ssa.Assignements.IFlowReferenceSolver? solver = null;

    public static void SetFieldFacade(IFieldRetargetedHelperFacade facade)
    {
        FieldFacade = facade;
    }

    public static void ResetFieldFacade()
    {
        FieldFacade = null;
    }

    public static bool IsFieldFacadeSet()
    {
        return FieldFacade != null;
    }

    public static void SetSolver(IFlowReferenceSolver flowReferenceSolver)
    {
        solver = flowReferenceSolver;
    }

    public static void ResetSolver() => solver = null;

    /// <summary>
    /// With formalFirst the formal-first lookup is tried, and the plain variable-or-formal lookup
    /// runs again only when that returned null. Because the formal-first path already falls back to
    /// the variable-or-formal search, the second call mostly repeats the same search.
    /// </summary>
    private static IVariableFormalOrField? GetPotentialSSABasedVariableFormalOrField(
        string name,
        bool formalFirst = false, VariableKind kind = VariableKind.NonTemp)
    {
        if (formalFirst)
        {
            var formalOrVar = GetFormalOrVariable(name, true, kind);
            if (formalOrVar != null)
                return formalOrVar;
        }

        return GetFormalOrVariable(name, false, kind);
    }

    /// <summary>
    /// Without a facade only non-temp variables are searched; with a facade its own GetVariable
    /// decides, and no kind is passed to it.
    /// </summary>
    private static Variable? GetPotentialSSABasedVariable(string name)
    {
        if (IsCaldetecBuilderFacadeSet() == false)
            return CaldetecBuilder.GetVariable(name, VariableKind.NonTemp);
        return CaldetecBuilderFacade?.GetVariable(name);
    }

    private static IVariableFormalOrField? GetPotentialSSABasedVFormal(string name)
    {
        return GetFormalOrVariable(name, true, VariableKind.NonTemp);
    }

    /// <summary>
    /// Resolution order with a facade: facade formal (only when formalFirst), then facade
    /// variable-or-formal, then the builder's variable-or-formal. Without a facade: builder formal
    /// (only when formalFirst), then builder variable-or-formal. Null comes back when no step
    /// matches.
    /// </summary>
    private static IVariableFormalOrField? GetFormalOrVariable(string name, bool formalFirst, VariableKind kind)
    {
        if (IsCaldetecBuilderFacadeSet())
        {
            if (formalFirst)
            {
                var formal = CaldetecBuilderFacade?.GetFormal(name);
                return formal ?? CaldetecBuilderFacade?.GetVariableOrFormal(name, kind) ??
                    CaldetecBuilder.GetVariableOrFormal(name, kind);
            }

            return CaldetecBuilderFacade?.GetVariableOrFormal(name, kind) ?? CaldetecBuilder.GetVariableOrFormal(name, kind);
        }

        if (formalFirst)
        {
            var formal = CaldetecBuilder.GetFormal(name);
            return formal ?? CaldetecBuilder.GetVariableOrFormal(name, kind);
        }

        return CaldetecBuilder.GetVariableOrFormal(name, kind);
    }

    /// <summary>
    /// A null operation gives the placeholder argument. Several kinds are reduced to a child before
    /// recursing: an event reference to its instance, a unary to its operand, an await to its first
    /// child and a conversion to its operand. Kinds not given their own arm log a debug message and
    /// give the placeholder argument.
    /// </summary>
    public static Argument CreateArgument(IOperation? operation, bool isTemp = false)
    {
        if (operation == null)
            return CreateErrorArgument();

        switch (operation.Kind)
        {
            case OperationKind.None:
                // Kind None carries only a type, so the decision is made from that symbol by the
                // error-path symbol overload.
                return CreateErrorArgument(operation.Type, operation, isTemp);
            case OperationKind.Invalid:
                return CreateArgument(operation as IInvalidOperation, isTemp);
            case OperationKind.Invocation:
                return CreateArgument(operation as IInvocationOperation);
            case OperationKind.ArrayElementReference:
                // Only the array reference is converted and the index is dropped, so a[i] and a[j]
                // both map to the argument for a.
                var res =
                    CreateArgument(((IArrayElementReferenceOperation)operation).ArrayReference, isTemp);
                return res;
            case OperationKind.LocalReference:
                return CreateArgument(operation as ILocalReferenceOperation);
            case OperationKind.ParameterReference:
                return CreateArgument(operation as IParameterReferenceOperation, isTemp);
            case OperationKind.FieldReference:
                return CreateArgument(operation as IFieldReferenceOperation, isTemp);
            case OperationKind.PropertyReference:
                return CreateArgument(operation as IPropertyReferenceOperation);
            case OperationKind.EventReference:
                // Passes isTemp as false, so the instance is never treated as a temporary,
                // whatever the caller asked for.
                return CreateArgument(((operation as IEventReferenceOperation)!).Instance, false);
            case OperationKind.Unary:
                return CreateArgument(((operation as IUnaryOperation)!).Operand, false);
            case OperationKind.Binary:
                return CreateArgument(operation as IBinaryOperation);
            case OperationKind.ObjectCreation:
                return CreateArgument(operation as IObjectCreationOperation);
            case OperationKind.InstanceReference:
                return CreateArgument(operation as IInstanceReferenceOperation);
            case OperationKind.Await:
                // The awaited expression is taken as the first child, so "await Load()" becomes
                // the argument for the invocation Load().
                return CreateArgument(operation.ChildOperations.First(), false);
            case OperationKind.InterpolatedString:
                return CreateArgument(operation as IInterpolatedStringOperation);
            case OperationKind.DelegateCreation:
                return CreateArgument(operation as IDelegateCreationOperation);
            case OperationKind.DefaultValue:
                return CreateArgument(operation as IDefaultValueOperation);
            case OperationKind.TypeOf:
                return CreateArgument(operation as ITypeOfOperation);
            case OperationKind.Increment:
            case OperationKind.Decrement:
                return CreateArgument(operation as IIncrementOrDecrementOperation);
            case OperationKind.DeclarationExpression:
                return CreateArgument(operation as IDeclarationExpressionOperation);
            case OperationKind.VariableDeclarator:
                return CreateArgument(operation as IVariableDeclaratorOperation);
            case OperationKind.Argument:
                return CreateArgument(operation as IArgumentOperation);
            case OperationKind.InterpolatedStringText:
                return CreateArgument(operation as IInterpolatedStringTextOperation);
            case OperationKind.Interpolation:
                return CreateArgument(operation as IInterpolationOperation);
            case OperationKind.Discard:
                // A discard is represented by a variable keyed by the operation and its source
                // text, so "_" gets its own generic variable.
                return CreateGenericArgument(operation);
            case OperationKind.FlowCaptureReference:
                return CreateArgument(operation as IFlowCaptureReferenceOperation);
            case OperationKind.Literal:
                return CreateArgument(operation as ILiteralOperation);
            case OperationKind.CaughtException:
                // A caught exception has no literal value, so it gives the placeholder argument.
                return CreateErrorArgument();
            case OperationKind.Conversion:
                // The operand is converted in place of the conversion, so "(long)x" gives the same
                // argument as x.
                if (operation.ChildOperations.Count > 0)
                    return CreateArgument(operation.ChildOperations.First(), false);
                return null;
            // !! COLLECTION EXPRESSION
            case OperationKind.CollectionExpression:
                return CreateGenericArgument(operation);
            case OperationKind.Block:
            case OperationKind.Switch:
            case OperationKind.Loop:
            case OperationKind.Labeled:
            case OperationKind.Branch:
            case OperationKind.Empty:
            case OperationKind.Return:
            case OperationKind.YieldBreak:
            case OperationKind.Lock:
            case OperationKind.Try:
            case OperationKind.Using:
            case OperationKind.YieldReturn:
            case OperationKind.ExpressionStatement:
            case OperationKind.LocalFunction:
            case OperationKind.Stop:
            case OperationKind.End:
            case OperationKind.RaiseEvent:
            case OperationKind.MethodReference:
            case OperationKind.Conditional:
            case OperationKind.AnonymousFunction:
            case OperationKind.TypeParameterObjectCreation:
            case OperationKind.ArrayCreation:
            case OperationKind.IsType:
            case OperationKind.SimpleAssignment:
            case OperationKind.Parenthesized:
            case OperationKind.EventAssignment:
            case OperationKind.ConditionalAccess:
            case OperationKind.ConditionalAccessInstance:
            case OperationKind.AnonymousObjectCreation:
            case OperationKind.MemberInitializer:
            case OperationKind.NameOf:
            case OperationKind.Tuple:
            case OperationKind.DynamicObjectCreation:
            case OperationKind.DynamicMemberReference:
            case OperationKind.DynamicInvocation:
            case OperationKind.DynamicIndexerAccess:
            case OperationKind.TranslatedQuery:
            case OperationKind.SizeOf:
            case OperationKind.IsPattern:
            case OperationKind.Throw:
            case OperationKind.DeconstructionAssignment:
            case OperationKind.OmittedArgument:
            case OperationKind.VariableInitializer:
            case OperationKind.PropertyInitializer:
            case OperationKind.ParameterInitializer:
            case OperationKind.ArrayInitializer:
            case OperationKind.VariableDeclaration:
            case OperationKind.CatchClause:
            case OperationKind.CaseClause:
            case OperationKind.ConstantPattern:
            case OperationKind.TupleBinary:
            case OperationKind.MethodBody:
            case OperationKind.ConstructorBody:
            case OperationKind.FlowCapture:
            case OperationKind.IsNull:
            case OperationKind.StaticLocalInitializationSemaphore:
            case OperationKind.CoalesceAssignment:
            case OperationKind.Range:
            case OperationKind.ReDim:
            case OperationKind.ReDimClause:
            case OperationKind.RecursivePattern:
            case OperationKind.DiscardPattern:
            case OperationKind.SwitchExpression:
            case OperationKind.SwitchExpressionArm:
            case OperationKind.PropertySubpattern:
            case OperationKind.UsingDeclaration:
            case OperationKind.NegatedPattern:
            case OperationKind.BinaryPattern:
            case OperationKind.TypePattern:
            case OperationKind.RelationalPattern:
            case OperationKind.With:
            case OperationKind.InterpolatedStringHandlerCreation:
            case OperationKind.InterpolatedStringAddition:
            case OperationKind.InterpolatedStringAppendLiteral:
            case OperationKind.InterpolatedStringAppendFormatted:
            case OperationKind.InterpolatedStringAppendInvalid:
            case OperationKind.InterpolatedStringHandlerArgumentPlaceholder:
            case OperationKind.FunctionPointerInvocation:
            case OperationKind.ListPattern:
            case OperationKind.SlicePattern:
            case OperationKind.ImplicitIndexerReference:
            case OperationKind.Utf8String:
            case OperationKind.Attribute:
            case OperationKind.InlineArrayAccess:
            case OperationKind.Spread:
            default:
                // Logs the kind name and the source text as message parameters before falling back
                // to the placeholder argument.
                LogManager.Instance.Log(new Message(Severity.Debug, "Failed_to_create_argument_for_operation_of_kind_with_syntax", new []{operation.Kind.ToString(), operation.Syntax.ToString()}));
                return CreateErrorArgument();
        }
    }
    
    /// <summary>
    /// A Variable is referenced under its own display name. A Formal uses the display name
    /// NamingUtil extracts and registers the argument on it only when addArgReference is set. A
    /// Field goes through the variable derived for that field. Any other implementation becomes the
    /// placeholder argument.
    /// </summary>
    public static Argument? CreateArgumentForVariableFormalOrField(IVariableFormalOrField variableFormalOrField,
        bool addArgReference = true)
    {
        var result = variableFormalOrField switch
        {
            Variable variable => CreateArgument(variable, null),
            Formal formal => CreateArgument(formal, NamingUtil.ExtractDisplayNameOrNull(formal), addArgReference),
            Field field => CreateArgumentForPotentialExistingVariableForField(field, null),
            _ => CreateErrorArgument()
        };
        return result;
    }
    
    
    /// <summary>
    /// The variable is created or reused from the operation and its source text, so two operations
    /// with the same text may share one variable. Discards, collection expressions and static
    /// fields take this path.
    /// </summary>
    public static Argument CreateGenericArgument(IOperation operation)
    {
        return CreateArgument(VariableFactory.CreateOrGet(operation, operation.Syntax.ToString()));
    }

    /// <summary>
    /// The argument references the variable's ValueProperties Id and is described by name, or by
    /// the variable's display name when name is null. Registering the argument Id on the variable
    /// lets the variable list every argument that reads it.
    /// </summary>
    public static Argument? CreateArgument(Variable? variable, string? name = null)
    {
        // A missing variable or missing ValueProperties is routed to the placeholder argument
        // here, which is why the null-forgiving access below is reached only with a variable.
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(variable, variable?.ValueProperties))
        {
            return CreateErrorArgument();
        }

        var argument = new Argument { Description = name ?? variable!.DisplayName };
        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = variable?.ValueProperties?.Id.ToString()
        };

        variable?.AddArgumentReference(argument.Id);
        return argument;
    }

    /// <summary>
    /// Same shape as the variable overload, but the reference is the formal's ValueReference Id and
    /// the description defaults to the formal's Name. With addArgReference false the formal does
    /// not record this argument.
    /// </summary>
    public static Argument? CreateArgument(Formal? formal, string? name = null, bool addArgReference = true)
    {
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(formal, formal?.ValueReference))
        {
            return CreateErrorArgument();
        }

        var argument = new Argument { Description = name ?? formal!.Name };
        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = formal!.ValueReference!.Id.ToString()
        };

        if (addArgReference)
            formal.AddArgumentReference(argument.Id);
        return argument;
    }

    /// <summary>
    /// A field is read through a companion variable named by NamingUtil.Fields. The lookup tries
    /// non-temp, then temp, and only then creates one from the field symbol, so repeated reads of
    /// one field share one variable.
    /// </summary>
    public static Argument? CreateArgumentForPotentialExistingVariableForField(Field field, string? name = null)
    {
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(field.ValueProperties))
        {
            return CreateErrorArgument();
        }

        var variableName = NamingUtil.Fields.GetAVarNameForField(field);
        Variable? retVar = CaldetecBuilder.GetVariable(variableName, VariableKind.NonTemp) ??
                           CaldetecBuilder.GetVariable(variableName, VariableKind.Temp) ??
                           VariableFactory.CreateOrGet(field.Symbol, variableName);
        return CreateArgument(retVar, name);
    }

    /// <summary>
    /// Holds its value directly as string ValueProperties instead of referencing a variable; the
    /// description is the value itself.
    /// </summary>
    public static Argument? CreateStringArgument(string value)
    {
        var argument = new Argument { Description = value };
        argument.ValueProperties =
            ValuePropertiesFactory.CreateStringValueProperties(value, argument.Id, ValueEntryKind.Argument);
        return argument;
    }

    /// <summary>
    /// Only the translated delegate type name is kept, not the target method; a missing type passes
    /// an empty string to TranslateType.
    /// </summary>
    public static Argument? CreateArgument(IDelegateCreationOperation? operation)
    {
        var typeName = TypeUtil.TranslateType(operation?.Type?.ToDisplayString() ?? "");
        var argument = new Argument { Description = typeName };
        argument.ValueProperties =
            ValuePropertiesFactory.CreateStringValueProperties(typeName, argument.Id, ValueEntryKind.Argument);
        return argument;
    }

    /// <summary>
    /// The increment or decrement is replaced by its target, so "i++" and "--i" give the argument
    /// for i.
    /// </summary>
    public static Argument? CreateArgument(IIncrementOrDecrementOperation? operation)
    {
        return CreateArgument(operation.Target, false);
    }

    /// <summary>
    /// Builds a string argument "kind:text"; a flow-capture reference whose syntax is "x" gives
    /// "IFlowCaptureReferenceOperation:x". Unlisted operation types log a debug message and use the
    /// prefix "operation". When there is no syntax, the object's hash code is used as the text.
    /// </summary>
    public static Argument CreateMissingOperationArgument(IOperation operation)
    {
        var parameterName = operation switch
        {
            IFlowCaptureReferenceOperation => "IFlowCaptureReferenceOperation",
            IConversionOperation => "IConversionOperation",
            IInterpolationOperation => "IConversionOperation",
            _ => "operation"
        };

        if (parameterName == "operation")
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Not_Expected_Operation_For_Missing_Argument_Operation",
                [operation.GetType().Name, operation.Syntax?.ToString() ?? "null"]));
        }

        var description = operation.Syntax?.ToString() ?? operation.GetHashCode().ToString();
        return CreateDefaultOperationArgumentInternal(parameterName, description);
    }
    
    private static Argument CreateDefaultOperationArgumentInternal(string parameterName, string description)
    {
        return CreateStringArgument(parameterName + ":" + description);
    }

    /// <summary>
    /// Declaration expressions such as "out var x" are replaced by their inner expression.
    /// </summary>
    public static Argument? CreateArgument(IDeclarationExpressionOperation? operation)
    {
        return CreateArgument(operation.Expression, false);
    }

    /// <summary>
    /// The description is the type's simple Name, so typeof(List&lt;int&gt;) is described as
    /// "List". Its ValueProperties come from CreateTypeValueProperties, which receives only the
    /// argument Id.
    /// </summary>
    public static Argument? CreateArgument(ITypeOfOperation? operation)
    {
        var argument = new Argument { Description = operation!.TypeOperand.Name };
        argument.ValueProperties =
            ValuePropertiesFactory.CreateTypeValueProperties(argument.Id);
        return argument;
    }

    /// <summary>
    /// The description is the constant's text, or the operation's ToString when there is no
    /// constant or it is null. ValueProperties are chosen by the type's display string: string and
    /// char become string values, int becomes a numeric value (42 gives 42), bool becomes a boolean
    /// value without the literal itself, and any other type is described from the type symbol.
    /// </summary>
    private static Argument? CreateArgument(ILiteralOperation? operation)
    {
        var argument = new Argument
        {
            Description = operation!.ConstantValue.HasValue && operation.ConstantValue.Value != null
                ? operation.ConstantValue.Value.ToString()
                : operation.ToString()
        };
        argument.ValueProperties = operation.Type?.ToDisplayString() switch
        {
            "string" => ValuePropertiesFactory.CreateStringValueProperties(operation.ConstantValue.Value.ToString()!,
                argument.Id, ValueEntryKind.Argument),
            "char" => ValuePropertiesFactory.CreateStringValueProperties(operation.ConstantValue.Value.ToString()!,
                argument.Id, ValueEntryKind.Argument),
            "int" => ValuePropertiesFactory.CreateNumericValueProperties(argument.Id,
                Convert.ToInt32(operation.ConstantValue.Value), true),
            "bool" => ValuePropertiesFactory.CreateBooleanValueProperties(argument.Id, true),
            _ => ValuePropertiesFactory.CreateValueProperties(operation.Type, argument.Id, true)
        };
        return argument;
    }

    /// <summary>
    /// The solver maps the capture back to the operation or operations it stands for. A one-to-one
    /// result converts that operation. A one-to-many result keeps only significant operations and
    /// converts the last of them. Anything else logs a message and falls back to a fresh local
    /// variable.
    /// </summary>
    private static Argument? CreateArgument(IFlowCaptureReferenceOperation? operation)
    {
        if (solver is null)
        {
            LogManager.Instance.Log(new Message(Severity.Debug,
                "Flow_Reference_Solver_Not_Set_For_Flow_Capture_Reference_Argument_Creation",
                [operation.Syntax.ToString()]));
            return CreateErrorArgument();
        }

        var reference = solver.Resolve(operation);

        if (reference.Status == IReferenceSolver.ReferenceResolutionStatus.OneToOne && reference.Operation is not null)
        {
            return CreateArgument(reference.Operation);
        }

        if (reference.Status == IReferenceSolver.ReferenceResolutionStatus.OneToMany && reference.Operations is not null &&
            reference.Operations.Count > 0)
        {
            var filteredOperations = OperationUtil.FlowReferenceUtil.FilterSignificantOperations(reference.Operations,
                OperationUtil.FlowReferenceUtil.DefaultSignificantOperationPredicate);
            if (filteredOperations.Count > 0)
            {
                // When several significant operations feed the capture, only the last one in the
                // filtered list is represented.
                return CreateArgument(filteredOperations.Last());
            }
        }

        LogManager.Instance.Log(new Message(Severity.Debug, "Argument_Factory_Returns_Default_For",
            [operation?.Syntax.ToString()]));
        // The fallback name uses the variable count at this moment, so with 12 variables the
        // capture is named "Local#12".
        return CreateArgument(VariableFactory.CreateOrGet(operation,
            LOCAL + CaldetecBuilder.GetVariablesCount(), false, false));
    }


    /// <summary>
    /// The whole expression is one variable keyed by its source text, such as "a + b"; the operands
    /// are not converted separately.
    /// </summary>
    private static Argument CreateArgument(IBinaryOperation? operation)
    {
        return CreateArgument(VariableFactory.CreateOrGet(operation!, operation!.Syntax.ToString()));
    }

    /// <summary>
    /// The target method is turned into a routine and added to the builder before anything else.
    /// The invocation is then represented by the temp variable named by the routine's
    /// VdbSignatureText, so calls to one method can share that variable when it already exists.
    /// </summary>
    private static Argument? CreateArgument(IInvocationOperation? operation)
    {
        var routine = RoutineFactory.CreateRoutine(operation.TargetMethod);
        CaldetecBuilder.AddRoutine(routine);
        var retVar =
            CaldetecBuilder.GetVariable(routine.VdbSignatureText, VariableKind.Temp) ??
            VariableFactory.CreateOrGet(operation!, routine.VdbSignatureText);
        return CreateArgument(retVar);
    }

    private static Argument? CreateArgument(ILocalReferenceOperation? operation)
    {
        // The local symbol's name is preferred; the source text is used only when the operation is
        // null-free but has no local name.
        var name = operation is { Local.Name: not null } ? operation.Local.Name : operation?.Syntax.ToString();
        var argument = new Argument { Description = name };
        // Search order: non-temp variable or formal, then temp variable or formal, then a new
        // variable from VariableFactory.
        var existingVariable = GetPotentialSSABasedVariableFormalOrField(name) ??
                               GetPotentialSSABasedVariableFormalOrField(name, kind: VariableKind.Temp);

        var variable = existingVariable ?? VariableFactory.CreateOrGet(operation, name, false, false);

        // Each entity kind keeps its Id in a different place: a formal in ValueReference,
        // variables and fields in ValueProperties.
        string? referenceId = variable switch
        {
            Formal formal => formal.ValueReference?.Id.ToString(),
            Variable var => var.ValueProperties?.Id.ToString(),
            Field field => field.ValueProperties?.Id.ToString(),
            _ => string.Empty
        };

        // An Id rejected by ErrorHandler here gives the placeholder argument before any reference
        // is recorded.
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(referenceId))
        {
            return CreateErrorArgument();
        }

        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = referenceId
        };

        variable.AddArgumentReference(argument.Id);
        return argument;
    }

    /// <summary>
    /// The field facade may hand back a variable or a promoted field for the declarator; otherwise
    /// a variable named after the declared symbol is created or reused.
    /// </summary>
    private static Argument? CreateArgument(IVariableDeclaratorOperation? operation)
    {
        var argument = new Argument { Description = operation.Symbol.Name };

        var retVar = FieldFacade?.GetVariableFormalOrPromotedField(operation) ??
                     VariableFactory.CreateOrGet(operation, operation.Symbol.Name, false, false);

        // Only variables and fields have an arm, so any other result, such as a formal, gets an
        // empty Id and is sent to the placeholder argument by the check below.
        string? referenceId = retVar switch
        {
            Variable var => var.ValueProperties?.Id.ToString(),
            Field field => field.ValueProperties?.Id.ToString(),
            _ => string.Empty
        };

        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(referenceId))
        {
            return CreateErrorArgument();
        }

        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = referenceId
        };

        retVar.AddArgumentReference(argument.Id);
        return argument;
    }

    /// <summary>
    /// Chooses by the symbol. Null and error types with no candidates give the placeholder
    /// argument. An error type with candidates retries with its first candidate, so an unresolved
    /// name with two overload candidates uses the first one. Property symbols go through the
    /// property-getter path and named types go to CreateArgumentFromNamedType.
    /// </summary>
    private static Argument CreateErrorArgument(ISymbol? symbol, IOperation operation, bool isTemp)
    {
        return symbol switch
        {
            null => CreateErrorArgument(),
            IErrorTypeSymbol { CandidateSymbols.Length: 0 } => CreateErrorArgument(),
            IErrorTypeSymbol err => CreateErrorArgument(err.CandidateSymbols.First(), operation, isTemp),
            IPropertySymbol property => CreateArgumentForPropertySymbol(property, operation),
            INamedTypeSymbol type => CreateArgumentFromNamedType(type, operation),
            _ => CreateErrorArgument()
        };
    }


    /// <summary>
    /// Named types take the error-symbol path and a missing type gives the placeholder argument.
    /// Any other type, such as an array or type parameter, is looked up as a field and then by name
    /// as a variable or formal.
    /// </summary>
    private static Argument CreateArgument(IInvalidOperation? operation, bool isTemp = false)
    {
        switch (operation.Type)
        {
            case INamedTypeSymbol type:
                return CreateErrorArgument(type, operation, isTemp);
            case null:
                return CreateErrorArgument();
        }

        var variableOrFormal = GetVariableFormalOrFieldFromSymbol(operation.Type);

        if (variableOrFormal is null)
            return CreateErrorArgument();

        return CreateArgumentForVariableFormalOrField(variableOrFormal);
    }

    private static Argument CreateArgument(IInstanceReferenceOperation? operation)
    {
        // Only the containing-type instance has a formal, which is stored under the builder key
        // "this_formal_id_for_routine". Other instance kinds, or a routine without that formal,
        // give the placeholder argument.
        if (operation!.ReferenceKind == InstanceReferenceKind.ContainingTypeInstance &&
            CaldetecBuilder.GetFormal("this_formal_id_for_routine") is not null)
        {
            return CreateArgument(CaldetecBuilder.GetFormal("this_formal_id_for_routine"), "this");
        }

        return CreateErrorArgument();
    }

    /// <summary>
    /// NamingUtil supplies a unique variable name and the type name used as the description. The
    /// variable is looked up (a non-Variable result is discarded) and then taken as a temp
    /// variable; it is not created here, so the object-creation variable must already exist.
    /// </summary>
    private static Argument? CreateArgument(IObjectCreationOperation operation)
    {
        var (name, typeName) = NamingUtil.ObjectCreation.GetUniqueCreationVariableNameWithDefaultAndGenericBehavior(operation);
        
        var variable = CaldetecBuilder.GetVariableOrFormal(name) as Variable ??
                       CaldetecBuilder.GetTempVariable(name);
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(variable?.ValueProperties))
        {
            return CreateErrorArgument();
        }

        var argument = new Argument { Description = typeName };
        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument,
            ReferenceId = variable?.ValueProperties?.Id.ToString()
        };

        variable?.AddArgumentReference(argument.Id);
        return argument;
    }

    /// <summary>
    /// The parameter must already be a formal in the builder, otherwise the placeholder argument is
    /// returned.
    /// </summary>
    private static Argument? CreateArgument(IParameterReferenceOperation operation, bool isTemp = false)
    {
        var name = operation.Parameter.Name;
        var formal = CaldetecBuilder.GetFormal(name);
        if (formal == null)
            return CreateErrorArgument();

        var argument = new Argument { Description = name };
        if (!isTemp)
        {
            // When not temporary, the lookup searches formals first, so a local that shadows the
            // parameter name is found only when no formal matches.
            IVariableFormalOrField? existingVariable =
                GetPotentialSSABasedVariableFormalOrField(operation.Parameter.Name, true);

            if (ErrorHandler.checkIfOneIsNullOrStringEmpty(existingVariable))
            {
                return CreateErrorArgument();
            }

            // A field result always carries an empty Id, so it ends in the placeholder argument
            // below.
            string? referenceId = existingVariable switch
            {
                Formal formalf => formalf.ValueReference?.Id.ToString(),
                Variable var => var.ValueProperties?.Id.ToString(),
                Field => string.Empty,
                _ => string.Empty
            };

            if (ErrorHandler.checkIfOneIsNullOrStringEmpty(referenceId))
            {
                return CreateErrorArgument();
            }

            argument.ValueReference = new ValueReference
            {
                ValueEntryId = argument.Id,
                EntryKind = ValueEntryKind.Argument,
                ReferenceId = referenceId
            };
            existingVariable!.AddArgumentReference(argument.Id);

            return argument;
        }

        var retArgValRef = new ValueReference
        {
            EntryKind = ValueEntryKind.Argument,
            ValueEntryId = argument.Id,
        };

        // A temporary read refers to a separate variable named "temp-" plus the parameter name,
        // such as "temp-count", created when missing. The argument Id is still registered on the
        // formal and not on that temp variable.
        var tempName = "temp-" + name;
        var retVar = CaldetecBuilder.GetVariable(tempName, VariableKind.Temp) ??
                     VariableFactory.CreateOrGet(operation, tempName);
        retArgValRef.ReferenceId = retVar.ValueProperties?.Id.ToString();
        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(retArgValRef.ReferenceId))
        {
            return CreateErrorArgument();
        }

        argument.ValueReference = retArgValRef;
        formal.AddArgumentReference(argument.Id);
        return argument;
    }

    private static Argument? CreateArgument(IFieldReferenceOperation operation, bool isTemp = false)
    {
        // Static fields have no receiver, so they are keyed by their source text like any generic
        // operation.
        if (operation.Field.IsStatic)
        {
            // static fields are treated as global variables
            return CreateGenericArgument(operation);
        }
        var errored = false;
        Argument? result;
        
        var instance = operation.Instance;
        // The receiver decides the target. An implicit or this receiver gives the this formal
        // described as "this->Name". A local receiver gives the local's variable as "local->Name".
        // A field receiver gives that inner field's variable, and a parameter receiver gives its
        // formal as "p->Name". Unmatched receivers fall back to the this formal and set errored.
        switch (instance)
        {
            case null:
                result = CreateArgument(
                    CaldetecBuilder.GetFormal("this_formal_id_for_routine")!, $"this->{operation.Member.Name}");
                break;
            case IInstanceReferenceOperation { ReferenceKind: InstanceReferenceKind.ContainingTypeInstance }:
                result = CreateArgument(
                    CaldetecBuilder.GetFormal("this_formal_id_for_routine")!, $"this->{operation.Member.Name}");
                break;
            case ILocalReferenceOperation localRef:
                var localName = localRef.Local.Name;
                var localVar = GetPotentialSSABasedVariable(localName);
                // The tuple "(errored = true, value).Item2" sets the flag inside the expression
                // and yields the fallback argument in one step.
                result = localVar != null
                    ? CreateArgument(localVar, $"{localName}->{operation.Member.Name}")
                    : (errored = true, CreateArgument(
                        CaldetecBuilder.GetFormal("this_formal_id_for_routine")!,
                        $"this->{operation.Member.Name}"
                    )).Item2;
                break;
            case IFieldReferenceOperation fieldRef:
                var field = CaldetecBuilder.GetOrCreateField(fieldRef.Field);
                result = field is not null ?
                    CreateArgumentForPotentialExistingVariableForField(field) :
                    (errored = true, CreateArgument(
                        CaldetecBuilder.GetFormal("this_formal_id_for_routine")!,
                        $"this->{operation.Member.Name}"
                    )).Item2;
                break;
            case IInvocationOperation invoc:
                // The invocation receiver is replaced by its first child operation (its instance,
                // or its first argument when there is none); with no children the placeholder
                // argument comes back.
                result = CreateArgumentWithFirstChildOrBreak(invoc);
                break;
            case IParameterReferenceOperation paramRef:
                var paramName = paramRef.Parameter.Name;
                var formal = CaldetecBuilder.GetFormal(paramName);
                result = formal is not null
                    ? CreateArgument(
                        formal,
                        $"{paramName}->{operation.Member.Name}",
                        addArgReference: true
                    )
                    : (errored = true, CreateArgument(
                        CaldetecBuilder.GetFormal("this_formal_id_for_routine")!,
                        $"this->{operation.Member.Name}"
                    )).Item2;
                break;
            default:
                result = (errored = true, CreateArgument(
                    CaldetecBuilder.GetFormal("this_formal_id_for_routine")!,
                    $"this->{operation.Member.Name}"
                )).Item2;
                break;
        }

        // The fallback is kept as the result, and the debug message only records the source text
        // of the unexpected receiver.
        if (errored)
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Unexpected_target_argument_in_FieldReference",
                [operation.Syntax.ToString()]));
        }

        return result;
    }


    private static Argument? CreateArgument(IPropertyReferenceOperation? operation)
    {
        return CreateArgumentForPropertySymbol(operation!.Property, operation);
    }

    /// <summary>
    /// A single part is converted on its own, so $"{name}" resolves through its interpolation to
    /// the argument for name. With more parts the whole string becomes a constant string argument
    /// built by LiteralUtil.
    /// </summary>
    private static Argument? CreateArgument(IInterpolatedStringOperation operation)
    {
        if (operation.Parts.Length == 1)
            // workaround for simple string operations with only one part in an string interpolation.
            return CreateArgument(operation.Parts.First());
        return CreateStringArgument(LiteralUtil.GetConstantValueString(operation));
    }

    private static Argument? CreateArgument(IInterpolatedStringTextOperation? operation)
    {
        return CreateArgumentWithFirstChildOrBreak(operation);
    }

    /// <summary>
    /// Arguments without a constant value resolve to what they refer to; constant arguments become
    /// value-carrying arguments.
    /// </summary>
    private static Argument? CreateArgument(IArgumentOperation? operation)
    {
        if (operation!.Value.ConstantValue.HasValue == false)
            return CreateVariableArgument(operation);

        return CreateConstantArgument(operation);
    }

    private static Argument? CreateArgument(IInterpolationOperation? operation)
    {
        return CreateArgumentWithFirstChildOrBreak(operation);
    }

    private static Argument? CreateArgument(IDefaultValueOperation? operation)
    {
        // Only an existing temp variable, named by VariableFactory for this default value, is
        // used; none is created here, so a missing one gives the placeholder argument.
        var variable =
            CaldetecBuilder.GetVariable(VariableFactory.ExtractVariableNameUsedFor(operation, true), VariableKind.Temp);

        if (variable is null)
            return CreateErrorArgument();
        return CreateArgument(variable);
    }

    /// <summary>
    /// Converts the first child only. No child gives the placeholder argument, and a child that
    /// converts to null makes this method throw.
    /// </summary>
    private static Argument? CreateArgumentWithFirstChildOrBreak(IOperation operation)
    {
        var child = operation.ChildOperations.FirstOrDefault();

        if (child is null)
            return CreateErrorArgument();

        var result = CreateArgument(child);
        if (result is not null)
            return result;
        throw new Exception();
    }

    private static Argument? CreateConstantArgument(IArgumentOperation? operation)
    {
        // Non-string, non-char constants whose text parses as int become numeric values. Everything
        // else, including text like "1.5", becomes a quoted string.
        if (operation!.Value.ConstantValue.Value is string or char ||
            !int.TryParse(LiteralUtil.GetConstantValueString(operation.Value), out _))
        {
            return CreateConstantStringArgument(operation);
        }

        // Reached only when the text parses as int, so the Convert.ToInt32 below stays in range; a
        // long constant 3000000000 fails the parse and takes the string path instead.
        return CreateConstantNumericArgument(operation);
    }

    private static Argument? CreateConstantStringArgument(IArgumentOperation? operation)
    {
        var originalConstantValue = LiteralUtil.GetConstantValueString(operation.Value);
        // The text is wrapped in quotes behind a type prefix, so constant text T becomes
        // (System.String)"T".
        return CreateStringArgument($"(System.String)\"{originalConstantValue}\"");
    }

    private static Argument? CreateConstantNumericArgument(IArgumentOperation? operation)
    {
        var numVal = Convert.ToInt32(operation.Value.ConstantValue.Value);
        // The description puts the declared type before the value, so an int 5 reads "(int)5" and
        // a short 5 reads "(short)5".
        var argument = new Argument
            { Description = $"({operation.Value.Type.ToDisplayString()}){numVal.ToString()}" };
        argument.ValueProperties = ValuePropertiesFactory.CreateNumericValueProperties(argument.Id, numVal, true);
        return argument;
    }

    private static Argument? CreateVariableArgument(IArgumentOperation? operation)
    {
        // The wrapped value is converted first; the name lookup below runs only when there is no
        // child or the child converts to null.
        if (operation!.ChildOperations.Count > 0)
        {
            var child = operation.ChildOperations.First();
            var childArg = CreateArgument(child);
            if (childArg is not null)
                return childArg;
        }

        var name = operation.Syntax.ToString();
        var argument = new Argument { Description = name };
        var argValRef = new ValueReference { ValueEntryId = argument.Id, EntryKind = ValueEntryKind.Argument };
        // The lookup uses the argument's full source text as the name. Formals and variables
        // record the argument Id, a field only lends its Id, and no match leaves the Id null so
        // the placeholder argument comes back.
        var retVar = CaldetecBuilder.GetVariableOrFormal(name);
        string? referenceId = null;
        if (retVar is Formal formal && formal.ValueReference is not null)
        {
            referenceId = formal.ValueReference.Id.ToString();
            retVar?.AddArgumentReference(argument.Id);
        }
        else if (retVar is Field f && f.ValueProperties is not null)
        {
            referenceId = f.ValueProperties.Id.ToString();
        }
        else if (retVar is Variable var && var.ValueProperties is not null)
        {
            referenceId = var.ValueProperties.Id.ToString();
            retVar?.AddArgumentReference(argument.Id);
        }

        if (ErrorHandler.checkIfOneIsNullOrStringEmpty(referenceId))
        {
            return CreateErrorArgument();
        }

        argValRef.ReferenceId = referenceId;
        argument.ValueReference = argValRef;
        return argument;
    }


    public static Argument CreateErrorArgument()
    {
        // Each call asks VariableFactory for a new error variable. When none is available, or it
        // has no ValueProperties, the reference Id is the literal "-1" and nothing records the
        // argument.
        Variable? retVar = VariableFactory.GetNewErrorVariable();
        var argument = new Argument { Description = InvalidArgument };
        argument.ValueReference = new ValueReference
        {
            ValueEntryId = argument.Id,
            EntryKind = ValueEntryKind.Argument
        };
        var referenceId = "-1";
        if (retVar is not null && retVar.ValueProperties is not null)
        {
            referenceId = retVar.ValueProperties.Id.ToString();
            retVar?.AddArgumentReference(argument.Id);
        }

        argument.ValueReference.ReferenceId = referenceId;
        return argument;
    }


    /// <summary>
    /// The field lookup by symbol comes first; only when it finds nothing is the symbol's Name used
    /// to search variables and formals.
    /// </summary>
    private static IVariableFormalOrField? GetVariableFormalOrFieldFromSymbol(ISymbol? symbol)
    {
        IVariableFormalOrField? retSymbol = null;
        retSymbol = CaldetecBuilder.GetField(symbol);
        if (retSymbol is not null)
            return retSymbol;

        retSymbol = CaldetecBuilder.GetVariableOrFormal(symbol.Name);

        return retSymbol;
    }

    
    private static Argument? CreateArgumentForPropertySymbol(IPropertySymbol property, IOperation operation)
    {
        // The getter signature is ContainingType, ".get_", the property name, "()" and ":" plus
        // the translated type, such as "Shop.Cart.get_Total():" followed by TypeUtil's translation
        // of int.
        var nameWithReturnType =
            property.ContainingType + ".get_" + property.Name + "():" +
            TypeUtil.TranslateType(property.Type.ToDisplayString());
        var definedRoutine = CaldetecBuilder.GetDefinedRoutine(nameWithReturnType);
        // When no routine with that signature has been defined yet, a PropertyVisitor is run over
        // the property and the accessing syntax before the reference is built.
        if (definedRoutine is null)
        {
            var visitor = new PropertyVisitor(
                property,
                operation.Syntax);
            visitor.Visit();
        }

        // The read is represented by a temp variable whose name NamingUtil derives from the
        // operation and "temp-" plus the property name; it is reused when it exists and created
        // otherwise.
        var variableName = NamingUtil.CreateTemporaryPropertyReferenceVariableName(operation, "temp-" + property.Name);
        var retVar = CaldetecBuilder.GetVariable(variableName, VariableKind.Temp) ??
                     VariableFactory.CreateOrGet(operation, variableName);
        return CreateArgument(retVar);
    }

    private static Argument CreateArgumentFromNamedType(INamedTypeSymbol symbol, IOperation operation)
    {
        return CreateErrorArgument();
    }
}
