/*
 * Enumerates declaration scopes; each XmlEnum attribute fixes the lowercase name used when the
 * value is XML-serialized.
 */
using System.Xml.Serialization;

namespace PeltaRo.Model;
public enum DeclarationKind
{
    [XmlEnum("undefined")] Undefined,
    [XmlEnum("classmember")]ClassMember,
    [XmlEnum("classstatic")]ClassStatic,
    [XmlEnum("modulescope")]ModuleScope,
    [XmlEnum("globalscope")]GlobalScope
}
