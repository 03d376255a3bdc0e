namespace PeltaRo.Model;

using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Root of the report document; the element name is "CALDETEC".
/// </summary>
[XmlRoot(ElementName = "CALDETEC")]
public class Caldetec
{
    [XmlAttribute(AttributeName = "version")]
    public double Version { get; set; } = 1;

    /// <summary>
    /// Required, so object initializers must supply a representation.
    /// </summary>
    [XmlElement(Type = typeof(Representation))]
    public required Representation Representation { get; set; }

    public List<CSC> CSCs { get; set; } = new();
}
