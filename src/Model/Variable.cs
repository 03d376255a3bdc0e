/*
 * Variable entry whose IsTemp flag decides which of Routine's tables holds it.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;

public class Variable : VariableFormalOrField
{
    [XmlAttribute(AttributeName = "is_temp")]
    public bool IsTemp { get; set; }

    [XmlIgnore]
    private string _displayName;
        
    [XmlAttribute(AttributeName = "variable_name")]
    public string DisplayName
    {
        // Falls back to Name, which is not serialized itself, so variable_name carries Name until
        // a display name is set.
        get => _displayName ?? Name;
        set => _displayName = value;
    }

    [XmlIgnore]
    public string Name { get; set; }

    [XmlElement]
    public ValueProperties ValueProperties { get; set; }

    public override string GetName()
    {
        return Name;
    }
}
