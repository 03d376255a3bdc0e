/*
 * A reference carrying a reference_id attribute; Routine matches formals through its inherited Id.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;

public class ValueReference : Reference
{
    [XmlAttribute(AttributeName = "reference_id")]
    public string ReferenceId { get; set; }
}
