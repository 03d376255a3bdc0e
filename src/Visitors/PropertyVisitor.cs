/*
 * Turns a Roslyn property symbol into two Routine records, one for the get accessor and one for
 * the set accessor, each keyed by a signature text that NamingUtil derives from the property.
 * Visit builds the getter first and then the setter. Each step looks up that signature in
 * CaldetecBuilder and only builds, fills with formals and registers a new routine when none exists
 * yet. In both cases the accessor method symbol is then tied to the signature in TieRegistry, and
 * generic containing types get extra routines from GenericsRoutineFactory. Accessor methods on
 * implemented interfaces that match by name and parameter count are also added as routines.
 */
using System;
using System.Linq;
using PeltaRo.Logging;
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors.Registries;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Visitors;

/// <summary>
/// Handles visiting property symbols and generates the getter and setter routines for the property.
/// </summary>
public class PropertyVisitor : AbstractVisitor
{
    /// <summary>
    /// Same reference as Symbol, kept under the concrete name for calls to
    /// NamingUtil.GetPropertyAccessorMetadataName.
    /// </summary>
    private IPropertySymbol _property;

    public PropertyVisitor(IPropertySymbol property, SyntaxNode node)
    {
        _property = property;
        // Symbol is a get-only auto property, so the constructor is the only place it can be
        // assigned.
        Symbol = _property;
        Syntax = node;
    }

    /// <summary>
    /// Name of the receiver formal that CreateThisFormal builds; a lookup by this name would find
    /// the receiver of either accessor.
    /// </summary>
    protected readonly static string ThisFormal = "this_formal_id_for_routine";
    /// <summary>
    /// Name of the getter's result formal, which CreateNamedFormal places at index 0.
    /// </summary>
    protected readonly static string ReturnValueFormal = "Return Value";
    protected readonly static string ValueFormal = "value";
    protected IPropertySymbol Symbol { get; }
    protected SyntaxNode Syntax { get; }
    /// <summary>
    /// Both routines stay null until Visit has run.
    /// </summary>
    public Routine Getter { get; private set; }
    public Routine Setter { get; private set; }

    /// <summary>
    /// The setter routine is built even when the property has no set accessor; in that case its
    /// IsDefined and IsFinalVirtual are false.
    /// </summary>
    public override void Visit()
    {
        CreatePropertyGetter();
        CreatePropertySetter();
    }

    /// <summary>
    /// Creates the getter routine for the property and adds it to the routines list.
    /// If the getter already exists, it retrieves the existing routine.
    /// Also creates the necessary formals for return value, this, and parameters, and registers the method signature.
    /// </summary>
    private void CreatePropertyGetter()
    {
        var className = TypeUtil.TranslateType(Symbol.ContainingType.ToDisplayString());
        // The null check short-circuits, so both flags are false for a property without a get
        // accessor.
        var isFinalVirtual = Symbol.GetMethod != null && TypeUtil.Routine.IsFinalVirtual(Symbol.GetMethod);
        var isDefined = Symbol.GetMethod != null && TypeUtil.Routine.IsSupposedToHaveABody(Symbol.GetMethod);
        var vdbSignature = GetVdbSignature(NamingUtil.PropertyAccessor.Getter);
        // A routine already registered under this signature is reused as is, so its formals are
        // not added a second time.
        var existing = CaldetecBuilder.GetDefinedRoutine(vdbSignature);

        if (existing != null)
        {
            Getter = existing;
        }
        else
        {
            // RoutineName is the translated class name plus "get_" and the accessor metadata name,
            // and Signature is the translated type of the first parameter. For a non-indexer
            // property, FirstOrDefault yields null and Signature becomes the translation of an
            // empty string.
            Getter = new Routine
            {
                HasVarArgs = false,
                IsAddressExposed = false,
                IsCallBack = false,
                IsClassMember = true,
                IsConstructor = false,
                IsAssumedTaintProp = false,
                IsDefined = isDefined,
                IsFinalVirtual = isFinalVirtual,
                IsMain = false,
                IsSuppressedFunc = false,
                IsValidationFunc = false,
                OunceGenerated = false,
                ClassName = className,
                ReturnType = TypeUtil.TranslateType(Symbol.Type.ToDisplayString()),
                RoutineName = $"{className}.get_{NamingUtil.GetPropertyAccessorMetadataName(_property)}",
                Signature = TypeUtil.TranslateType(Symbol.Parameters.FirstOrDefault()?.Type?.ToDisplayString() ?? ""),
                VdbSignatureText = vdbSignature,
                DeclKind = DeclarationKind.ClassMember,
                LangType = LanguageType.DotNet
            };

            // Getter formals are laid out with the result at 0, the receiver at 1 for instance
            // properties, and then the index parameters produced by RoutineFactory.
            var returnValueFormal = CreateNamedFormal(ReturnValueFormal, 0);
            Getter.AddFormal(returnValueFormal);

            if (!Symbol.IsStatic)
            {
                var thisFormal = CreateThisFormal();
                Getter.AddFormal(thisFormal);
            }

            var parameterFormals = RoutineFactory.CreateParameterFormals(Symbol);
            foreach (var formal in parameterFormals)
            {
                Getter.AddFormal(formal);
            }

            // Only newly built routines are registered; a reused one is already known to the
            // builder.
            CaldetecBuilder.AddRoutine(Getter);
        }

        // This runs for both reused and new routines, so the accessor symbol is tied to the
        // signature text on every visit.
        TieRegistry.Instance.AddMethodSignature(Symbol.GetMethod, Getter.VdbSignatureText);

        // The extra routines are only requested when the containing type is generic and a get
        // accessor exists.
        if (Symbol.ContainingType.IsGenericType && Symbol.GetMethod != null)
        {
            GenericsRoutineFactory.CreateReadOnlyRoutines(Symbol.GetMethod);
        }

        // Both accessor names are passed, so interface getters and setters are added from here and
        // again from CreatePropertySetter.
        var accessorMetadataName = NamingUtil.GetPropertyAccessorMetadataName(_property);
        var getterName = $"get_{accessorMetadataName}";
        var setterName = $"set_{accessorMetadataName}";
        AddPropertyInterfaceRoutinesIfNeeded(Symbol, getterName, setterName, Symbol.IsIndexer);
    }

    /// <summary>
    /// Creates the setter routine for the property and adds it to the routines list.
    /// If the setter already exists, it retrieves the existing routine.
    /// Also creates the necessary formals for this, parameters, and value, and registers the method signature.
    /// </summary>
    private void CreatePropertySetter()
    {
        var className = TypeUtil.TranslateType(Symbol.ContainingType.ToDisplayString());
        var isFinalVirtual = Symbol.SetMethod != null && TypeUtil.Routine.IsFinalVirtual(Symbol.SetMethod);
        var isDefined = Symbol.SetMethod != null && TypeUtil.Routine.IsSupposedToHaveABody(Symbol.SetMethod);
        var vdbSignature = GetVdbSignature(NamingUtil.PropertyAccessor.Setter);
        var existing = CaldetecBuilder.GetDefinedRoutine(vdbSignature);

        if (existing != null)
        {
            Setter = existing;
        }
        else
        {
            // ReturnType is fixed to "System.Void", and Signature holds the translated property
            // type, which is the type of the assigned value.
            Setter = new Routine
            {
                HasVarArgs = false,
                IsAddressExposed = false,
                IsCallBack = false,
                IsClassMember = true,
                IsConstructor = false,
                IsAssumedTaintProp = false,
                IsDefined = isDefined,
                IsFinalVirtual = isFinalVirtual,
                IsMain = false,
                IsSuppressedFunc = false,
                IsValidationFunc = false,
                OunceGenerated = false,
                ClassName = className,
                ReturnType = "System.Void",
                RoutineName = $"{className}.set_{NamingUtil.GetPropertyAccessorMetadataName(_property)}",
                Signature = TypeUtil.TranslateType(Symbol.Type.ToDisplayString()),
                VdbSignatureText = GetVdbSignature(NamingUtil.PropertyAccessor.Setter),
                DeclKind = DeclarationKind.ClassMember,
                LangType = LanguageType.DotNet
            };

            // The receiver takes index 1, which is why valueIndex below starts at 2 for instance
            // properties.
            if (!Symbol.IsStatic)
            {
                var thisFormal = CreateThisFormal();
                Setter.AddFormal(thisFormal);
            }

            var parameterFormals = RoutineFactory.CreateParameterFormals(Symbol);
            // Worked example: for an instance property with no index parameters, the loop does not
            // run and "value" gets index 2. If a parameter formal had index 2, valueIndex would
            // rise to 3.
            var valueIndex = Symbol.IsStatic ? 1 : 2;
            foreach (var formal in parameterFormals)
            {
                Setter.AddFormal(formal);
                valueIndex = Math.Max(valueIndex, formal.Index + 1);
            }

            // The value formal's index comes after this (1) when there is one, and after any index
            // parameters added before it via CreateParameterFormals.
            var valueFormal = CreateNamedFormal(ValueFormal, valueIndex);
            // This flag only decides whether the duplicate case below is logged.
            var hasExplicitSetMethod = Symbol.SetMethod != null;

            // The value formal is added only when no formal named "value" exists, for example an
            // index parameter with that name. When there is a clash and a set accessor exists, a
            // debug message with the signature is logged instead.
            if (Setter.GetFormal(valueFormal.Name) == null)
            {
                Setter.AddFormal(valueFormal);
            }
            else if (hasExplicitSetMethod)
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Property_formal_value_exist", new[] { vdbSignature }));
            }

            CaldetecBuilder.AddRoutine(Setter);
        }

        // As with the getter, the set accessor symbol is tied to the signature whether or not the
        // routine was reused.
        TieRegistry.Instance.AddMethodSignature(Symbol.SetMethod, Setter.VdbSignatureText);

        if (Symbol.ContainingType.IsGenericType && Symbol.SetMethod != null)
        {
            GenericsRoutineFactory.CreateReadOnlyRoutines(Symbol.SetMethod);
        }

        var accessorMetadataName = NamingUtil.GetPropertyAccessorMetadataName(_property);
        var getterName = $"get_{accessorMetadataName}";
        var setterName = $"set_{accessorMetadataName}";
        AddPropertyInterfaceRoutinesIfNeeded(Symbol, getterName, setterName, Symbol.IsIndexer);
    }

    /// <summary>
    /// Ensures that interface property accessor implementations are also included.
    /// </summary>
    private void AddPropertyInterfaceRoutinesIfNeeded(
        IPropertySymbol propertySymbol,
        string getterName,
        string setterName,
        bool isIndexer = false)
    {
        // AllInterfaces covers interfaces inherited through base types and other interfaces, not
        // just those declared directly.
        var interfaces = propertySymbol.ContainingType.AllInterfaces;

        foreach (var iface in interfaces)
        {
            // Getters match with zero parameters, or one for indexers, and setters match with one,
            // or two for indexers. Because these counts are fixed, only one-parameter indexers
            // find a match, and only the first match per interface is taken.
            var getterCandidate = iface.GetMembers()
                .OfType<IMethodSymbol>()
                .FirstOrDefault(m =>
                    m.Name == getterName &&
                    m.Parameters.Length == (isIndexer ? 1 : 0));

            if (getterCandidate != null)
            {
                // Interface accessors are built generically by RoutineFactory rather than with the
                // property-specific layout used above.
                CaldetecBuilder.AddRoutine(RoutineFactory.CreateRoutine(getterCandidate));
            }

            var setterCandidate = iface.GetMembers()
                .OfType<IMethodSymbol>()
                .FirstOrDefault(m =>
                    m.Name == setterName &&
                    m.Parameters.Length == (isIndexer ? 2 : 1));

            if (setterCandidate != null)
            {
                CaldetecBuilder.AddRoutine(RoutineFactory.CreateRoutine(setterCandidate));
            }
        }
    }

    private string GetVdbSignature(NamingUtil.PropertyAccessor accessor)
    {
        // The accessor kind selects which of the property's two signature texts is returned.
        return NamingUtil.ExtractAccessorVdbSignatureFrom(Symbol, accessor);
    }

    /// <summary>
    /// Creates a formal parameter with the specified name and index.
    /// </summary>
    private Formal CreateNamedFormal(string name, int index)
    {
        // Named formals are not pointer-like, unlike the receiver formal.
        var formal = new Formal
        {
            Name = name,
            PointerNonConst = false,
            SpecialFormal = false,
            Index = index
        };
        // The reference points back at the formal's own Id, so later analysis can resolve the
        // formal as a variable entry.
        var valueReference = new ValueReference
        {
            ValueEntryId = formal.Id,
            EntryKind = ValueEntryKind.VariableFormalOrField
        };
        // Value properties come from the property symbol, so the getter's result and the setter's
        // "value" both describe the property's type.
        var valueProperties = ValuePropertiesFactory.CreateValueProperties(Symbol, formal.Id);
        formal.InitialValueProperties = valueProperties;
        formal.ValueReference = valueReference;

        return formal;
    }

    /// <summary>
    /// Creates the special 'this' formal parameter with specific properties.
    /// </summary>
    private Formal CreateThisFormal()
    {
        // The receiver always takes index 1 and is marked PointerNonConst. Its value properties
        // below are fixed values that do not depend on the symbol.
        var formal = new Formal
        {
            Name = ThisFormal,
            PointerNonConst = true,
            SpecialFormal = false,
            Index = 1
        };
        var valueProperties = new ValueProperties
        {
            ValueEntryId = formal.Id,
            EntryKind = ValueEntryKind.VariableFormalOrField,
            PropertiesKind = ValuePropertiesKind.Block,
            MemoryKind = ValuePropertiesMemoryKind.High,
            NullTerminatedKind = ValuePropertiesNullTerminatedKind.High,
            OriginKind = ValuePropertiesOriginKind.High,
            StringKind = ValuePropertiesStringKind.High,
            Data = new Data
            {
                MaxValue = 0,
                MinValue = 0,
                PropertiesRangeKind = PropertiesRangeKind.High,
                RangeKind = RangeKind.Unknown
            },
            Length = new Length
            {
                MaxValue = -1,
                MinValue = 21,
                PropertiesRangeKind = PropertiesRangeKind.KnownMinimumFromType,
                RangeKind = RangeKind.KnownMinimumFromType
            }
        };
        // Like named formals, the receiver's reference points at its own Id.
        var valueReference = new ValueReference
        {
            ValueEntryId = formal.Id,
            EntryKind = ValueEntryKind.VariableFormalOrField
        };

        formal.InitialValueProperties = valueProperties;
        formal.ValueReference = valueReference;

        return formal;
    }
}
