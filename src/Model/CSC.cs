/*
 * Summary record for one analysed source file, written as XML attributes: class, method, line and
 * call-site counts, error status, file and target paths, language and a finished flag.
 */
namespace PeltaRo.Model;

using System.Xml.Serialization;

public class CSC: AbstractItem
{
    [XmlAttribute(AttributeName = "class_count")]
    public int ClassCount { get; set; }

    [XmlAttribute(AttributeName = "err_status")]
    public int ErrorStatus { get; set; }

    [XmlAttribute(AttributeName = "file_name")]
    public string FileName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "line_count")]
    public int LineCount { get; set; }

    [XmlAttribute(AttributeName = "method_count")]
    public int MethodCount { get; set; }

    /// <summary>
    /// Defaults to DotNet, so a new record that is never assigned a language serializes with that
    /// member.
    /// </summary>
    [XmlAttribute(AttributeName = "language_type")]
    public LanguageType LangType { get; set; } = LanguageType.DotNet;

    [XmlAttribute(AttributeName = "target_path")]
    public string TargetPath { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "total_sites_count")]
    public int TotalCallSitesCount { get;set; }

    [XmlAttribute(AttributeName = "finished")]
    public bool IsFinished { get; set; }
}
