/*
 * Shared XML attributes for variables, formals and fields: address-taken, initialization, static,
 * volatile, sign, variadic, dimension and sizing flags, plus source file, line and size in bits.
 * Subclasses add their own name attribute and override GetName.
 */
namespace PeltaRo.Model;

using System.Collections.Generic;
using System.Xml.Serialization;

public abstract partial class VariableFormalOrField : AbstractListItem
{
    [XmlAttribute(AttributeName = "address_is_taken")]
    public bool AddressIsTaken { get; set; }

    /// <summary>
    /// Nullable, so the attribute is left out while unset. The bool and int attributes below are
    /// always written.
    /// </summary>
    [XmlAttribute(AttributeName = "file_name")]
    public string? FileName { get; set; }

    [XmlAttribute(AttributeName = "is_destructable")]
    public bool IsDestructable { get; set; }

    [XmlAttribute(AttributeName = "is_initialized")]
    public bool IsInitialized { get; set; }

    [XmlAttribute(AttributeName = "is_multi_dimensional")]
    public bool IsMultiDimensional { get; set; }

    [XmlAttribute(AttributeName = "is_negative")]
    public bool IsNegative { get; set; }

    [XmlAttribute(AttributeName = "is_static")]
    public bool IsStatic { get; set; }

    [XmlAttribute(AttributeName = "is_var_arg_list")]
    public bool IsVarArgList { get; set; }

    [XmlAttribute(AttributeName = "is_var_sized")]
    public bool IsVarSized { get; set; }

    [XmlAttribute(AttributeName = "is_volatile")]
    public bool IsVolatile { get; set; }


    [XmlAttribute(AttributeName = "line_number")]
    public int LineNumber { get; set; }

    /// <summary>
    /// 0 while the size is unknown.
    /// </summary>
    [XmlAttribute(AttributeName = "size_in_bits")]
    public int SizeInBits { get; set; }


}
