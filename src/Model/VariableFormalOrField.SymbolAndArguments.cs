/*
 * Shared base for variables, formals and fields. It keeps an optional compiler symbol, derives
 * initial value properties from that symbol, records argument references, and compares instances
 * by name and symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PeltaRo.Factories;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Model;

public abstract partial class VariableFormalOrField : AbstractListItem, IVariableFormalOrField
{
    private readonly ISymbol _symbol;

    public abstract string GetName();

    [XmlElement]
    public ValueProperties InitialValueProperties { get; set; }

    [XmlArray(ElementName = "Arguments")]
    public List<ArgumentReference> Arguments { get; set; }

    [XmlIgnore]
    public ISymbol Symbol
    {
        get => _symbol;
        init
        {
            if (value != null)
            {
                _symbol = value;
                // Reads Id at the moment Symbol is set, so an object initializer must assign Id
                // before Symbol; a null symbol leaves both unset.
                InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(_symbol, GetId(), false);
            }
        }
    }

    public int GetId()
    {
        return Id;
    }

    public void AddArgumentReference(int referenceId)
    {
        // Created on first use; until then Arguments is null.
        Arguments ??= [];
        Arguments.Add(new ArgumentReference
        {
            ReferenceId = referenceId
        });
    }

    public bool HasArgumentReference(int referenceId)
    {
        return Arguments?.Any(arg => arg.ReferenceId == referenceId) ?? false;
    }

    public override bool Equals(object? o)
    {
        return o is VariableFormalOrField other && Equals(other);
    }
        
    public override int GetHashCode()
    {
        return HashCode.Combine(GetName(), _symbol);
    }

    private bool Equals(VariableFormalOrField other)
    {
        // Symbols are compared with SymbolEqualityComparer.Default, so two null symbols count as
        // equal.
        return GetName() == other.GetName() && SymbolEqualityComparer.Default.Equals(_symbol, other.Symbol);
    }
}
