/*
 * Serializable pointer to an argument, written as one reference_id attribute.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class ArgumentReference
{
    [XmlAttribute(AttributeName = "reference_id")]
    public int ReferenceId { get; set; }
}
