/*
 * Serialized details of one call: the called routine's id and name, an ordinal, the receiver's
 * class name, optional call properties and virtual routine references.
 */
namespace PeltaRo.Model;

using System.Collections.Generic;
using System.Xml.Serialization;

public class CallOperationData
{
    [XmlAttribute(AttributeName = "called_routine_id")]
    public int CalledRoutineId { get; set; }

    [XmlAttribute(AttributeName = "ordinal")]
    public int Ordinal { get; set; }

    [XmlAttribute(AttributeName = "called_routine_name")]
    public string? CalledRoutineName { get; set; }

    [XmlAttribute(AttributeName = "this_class_name")]
    public string? ThisClassName { get; set; }

    [XmlElement(Type = typeof(CallProperties))]
    public CallProperties? CallProperties { get; set; }

    /// <summary>
    /// This is a public field, not a property. Because XmlElement is on a list, each reference
    /// becomes its own VirtualRoutineReference element with no wrapping list element.
    /// </summary>
    [XmlElement("VirtualRoutineReference")]
    public List<VirtualRoutineReference> VirtualRoutineReferences = new();
}
