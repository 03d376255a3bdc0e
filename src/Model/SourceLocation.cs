/*
 * Mutable record of a source file path and its start and end lines.
 */
namespace PeltaRo.Model;

public class SourceLocation(string sourceFile, int startLine, int endLine)
{
    public string SourceFile { get; set; } = sourceFile;
    public int StartLine { get; set; } = startLine;
    public int EndLine { get; set; } = endLine;
}
