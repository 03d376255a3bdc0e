/*
 * Picks the compiler language version and the metadata references used to compile code for a given
 * application nature. getMetaDataRefencesFor passes the built-in reference assembly sets first and
 * the zipped external references second through AddReferenceIfUnique. That method keys each
 * reference by the file name GetReferenceName derives, so an earlier reference wins over a later
 * one with the same name.
 */
using static PeltaRo.Loaders.Dependencies.ApplicationTaintDiscovery;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace PeltaRo.Loaders.Dependencies
{
    internal class ApplicationNatureHelper
    {
        /// <summary>
        /// Framework maps to C# 7.3; Core and every other nature, including values outside the
        /// enum, fall to the preview language version.
        /// </summary>
        public static LanguageVersion getCsLanguageVersionFromApplicationNature(ApplicationNature nature)
        {
            switch (nature)
            {
                case ApplicationNature.Core:
                    return LanguageVersion.Preview;
                case ApplicationNature.Framework:
                    return LanguageVersion.CSharp7_3;
                default:
                    return LanguageVersion.Preview;
            }
        }
        public static List<MetadataReference> getMetaDataRefencesFor(ApplicationNature nature)
        {
            var references = new List<MetadataReference>();
            // Name comparison ignores case, so "System.Runtime.dll" from the built-in set and
            // "system.runtime.dll" from a zipped package both map to one key, and only the
            // built-in one is kept.
            var seenReferenceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var reference in getCoreMetaDataRefencesFor(nature))
            {
                AddReferenceIfUnique(references, seenReferenceNames, reference);
            }

            foreach (var reference in ExternalDependencyLoader.GetZippedExternalReferences(nature))
            {
                AddReferenceIfUnique(references, seenReferenceNames, reference);
            }

            return references;
        }
        public static List<MetadataReference> getCoreMetaDataRefencesFor(ApplicationNature nature)
        {
            var references = new List<MetadataReference>();
            // Natures other than Core and Framework get an empty list.
            if (nature == ApplicationNature.Core)
            {
                references.AddRange(Basic.Reference.Assemblies.Net100.References.All);            
                references.AddRange(Basic.Reference.Assemblies.AspNet100.References.All);
            }
            else if (nature == ApplicationNature.Framework)
            {
                references.AddRange(Basic.Reference.Assemblies.Net472.References.All);
            }

            return references;
        }

        private static void AddReferenceIfUnique(List<MetadataReference> references, HashSet<string> seenReferenceNames, MetadataReference reference)
        {
            var referenceName = GetReferenceName(reference);
            // References with no derivable name are added without being recorded, so they are
            // never deduplicated.
            if (string.IsNullOrWhiteSpace(referenceName) || seenReferenceNames.Add(referenceName))
            {
                references.Add(reference);
            }
        }

        private static string GetReferenceName(MetadataReference reference)
        {
            if (reference is not PortableExecutableReference peReference)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(peReference.FilePath))
            {
                return Path.GetFileNameWithoutExtension(peReference.FilePath);
            }

            // Without a file path, for example for an in-memory image, the name comes from the
            // first module of the metadata; any failure while reading it is swallowed and the
            // display string is used instead.
            try
            {
                var metadata = peReference.GetMetadata();
                if (metadata is AssemblyMetadata assemblyMetadata)
                {
                    var modules = assemblyMetadata.GetModules();
                    if (modules.Length > 0)
                    {
                        return Path.GetFileNameWithoutExtension(modules[0].Name);
                    }
                }
                else if (metadata is ModuleMetadata moduleMetadata)
                {
                    return Path.GetFileNameWithoutExtension(moduleMetadata.Name);
                }
            }
            catch
            {
            }

            return reference.Display != null ? Path.GetFileNameWithoutExtension(reference.Display) : string.Empty;
        }
    }
}
