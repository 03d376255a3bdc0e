/*
 * Parses a severity name case-insensitively, returning the given default, Info unless overridden,
 * for blank or unrecognised input.
 */
namespace PeltaRo.Logging;

public static class SeverityHelper
{
    public static Severity FromString(string? value, Severity defaultValue = Severity.Info)
    {
        if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, ignoreCase: true, out Severity severity))
        {
            return severity;
        }

        return defaultValue;
    }
}
