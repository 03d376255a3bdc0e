using PeltaRo.Ssa.Assignements;

namespace PeltaRo.Ssa.Variables;

/// <summary>
/// Utility class for SSA variable naming and version management.
/// </summary>
internal sealed class SSAVariableNamingTool
{
    /// <summary>
    /// VERSION_SEPARATOR
    /// </summary>
    public static readonly string VERSION_SEPARATOR = "_";

    /// <summary>
    /// Extracts the base variable name from an SSA variable name (removes version suffix).
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public static string ExtractBaseName(string ssaName)
    {
        // Find the last occurrence of VERSION_SEPARATOR
        var lastSeparatorIndex = ssaName.LastIndexOf(VERSION_SEPARATOR);
        if ( lastSeparatorIndex == -1 )
        {
            throw new ArgumentException();
        }

        return ssaName.Substring(0, lastSeparatorIndex);
    }
    /// <summary>
    /// A suffix that is not an integer, as in "my_var", makes int.Parse throw FormatException, and
    /// a name without "_" throws ArgumentException.
    /// </summary>
    public static int ExtractVersion(string ssaName)
    {
        // Find the last occurrence of VERSION_SEPARATOR
        var lastSeparatorIndex = ssaName.LastIndexOf(VERSION_SEPARATOR);
        if ( lastSeparatorIndex == -1 )
        {
            throw new ArgumentException();
        }
        // Extract and parse the version number
        var versionStr = ssaName.Substring(lastSeparatorIndex + 1);
        return int.Parse(versionStr);
    }
    /// <summary>
    /// For example ("x", 2) gives "x_2", which ExtractBaseName and ExtractVersion split back into
    /// "x" and 2.
    /// </summary>
    public static string GenerateNewTargetName(string variableName, int counter)
    {
        return $"{variableName}{VERSION_SEPARATOR}{counter}";
    }
    /// <summary>
    /// Only the versioned name is stripped, while the symbol, initial name and reference flag are
    /// carried over.
    /// </summary>
    public static SSATargetInfo ExtractBase(SSATargetInfo def)
    {
        return new SSATargetInfo(
            ExtractBaseName(def.VariableName),
            def.Symbol,
            def.InitialVariableName,
            def.IsAParameterByReference
            );
    }
}
