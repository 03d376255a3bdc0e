/*
 * Turns Roslyn symbols and operations into Variable records held by CaldetecBuilder, reusing a
 * record when one with the same name and temp or non-temp kind is already registered. Each creator
 * runs the same sequence: build a name with ExtractVariableNameUsedFor, ask TryGetExistingVariable
 * for a match, and otherwise construct the Variable, give it current and initial value properties
 * from ValuePropertiesFactory, and register it with CaldetecBuilder.AddVariable. The operation
 * entry point dispatches on OperationKind to a per-kind creator. Error variables skip the lookup
 * and take numbered names from a counter shared by all callers. The name, not the symbol, is what
 * identifies a record, so inputs that produce the same name share one Variable unless a fresh temp
 * is requested.
 */
using System;
using PeltaRo.Converters;
using PeltaRo.Logging;
using RM = PeltaRo.Translation.Resource;
using PeltaRo.Model;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using OperationKind = Microsoft.CodeAnalysis.OperationKind;

namespace PeltaRo.Factories;

public static class VariableFactory
{

    /// <summary>
    /// Value for the createNewTemp argument; it only changes the result when isTemp is also true,
    /// because TryGetExistingVariable skips the lookup only in that case.
    /// </summary>
    public const bool CREATE_NEW_TEMP = true;
    /// <summary>
    /// Value for the isTemp argument; the DefaultValue branch of CreateOrGet passes it, so
    /// default-value operations are always looked up and registered as temps.
    /// </summary>
    public const bool TEMP_VARIABLE = true;

    /// <summary>
    /// Prepended to the display name of variables created from field references, so a field count
    /// shows as this-&gt;count; the symbol overload of CreateOrGet does not add it.
    /// </summary>
    public const string DISPLAY_THIS_PREFIX = "this->";
    /// <summary>
    /// Name prefixes: a temp field count is named temp-field-count, a non-temp property Size is
    /// named prop-Size and a temp local i is named temp-i, which keeps fields, properties and temps
    /// with the same source name apart.
    /// </summary>
    public const string TEMP_PREFIX = "temp-";
    public const string FIELD_PREFIX = "field-";
    public const string PROP_PREFIX = "prop-";

    /// <summary>
    /// Base of error-variable names; GetNewErrorVariable appends an underscore and the counter.
    /// </summary>
    private const string ERROR_VARIABLE_NAME = "InvalidVariableForErrorHandling";

    /// <summary>
    /// Counter behind error-variable names; it is pre-incremented, so the first name ends in _1,
    /// and nothing in this class resets it.
    /// </summary>
    private static int _errorVariableCount = 0;


    /// <summary>
    /// Name used as the identity key when a Variable is created from a symbol. Kinds other than
    /// field, property, parameter and local, such as a method, get the bare symbol name, and
    /// isTempVariable has no effect on them.
    /// </summary>
    public static string ExtractVariableNameUsedFor(ISymbol symbol, bool isTempVariable, string? name = null)
    {
        // An explicit name wins outright and is used without any prefix, even when isTempVariable
        // is true.
        if (name != null)
            return name;

        // Each temp branch prepends the temp prefix to the name it would have as a non-temp, so
        // temps for different symbols get different names.
        return symbol.Kind switch
        {
            SymbolKind.Field => (isTempVariable ? TEMP_PREFIX : "") + FIELD_PREFIX + symbol.Name,
            SymbolKind.Property => (isTempVariable ? TEMP_PREFIX : "") + PROP_PREFIX + symbol.Name,
            SymbolKind.Parameter => (isTempVariable ? TEMP_PREFIX : "") + symbol.Name,
            SymbolKind.Local => (isTempVariable ? TEMP_PREFIX : "") + symbol.Name,
            _ => symbol.Name
        };
    }


    /// <summary>
    /// Operation counterpart of the symbol overload; for local, parameter, field and property
    /// references it yields the same name the symbol overload gives the referenced symbol, so both
    /// paths look up the same record.
    /// </summary>
    public static string ExtractVariableNameUsedFor(IOperation operation, bool isTempVariable, string? name = null)
    {
        // An explicit name overrides every branch below, including the temp prefix.
        if (name != null)
            return name;

        switch (operation.Kind)
        {
            case OperationKind.Literal:
                ILiteralOperation objLiteral = (ILiteralOperation)operation;
                // A literal is named by its source text, so "x" never takes the name of a local x
                // and 5, '5' and "5" get different names. A literal whose constant is null (for
                // example the literal null) is named with LiteralUtil.NullStringValue.
                string value = objLiteral.ConstantValue.HasValue && objLiteral.ConstantValue.Value != null ? objLiteral.Syntax.ToString() : LiteralUtil.NullStringValue;
                // A literal without a constant value is named unnamed, so all such literals get
                // the same name; the temp flag never changes a literal's name.
                return objLiteral.ConstantValue.HasValue ? value : "unnamed";
            case OperationKind.LocalReference:
                // As with the symbol overload, a temp reference yields "temp-" followed by the
                // name it would have as a non-temp.
                return (isTempVariable ? TEMP_PREFIX : "") + ((ILocalReferenceOperation)operation).Local.Name;

            case OperationKind.ParameterReference:
                return (isTempVariable ? TEMP_PREFIX : "") + ((IParameterReferenceOperation)operation).Parameter.Name;

            case OperationKind.FieldReference:
                return (isTempVariable ? TEMP_PREFIX : "") + FIELD_PREFIX + ((IFieldReferenceOperation)operation).Field.Name;
            case OperationKind.PropertyReference:
                return (isTempVariable ? TEMP_PREFIX : "") + PROP_PREFIX + ((IPropertyReferenceOperation)operation).Property.Name;
            // A declarator is named by its symbol alone; isTempVariable adds no prefix here.
            case OperationKind.VariableDeclarator:
                return ((IVariableDeclaratorOperation)operation).Symbol.Name;
            // Default values and every other kind are named by their source text followed by the
            // text of operation.GetSpan(); isTempVariable is ignored here.
            case OperationKind.DefaultValue:
            default:
                return operation.Syntax.ToString() + operation.GetSpan().ToString();
        }
    }


    /// <summary>
    /// Finds or creates the Variable for a symbol. The record keeps the symbol and displays its
    /// bare name, so a field created here shows without DISPLAY_THIS_PREFIX, unlike one created
    /// from a field reference.
    /// </summary>
    public static Variable CreateOrGet(ISymbol symbol, string? name = null, bool isTemp = false, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(symbol, isTemp, name);

        // When a record exists it is returned as is, and its value properties are left untouched.
        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = symbol.Name,
            Symbol = symbol,
            IsTemp = isTemp
        }
        ;

        // Current and initial properties come from two separate factory calls, and both are tied
        // to this variable's Id.
        v.ValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, v.Id);

        // Registers the record with CaldetecBuilder, the store that TryGetExistingVariable queries
        // for later requests with this name and kind.
        CaldetecBuilder.AddVariable(v);

        return v;
    }

    /// <summary>
    /// Returns the registered Variable for a name and kind, or null when none exists or a fresh
    /// temp is required. In the fresh-temp case the &amp;&amp; short-circuits, so GetVariable is
    /// never called and no debug message is logged.
    /// </summary>
    private static Variable? TryGetExistingVariable(string variableName, bool isTemp, bool createNewTemp)
    {
        Variable? v;
        // An existing record is reused unless the caller asked for both a temp and a new temp.
        // Lookup uses VariableKind.Temp for temps and VariableKind.NonTemp for everything else,
        // including locals and parameters.
        if (( !isTemp || !createNewTemp) && (v = CaldetecBuilder.GetVariable(variableName, isTemp ? VariableKind.Temp : VariableKind.NonTemp)) != null)
        {
            // if the variable was already created and we don't want to create a new one, we can just return it
            // (else, we even have to create a new one)
            LogManager.Instance.Log(new Message(Severity.Debug, nameof(RM.Variable_Already_Exist), variableName));
            return v;
        }
        return null;
    }

    /// <summary>
    /// Creates a new non-temp Variable for error handling without any lookup, so each call adds a
    /// distinct record: the first is named InvalidVariableForErrorHandling_1 and the next ends in
    /// _2. It sets no symbol or display name, and both its current and initial value are an empty
    /// string.
    /// </summary>
    public static Variable GetNewErrorVariable()
    {
        Variable v = new Variable();
        v.Name = $"{ERROR_VARIABLE_NAME}_{++_errorVariableCount}";
        v.IsTemp = false;

        v.ValueProperties = ValuePropertiesFactory.CreateStringValueProperties("", v.Id, ValueEntryKind.VariableFormalOrField);
        v.InitialValueProperties = ValuePropertiesFactory.CreateStringValueProperties("", v.Id, ValueEntryKind.VariableFormalOrField);

        CaldetecBuilder.AddVariable(v);

        return v;
    }


    /// <summary>
    /// Dispatches on the operation's kind to the matching creator; each as cast matches the kind
    /// just tested. The kinds in the final group go to CreateGenericVariable, and any kind named in
    /// no label reaches default and throws ArgumentOutOfRangeException.
    /// </summary>
    public static Variable CreateOrGet(IOperation operation, string? name = null, bool isTemp = false, bool createNewTemp = false)
    {
        switch (operation.Kind)
        {
            case OperationKind.Literal:
                return CreateLiteralVariable(operation as ILiteralOperation, name, isTemp, createNewTemp);

            case OperationKind.LocalReference:
                return CreateLocalVariable(operation as ILocalReferenceOperation, name, isTemp, createNewTemp);

            case OperationKind.ParameterReference:
                return CreateParameterVariable(operation as IParameterReferenceOperation, name, isTemp, createNewTemp);

            case OperationKind.FieldReference:
                return CreateFieldVariable(operation as IFieldReferenceOperation, name, isTemp, createNewTemp);

            case OperationKind.PropertyReference:
                return CreatePropertyVariable(operation as IPropertyReferenceOperation, name, isTemp, createNewTemp);

            // Default values drop the caller's name and are always treated as temps, so with
            // createNewTemp true each one gets a new record.
            case OperationKind.DefaultValue:
                return CreateGenericVariable(operation, null, TEMP_VARIABLE, createNewTemp);
            case OperationKind.VariableDeclarator:
                return CreateVariableDeclaratorVariable(operation as IVariableDeclaratorOperation, name, isTemp, createNewTemp);
            // Where default sits among the cases does not matter; it only catches kinds absent
            // from every label.
            default:
                throw new ArgumentOutOfRangeException();
            case OperationKind.None:
            case OperationKind.Invalid:
            case OperationKind.Block:
            case OperationKind.VariableDeclarationGroup:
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
            case OperationKind.Conversion:
            case OperationKind.Invocation:
            case OperationKind.ArrayElementReference:
            case OperationKind.MethodReference:
            case OperationKind.EventReference:
            case OperationKind.Unary:
            case OperationKind.Binary:
            case OperationKind.Conditional:
            case OperationKind.Coalesce:
            case OperationKind.AnonymousFunction:
            case OperationKind.ObjectCreation:
            case OperationKind.TypeParameterObjectCreation:
            case OperationKind.ArrayCreation:
            case OperationKind.InstanceReference:
            case OperationKind.IsType:
            case OperationKind.Await:
            case OperationKind.SimpleAssignment:
            case OperationKind.CompoundAssignment:
            case OperationKind.Parenthesized:
            case OperationKind.EventAssignment:
            case OperationKind.ConditionalAccess:
            case OperationKind.ConditionalAccessInstance:
            case OperationKind.InterpolatedString:
            case OperationKind.AnonymousObjectCreation:
            case OperationKind.ObjectOrCollectionInitializer:
            case OperationKind.MemberInitializer:
            case OperationKind.NameOf:
            case OperationKind.Tuple:
            case OperationKind.DynamicObjectCreation:
            case OperationKind.DynamicMemberReference:
            case OperationKind.DynamicInvocation:
            case OperationKind.DynamicIndexerAccess:
            case OperationKind.TranslatedQuery:
            case OperationKind.DelegateCreation:
            case OperationKind.TypeOf:
            case OperationKind.SizeOf:
            case OperationKind.AddressOf:
            case OperationKind.IsPattern:
            case OperationKind.Increment:
            case OperationKind.Throw:
            case OperationKind.Decrement:
            case OperationKind.DeconstructionAssignment:
            case OperationKind.DeclarationExpression:
            case OperationKind.OmittedArgument:
            case OperationKind.FieldInitializer:
            case OperationKind.VariableInitializer:
            case OperationKind.PropertyInitializer:
            case OperationKind.ParameterInitializer:
            case OperationKind.ArrayInitializer:
            case OperationKind.VariableDeclaration:
            case OperationKind.Argument:
            case OperationKind.CatchClause:
            case OperationKind.SwitchCase:
            case OperationKind.CaseClause:
            case OperationKind.InterpolatedStringText:
            case OperationKind.Interpolation:
            case OperationKind.ConstantPattern:
            case OperationKind.DeclarationPattern:
            case OperationKind.TupleBinary:
            case OperationKind.MethodBody:
            case OperationKind.ConstructorBody:
            case OperationKind.Discard:
            case OperationKind.FlowCapture:
            case OperationKind.FlowCaptureReference:
            case OperationKind.IsNull:
            case OperationKind.CaughtException:
            case OperationKind.StaticLocalInitializationSemaphore:
            case OperationKind.FlowAnonymousFunction:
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
            case OperationKind.CollectionExpression:
            case OperationKind.Spread:
                return CreateGenericVariable(operation, name, isTemp, createNewTemp);
        }
        

    }

    /// <summary>
    /// Creates a record for a declared variable, named by the declared symbol with no temp prefix.
    /// Unlike a local reached through a reference, it stores no Symbol, and its value properties
    /// are the complex kind rather than derived from the symbol.
    /// </summary>
    private static Variable CreateVariableDeclaratorVariable(IVariableDeclaratorOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {

        // Since the name has no temp prefix, a temp and a non-temp declarator with the same name
        // differ only in the kind that is searched and registered.
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = operation.Symbol.Name,
            IsTemp = isTemp
        };

        v.ValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);

        CaldetecBuilder.AddVariable(v);

        return v;

    }

    /// <summary>
    /// Creates a record for a parameter reference. It keeps the parameter symbol and derives both
    /// value properties from it, just as CreateOrGet does for a symbol.
    /// </summary>
    private static Variable CreateParameterVariable(IParameterReferenceOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;


        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = operation.Parameter.Name,
            IsTemp = isTemp,
            Symbol = operation.Parameter
        };
        v.ValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Parameter, v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Parameter, v.Id);

        CaldetecBuilder.AddVariable(v);

        return v;
    }


    /// <summary>
    /// Creates a record for a field reference. The name carries the field prefix (temp-field-count
    /// for a temp), while the display name reads this-&gt;count.
    /// </summary>
    private static Variable CreateFieldVariable(IFieldReferenceOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = DISPLAY_THIS_PREFIX + operation.Field.Name,
            IsTemp = isTemp,
            Symbol = operation.Field
        };
        // Value properties derive from the field symbol, as they do for parameters and locals.
        v.ValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Field, v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Field, v.Id);


        CaldetecBuilder.AddVariable(v);

        return v;

    }

    /// <summary>
    /// Creates a record for a property reference, named prop-Name or temp-prop-Name. Its value
    /// properties are the complex kind and are not derived from the property symbol as they are for
    /// fields.
    /// </summary>
    private static Variable CreatePropertyVariable(IPropertyReferenceOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = operation.Property.Name,
            IsTemp = true,
            Symbol = operation.Property
        };
        v.ValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);

        CaldetecBuilder.AddVariable(v);

        return v;

    }

    /// <summary>
    /// Creator for operations that have no dedicated handler: the display name is the operation's
    /// full source text, both value properties are the complex kind, and no symbol is attached.
    /// </summary>
    private static Variable CreateGenericVariable(IOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        // Every kind routed here is named by the default branch of ExtractVariableNameUsedFor,
        // which ignores isTemp, so the flag only decides which kind is searched.
        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = operation.Syntax.ToString(),
            IsTemp = isTemp
        };

        v.ValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateComplexValueProperties(v.Id);

        CaldetecBuilder.AddVariable(v);

        return v;
    }


    /// <summary>
    /// Creates a record for a local reference. It keeps the local symbol and derives value
    /// properties from it; the name is the local's name, with the temp prefix for temps.
    /// </summary>
    private static Variable CreateLocalVariable(ILocalReferenceOperation operation, string? name, bool isTemp, bool createNewTemp = false)
    {
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            DisplayName = operation.Local.Name,
            IsTemp = isTemp,
            Symbol = operation.Local
        };
        v.ValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Local, v.Id);
        v.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(operation.Local, v.Id);
        

        CaldetecBuilder.AddVariable(v);

        return v;

    }
    
    /// <summary>
    /// Creates a record for a literal. It sets no symbol and no display name, and the temp flag
    /// only affects the lookup kind and IsTemp, never the name.
    /// </summary>
    private static Variable CreateLiteralVariable(ILiteralOperation operation, string? name, bool isTemp = false, bool createNewTemp = false)
    {

        // The stored value comes from the constant, while the name comes from the source text. For
        // the literal "abc" the name keeps the quotes and the value is abc; for 5 both are 5. A
        // null constant, or one with no value, stores LiteralUtil.NullStringValue.
        string value = operation.ConstantValue.HasValue && operation.ConstantValue.Value != null ? operation.ConstantValue.Value.ToString() : LiteralUtil.NullStringValue;
        string variableNameToUse = ExtractVariableNameUsedFor(operation, isTemp, name);

        Variable? v = TryGetExistingVariable(variableNameToUse, isTemp, createNewTemp);
        if (v != null)
            return v;

        v = new Variable
        {
            Name = variableNameToUse,
            IsTemp = isTemp
        };
        // String value properties are built even for numeric and bool literals, using the ToString
        // form of the constant, so the literal true is stored as True while its name stays true.
        v.ValueProperties = ValuePropertiesFactory.CreateStringValueProperties(value, v.Id, ValueEntryKind.VariableFormalOrField);
        v.InitialValueProperties = ValuePropertiesFactory.CreateStringValueProperties(value, v.Id, ValueEntryKind.VariableFormalOrField);

        CaldetecBuilder.AddVariable(v);

        return v;
    }

}
