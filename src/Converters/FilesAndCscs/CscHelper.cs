using System.Collections.Concurrent;
using System.Linq;
using PeltaRo.Logging;
using PeltaRo.Model;
using File = PeltaRo.Model.File;

namespace PeltaRo.Converters.FilesAndCscs;

/// <summary>
/// Pairs source files with their compiled units, using a configurable rule for comparing file
/// names.
/// </summary>
internal sealed class CscHelper
{
    private StringComparison _comparison;

    public StringComparison Comparison
    {
        get => _comparison;
        set => _comparison = value;
    }

    public static StringComparison GetDefaultComparisonToUseForFileNames()
    {
        return StringComparison.Ordinal;
    }

    public CscHelper(StringComparison selectedComparison)
    {
        _comparison = selectedComparison;
    }

    public static void Clean()
    {
        _fileExistenceCache.Clear();
    }

    /// <summary>
    /// The cache is static and shared by all instances until Clean is called. A result is cached
    /// the first time and not checked against the disk again.
    /// </summary>
    public static bool FileExistsWithExactCase(string filePath)
    {
        if (_fileExistenceCache.TryGetValue(filePath, out var exists))
            return exists;
        if (!System.IO.File.Exists(filePath))
        {
            _fileExistenceCache[filePath] = false;
            return false;
        }

        string? directory = Path.GetDirectoryName(filePath);
        string fileNameExact = Path.GetFileName(filePath);

        if (directory == null)
        {
            _fileExistenceCache[filePath] = false;
            return false;
        }

        // File.Exists ignores case on some file systems, so the directory listing is compared
        // ordinally to confirm the exact spelling.
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            string actualName = Path.GetFileName(file);
            if (actualName.Equals(fileNameExact, StringComparison.Ordinal))
            {
                _fileExistenceCache[filePath] = true;
                return true;
            }
        }

        _fileExistenceCache[filePath] = false;
        return false;
    }

    internal static bool FileWithName(string fileName)
    {
        return !string.IsNullOrEmpty(fileName);
    }

    internal bool FileAlreadyVisited(Dictionary<string, File> fileMap, string fileName)
    {
        if (!FileWithName(fileName))
            return false;
        return fileMap.ContainsKey(fileName);
    }

    internal void Merge((List<File> Files, List<CSC> CSCs) destination, (IEnumerable<File> Files, IEnumerable<CSC> CSCs) from)
    {
        // The dictionary comparer follows _comparison, but any setting other than
        // OrdinalIgnoreCase falls back to ordinal matching.
        var fileMap = destination.Files.ToDictionary(f => f.FileName, f => f, _comparison == StringComparison.OrdinalIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (File file in from.Files)
        {
            // A file name already present is skipped. This also applies to names repeated within
            // from.Files, because fileMap is not updated inside the loop.
            if (FileAlreadyVisited(fileMap, file.FileName)) // cuz of partial classes
            {
                LogManager.Instance.Log(new Message(Severity.Info, "CSC_Skipped_For_file", new[] { file.FileName }));
                continue;
            }

            // Only the first unit whose name matches is paired. A file with no matching unit is
            // not added to destination.
            CSC? csc = from.CSCs.FirstOrDefault(c => !string.IsNullOrEmpty(c.FileName) && string.Equals(c.FileName, file.FileName, _comparison));
            if (csc != null)
            {
                destination.Files.Add(file);
                destination.CSCs.Add(csc);
            }
            else
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "CSC_NotFound_For_Merge_file", new[] { file.FileName }));
            }
        }
    }

    private static readonly ConcurrentDictionary<string, bool> _fileExistenceCache = new();
}
