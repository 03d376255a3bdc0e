/*
 * Serializable call argument that either points at a value through a reference or carries its own
 * value properties.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class Argument: AbstractListItem
{
    [XmlAttribute(AttributeName = "description")]
    public string? Description { get; set; }

    public ValueReference? ValueReference { get; set; }

    public ValueProperties? ValueProperties { get; set; }

    /// <summary>
    /// A reference id that parses as an int wins, so "7" gives 7. Otherwise the result is the
    /// properties' Id, or -1 when neither is present.
    /// </summary>
    public int GetValueId()
    {
        if (ValueReference != null && int.TryParse(ValueReference.ReferenceId, out var id))
        {
            return id;
        }

        return ValueProperties?.Id ?? -1;
    }

    public Argument()
    {
    }
}
