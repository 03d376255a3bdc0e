/*
 * Builds Roslyn metadata references from bundled assemblies for either the Core or the Framework
 * ecosystem. There are two sources. One is the DLLs inside an embedded zip resource, filtered by a
 * Core/ or Framework/ folder prefix. The other is the DLLs on disk in ExternalDependencies/Core or
 * ExternalDependencies/Framework under the application base directory. A missing resource,
 * resource stream or directory yields an empty list rather than an exception.
 */
using Microsoft.CodeAnalysis;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Reflection;

namespace PeltaRo.Loaders.Dependencies;

/// <summary>
/// Discovers and loads external dependencies based on the application ecosystem.
/// </summary>
internal static class ExternalDependencyLoader
{
    private const string DLL_EXTENSION = ".dll";
    private const string RESOURCE = "ExternalDependencies.ExternalDependencies.zip";

    public static string GetApplicationResourcePath(params string[] relativePathParts)
    {
        // Puts the application base directory in front of the given parts; null parts give the
        // base directory itself.
        return Path.Combine(new[] { AppContext.BaseDirectory }.Concat(relativePathParts ?? Array.Empty<string>()).ToArray());
    }

    public static List<MetadataReference> GetZippedExternalReferences(ApplicationTaintDiscovery.ApplicationNature ecosystem)
    {
        var assembly = typeof(ExternalDependencyLoader).Assembly;
        // Matches by suffix, so any prefix on the manifest name is accepted; the first matching
        // name wins.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(RESOURCE, StringComparison.OrdinalIgnoreCase));
        var references = new List<MetadataReference>();

        if (string.IsNullOrWhiteSpace(resourceName))
        {
            return references;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            return references;
        }

        // Any nature other than Core selects Framework. The prefix becomes "Core/" or
        // "Framework/", so "Core/a.dll" and the nested "Core/sub/b.dll" qualify, but
        // "CoreExtra/c.dll" does not.
        string zipPrefix = (ecosystem.Equals(ApplicationTaintDiscovery.ApplicationNature.Core) ? "Core" : "Framework")
            .Replace('\\', '/')
            .TrimEnd('/') + "/";

        using var archive = new ZipArchive(stream);
        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalised so that archive entries written with either separator
            // match the prefix.
            string normalizedEntryName = entry.FullName.Replace('\\', '/');
            if (!normalizedEntryName.StartsWith(zipPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!normalizedEntryName.EndsWith(DLL_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var entryStream = entry.Open();
            using var ms = new MemoryStream();
            // Each entry is copied fully into memory and rewound, so the reference is built from a
            // complete stream positioned at 0.
            entryStream.CopyTo(ms);
            ms.Position = 0;

            var reference = MetadataReference.CreateFromStream(ms);
            references.Add(reference);
        }

        return references;
    }

    public static string GetExternalDependenciesPath(ApplicationTaintDiscovery.ApplicationNature ecosystem)
    {
        string subDirectory = ecosystem.Equals(ApplicationTaintDiscovery.ApplicationNature.Core) ? "Core" : "Framework";
        return GetApplicationResourcePath("ExternalDependencies", subDirectory);
    }

    public static List<MetadataReference> GetExternalReferences(ApplicationTaintDiscovery.ApplicationNature ecosystem)
    {
        return GetExternalReferences(GetExternalDependenciesPath(ecosystem));
    }

    public static List<MetadataReference> GetExternalReferences(string externalDependenciesPath, Action<string, MetadataReference>? referenceCreated = null)
    {
        var references = new List<MetadataReference>();

        if (string.IsNullOrWhiteSpace(externalDependenciesPath) || !Directory.Exists(externalDependenciesPath))
        {
            return references;
        }

        // Takes only top-level DLLs, sorted case-insensitively so the reference order is stable.
        // The optional callback receives each path and its reference right after the reference is
        // added.
        foreach (var dllPath in Directory.EnumerateFiles(externalDependenciesPath, "*.dll", SearchOption.TopDirectoryOnly)
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var reference = MetadataReference.CreateFromFile(dllPath);
            references.Add(reference);
            referenceCreated?.Invoke(dllPath, reference);
        }

        return references;
    }
}
