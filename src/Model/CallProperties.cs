namespace PeltaRo.Model;
using System.Xml.Serialization;

/// <summary>
/// Flags describing the context of one call site, each written as a boolean attribute, plus an enum
/// for taint confidence and one for how the result is used.
/// </summary>
public class CallProperties
{
    [XmlAttribute(AttributeName = "conditional_follows_query")]
    public bool ConditionalFollowsQuery { get; set; }

    [XmlAttribute(AttributeName = "conditional_is_dominated")]
    public bool ConditionalIsDominated { get; set; }

    [XmlAttribute(AttributeName = "conditional_tests_query")]
    public bool ConditionalTestsQuery { get; set; }

    [XmlAttribute(AttributeName = "filename_is_identical")]
    public bool FileNameIsIdentical { get; set; }

    /// <summary>
    /// Written as in_finally_block. It is true when the call sits inside a finally block.
    /// </summary>
    [XmlAttribute(AttributeName = "in_finally_block")]
    public bool IsFinallyBlock { get; set; }

    [XmlAttribute(AttributeName = "is_dominated")]
    public bool IsDominated { get; set; }

    [XmlAttribute(AttributeName = "is_function_address_compare")]
    public bool IsFunctionAddressCompare { get; set; }

    [XmlAttribute(AttributeName = "race_condition")]
    public bool RaceCondition { get; set; }

    /// <summary>
    /// Both enum attributes hold their type's default value until assigned, and that value is
    /// serialized like any other.
    /// </summary>
    [XmlAttribute(AttributeName = "taint_confidence_type")]
    public TaintConfidenceType TaintConfidence { get; set; }

    [XmlAttribute(AttributeName = "used_result_type")]
    public UsedResultType UsedResult { get; set; }

}
