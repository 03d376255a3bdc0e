/*
 * Walks a Caldetec model by reflection to find string properties holding characters that are
 * invalid in XML, and records each one in a SanitizationReport with a sanitized copy and the
 * offending characters; the model itself is never changed. Enumerables are walked element by
 * element and other objects property by property, building paths such as Items[2].Name. The
 * visited set holds only the objects on the current recursion path, which stops cycles but lets an
 * object reached by two paths be checked, and reported, under each path. Validity is decided per
 * UTF-16 code unit by two complementary range tests.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using PeltaRo.Logging;
using PeltaRo.Model;

public class SanitizingXmlSerializer
{
    public static SanitizationReport CheckModelForCorruption<T>(T obj) where T : Caldetec
    {
        return XmlSanitizerExtensions.CheckForCorruption(obj);
    }
}

public sealed class SanitizationReport
{
    public List<CorruptedProperty> CorruptedProperties { get; set; } = new();
    /// <summary>
    /// Counts report entries, one per property, so a string with several bad characters still
    /// counts once.
    /// </summary>
    public int TotalCorruptedStrings => CorruptedProperties.Count;
    public bool HasCorruption => CorruptedProperties.Any();

    public void AddCorruption(string propertyPath, string originalValue,
        string sanitizedValue, char[] invalidChars, PropertyInfo property, object targetObject)
    {
        CorruptedProperties.Add(new CorruptedProperty
        {
            PropertyPath = propertyPath,
            OriginalValue = originalValue,
            SanitizedValue = sanitizedValue,
            InvalidCharacters = invalidChars,
            InvalidCharacterCodes = invalidChars.Select(c => $"0x{(int)c:X2}").ToArray(),
            Property = property,
            TargetObject = targetObject
        });
    }

    public override string ToString()
    {
        if (!HasCorruption)
            return "No corrupted properties found.";

        var sb = new StringBuilder();
        sb.AppendLine($"Found {TotalCorruptedStrings} corrupted string properties:");
        sb.AppendLine();

        foreach (var corrupted in CorruptedProperties)
        {
            sb.AppendLine($"Property: {corrupted.PropertyPath}");
            sb.AppendLine($"  Original: \"{corrupted.OriginalValue}\"");
            sb.AppendLine($"  Sanitized: \"{corrupted.SanitizedValue}\"");
            sb.AppendLine($"  Invalid chars: {string.Join(", ", corrupted.InvalidCharacterCodes)} ({string.Join(", ", corrupted.InvalidCharacters.Select(c => $"'{c}'"))})");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}

public class CorruptedProperty
{
    public string PropertyPath { get; set; }
    public string OriginalValue { get; set; }
    public string SanitizedValue { get; set; }
    public char[] InvalidCharacters { get; set; }
    public string[] InvalidCharacterCodes { get; set; }
    public PropertyInfo Property { get; set; }
    public object TargetObject { get; set; }
}

public static class XmlSanitizerExtensions
{
    /// <summary>
    /// Check the model object for any corrupted string properties without fixing them.
    /// </summary>
    public static SanitizationReport CheckForCorruption<T>(this T obj)
        where T : Caldetec
    {
        var report = new SanitizationReport();

        // A null model yields an empty report whose HasCorruption is false.
        if (obj == null)
            return report;

        // The empty root path makes top-level properties appear as bare names without a leading
        // dot.
        CheckObjectForCorruption(obj, new HashSet<object>(), "", report);
        return report;
    }

    /// <summary>
    /// Check whether a property should be checked
    /// </summary>
    /// <remarks>
    /// Skip roslyn symbols which are blacklisted for Fixing i.e.
    /// nodes that are Microsoft.CodeAnalysis.MethodSymbol and
    /// Microsoft.CodeAnalysis.ParameterSymbol
    /// </remarks>
    private static bool ShouldSkipProperty(PropertyInfo prop)
    {
        // Only the prefix of the full type name is tested, so a property whose type or declaring
        // type is in a Roslyn namespace is skipped, while a generic collection of Roslyn types,
        // whose full name starts with the collection's own namespace, is still walked.
        return prop.PropertyType.FullName?.StartsWith("Microsoft.CodeAnalysis") == true ||
               prop.DeclaringType?.FullName?.StartsWith("Microsoft.CodeAnalysis") == true;
    }

    private static void CheckObjectForCorruption(object obj, HashSet<object> visited, string currentPath, SanitizationReport report)
    {
        if (obj == null || visited.Contains(obj))
            return;

        var type = obj.GetType();

        // Strings reached as collection elements also return here, so only strings read from a
        // string-typed property are inspected.
        if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) ||
            type == typeof(decimal) || type == typeof(Guid) || type.IsEnum)
            return;

        // Added before descending and removed in finally, so the set tracks only the current path
        // even when a getter or enumerator throws.
        visited.Add(obj);
        try
        {
            if (obj is IEnumerable enumerable && !(obj is string))
            {
                var index = 0;
                foreach (var item in enumerable)
                {
                    var itemPath = string.IsNullOrEmpty(currentPath) ? $"[{index}]" : $"{currentPath}[{index}]";
                    CheckObjectForCorruption(item, visited, itemPath, report);
                    index++;
                }
                return;
            }

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                .Where(p => p.CanRead);

            foreach (var prop in properties)
            {
                try
                {
                    if (ShouldSkipProperty(prop))
                    {
                        continue;
                    }

                    // GetValue runs the getter, which may throw; the catch below handles that per
                    // property so the remaining properties are still checked.
                    var propValue = prop.GetValue(obj);
                    var propPath = string.IsNullOrEmpty(currentPath) ? prop.Name : $"{currentPath}.{prop.Name}";

                    if (propValue == null)
                    {
                        continue;
                    }

                    // Chosen by declared type: a string held in an object-typed property goes to
                    // the recursive call and returns at its early exit.
                    if (prop.PropertyType == typeof(string))
                    {
                        var originalValue = (string)propValue;
                        var sanitized = SanitizeString(originalValue, out var invalidChars);

                        if (invalidChars.Length > 0)
                        {
                            report.AddCorruption(propPath, originalValue, sanitized, invalidChars, prop, obj);
                        }
                    }
                    else if (!IsSimpleType(prop.PropertyType))
                    {
                        CheckObjectForCorruption(propValue, visited, propPath, report);
                    }
                }
                catch (Exception ex)
                {
                    // Reflection wraps a getter's exception in TargetInvocationException, so the
                    // inner exception is logged when there is one.
                    var e = ex.InnerException ?? ex;
                    LogManager.Instance.Log(new Message(Severity.Error, "Exception"), e);
                }
            }
        } finally
        {
            visited.Remove(obj);
        }
    }

    private static string SanitizeString(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (IsValidXmlChar(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Replace("\0", "");
    }

    private static bool IsValidXmlChar(char c)
    {
        // Allowed values are tab, line feed, carriage return, 0x20 to 0xD7FF and 0xE000 to 0xFFFD;
        // any other char value is dropped by the caller.
        return c == 0x09 || c == 0x0A || c == 0x0D ||
               (c >= 0x20 && c <= 0xD7FF) ||
               (c >= 0xE000 && c <= 0xFFFD);
    }

    private static string SanitizeString(string input, out char[] invalidChars)
    {
        var invalidCharList = new List<char>();

        if (string.IsNullOrEmpty(input))
        {
            invalidChars = Array.Empty<char>();
            return input;
        }

        var chars = input.ToCharArray();
        foreach (var c in chars)
        {
            if (IsInvalidXmlCharacter(c))
            {
                invalidCharList.Add(c);
            }
        }

        invalidChars = invalidCharList.Distinct().ToArray();

        // With nothing invalid the original string is returned as is and no copy is built.
        if (invalidChars.Length == 0)
        {
            return input;
        }

        var result = SanitizeString(input);

        return result;
    }

    /// <summary>
    /// Checks if a character is invalid in XML (control characters, etc.)
    /// </summary>
    private static bool IsInvalidXmlCharacter(char c)
    {
        // Every surrogate code unit counts, paired or not, so a character outside the Basic
        // Multilingual Plane, stored as a surrogate pair, is reported and removed from the
        // sanitized copy.
        return (c < 0x20 && c != 0x09 && c != 0x0A && c != 0x0D) ||  // Control characters
               (c >= 0xD800 && c <= 0xDFFF) ||                      // Surrogate pairs
               (c >= 0xFFFE && c <= 0xFFFF);                       // Specific noncharacters
    }

    private static bool IsSimpleType(Type type)
    {
        // Nullable<T> counts as simple only when T does, checked recursively; e.g. int? is simple,
        // while a nullable custom struct is walked.
        return type.IsPrimitive ||
               type.IsEnum ||
               type == typeof(string) ||
               type == typeof(decimal) ||
               type == typeof(DateTime) ||
               type == typeof(DateTimeOffset) ||
               type == typeof(TimeSpan) ||
               type == typeof(Guid) ||
               (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && IsSimpleType(type.GetGenericArguments()[0]));
    }
}
