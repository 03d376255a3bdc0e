/*
 * Serialized operation at a source position, with its kind, flags, arguments and referenced
 * fields. XmlInclude lets a CallOperation be written where an Operation is declared.
 */
namespace PeltaRo.Model;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

[XmlInclude(typeof(CallOperation))]
public class Operation: AbstractListItem
{
    [XmlAttribute(AttributeName = "file_name")]
    public string FileName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "column_number")]
    public int ColumnNumber { get; set; }

    [XmlAttribute(AttributeName = "line_number")]
    public int LineNumber { get; set; }

    [XmlAttribute(AttributeName = "is_traced")]
    public bool IsTraced { get; set; }

    [XmlAttribute(AttributeName = "operation_kind")]
    public OperationKind OpKind { get; set; }

    [XmlAttribute(AttributeName = "has_special_arg")]
    public bool HasSpecialArg { get; set; }

    [XmlArray(ElementName = "Arguments")]
    public List<Argument>? Arguments { get; set; }

    [XmlArray(ElementName = "Fields")]
    public List<FieldReference>? FieldReferences { get; set; }

    /// <summary>
    /// Numbers arguments from 0 in insertion order and overwrites any index already set.
    /// CallOperation instead starts at 1 and keeps non-negative indexes. NoneArgument is skipped.
    /// </summary>
    public virtual void AddArgument(Argument argument)
    {
        if (argument is NoneArgument)
        {
            return;
        }

        Arguments ??= new List<Argument>();

        argument.Index = Arguments.Count;

        Arguments.Add(argument);
    }

    /// <summary>
    /// The list is created before the checks, so an empty Fields element can be serialized even
    /// when every reference is rejected. Null ids and ids already present are skipped, so adding
    /// "5" twice keeps one entry.
    /// </summary>
    public void AddFieldReference(FieldReference reference)
    {
        FieldReferences ??= new List<FieldReference>();

        if (reference.ReferenceId == null)
        {
            return;
        }
        if (FieldReferences.Any(r => r.ReferenceId == reference.ReferenceId))
        {
            return;
        }

        FieldReferences.Add(reference);
    }
}
