/*
 * Adds the reference_id XML attribute to the partial VirtualRoutineReference type.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;

public partial class VirtualRoutineReference
{
    [XmlAttribute(AttributeName = "reference_id")]
    public string ReferenceId { get; set; }
}
