/*
 * Decides whether a file name marks generated code that should be skipped. ShouldSkipFile defers
 * to IsGenerated, which tries a suffix list and then an exact-name list, both ignoring case.
 */
namespace PeltaRo.Converters.FilesAndCscs;

internal static class SkippedFileFilter
{
    // xxx.Designer.xxx,  .Designer.xxx,  xxx.xx.g.xxx xxx.xx.g.i.xxx in VS the g.i mean auto generated and intermediate output at the same time ,  northwind.cs (intermediate build output) files and xxx.generated.xxx
    public static bool ShouldSkipFile(string name)
    {
        if (IsGenerated(name)) { return true; }
        return false;
    }

    /// <summary>
    /// Each entry is matched against the end of the name, so "Form1.designer.CS" matches
    /// ".Designer.cs".
    /// </summary>
    private static readonly string[] GeneratedSuffixes =
    {
        ".Designer.cs",
        ".Designer.vb",
        ".generated.cs",
        ".generated.vb",
        ".g.cs",
        ".g.vb",
        ".g.cs",
        ".g.vb",
        ".g.i.cs",
        ".g.i.vb",
        ".tt.cs",
        ".tt.vb",
        ".auto.cs",
        ".auto.vb",
        ".autogen.cs",
        ".autogen.vb",
        ".codegen.cs",
        ".codegen.vb",
        ".gen.cs",
        ".gen.vb"
    };

    /// <summary>
    /// These only match when the name passed in is the bare file name. A path such as
    /// "src/northwind.cs" fails Equals, though it would still pass a suffix test.
    /// </summary>
    private static readonly string[] GeneratedExactFileNames =
    {
        "northwind.cs",
        "northwind.vb",
    };

    private static bool IsGenerated(string name)
    {
        // Suffixes are checked first, and the first match returns true; an empty name matches
        // nothing and returns false.
        foreach (string suffix in GeneratedSuffixes)
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (string exactName in GeneratedExactFileNames)
        {
            if (name.Equals(exactName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
