/*
 * Enumerates source languages; XmlEnum gives each one its serialized name, and Description gives a
 * display name to every member except DotNet.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum LanguageType
{
     [XmlEnum("cs")] [Description("C#")] CSharp,
     [XmlEnum("vbnet")] [Description("VB.NET")] VbNet,
     [XmlEnum("dotnet")] DotNet
}
