/*
 * Source file entry written with a single file_path attribute.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class File
{
    [XmlAttribute(AttributeName = "file_path")]
    public string FileName { get; set; } = string.Empty;
}
