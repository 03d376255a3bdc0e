/*
 * Ranks target framework monikers so callers can order project groups, and turns reference lists
 * and compiler option objects into plain string keys. CompareTargetFrameworkBasedOnTFMExpression
 * splits each moniker with ParseTargetFramework and ranks the family with FrameworkFamilyOrder. It
 * falls back to the version only when the families tie. GetReferencesKey and GetOptionsKey are
 * independent of the comparer and build their keys by concatenation, sorting the parts whose order
 * should not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;

namespace PeltaRo.Loaders.Sln
{
    /// <summary>
    /// Shared helpers for ordering target frameworks and for building keys from
    /// metadata references and compilation/parse options.
    /// </summary>
    internal sealed class MSSlnBuilderTool
    {
        public const string UNKNOWN_TARGET_FRAMEWORK = "unknown";

        //Sorting groups by target framework, from newest to oldest, to ensure that more recent target frameworks are processed first       
        public static int CompareTargetFrameworkBasedOnTFMExpression(string a, string b)
        {
            // The comparison runs ascending: the unknown marker sorts below every other moniker
            // and equals only itself, so a descending sort puts it last.
            if (string.Equals(a, UNKNOWN_TARGET_FRAMEWORK, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(b, UNKNOWN_TARGET_FRAMEWORK, StringComparison.OrdinalIgnoreCase) ? 0 : -1;
            }
            if (string.Equals(b, UNKNOWN_TARGET_FRAMEWORK, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            var (familyA, versionA) = ParseTargetFramework(a);
            var (familyB, versionB) = ParseTargetFramework(b);

            // Family rank outweighs version: ".NETStandard,Version=v2.0" (rank 8) sorts above
            // ".NETFramework,Version=v4.8" (rank 7) even though 4.8 is greater than 2.0.
            int familyCompare = FrameworkFamilyOrder(familyA).CompareTo(FrameworkFamilyOrder(familyB));
            if (familyCompare != 0)
            {
                return familyCompare;
            }

            return versionA.CompareTo(versionB);
        }

        private static (string Family, Version Version) ParseTargetFramework(string tfm)
        {
            if (string.IsNullOrEmpty(tfm))
            {
                return (UNKNOWN_TARGET_FRAMEWORK, new Version(0, 0));
            }

            // Only the first two comma-separated parts are read, so ".NETCoreApp,Version=v8.0"
            // gives family ".NETCoreApp" and version 8.0; a profile part or any later part is
            // ignored.
            var parts = tfm.Split(',');
            var family = parts[0].Trim();
            var versionPart = parts.Length > 1 ? parts[1].Trim() : "";

            var version = new Version(0, 0);
            // A missing or differently prefixed second part leaves the version at 0.0.
            // Version.TryParse needs at least major.minor, so "Version=v8" also becomes 0.0.
            if (versionPart.StartsWith("Version=v", StringComparison.OrdinalIgnoreCase))
            {
                // When parsing fails, TryParse sets version to null, so it is reset to 0.0;
                // CompareTo is then never called on a null version.
                if (!Version.TryParse(versionPart.Substring("Version=v".Length), out version))
                {
                    version = new Version(0, 0);
                }
            }

            return (family, version);
        }

        private static int FrameworkFamilyOrder(string family)
        {
            // Matching is exact and case-sensitive; unlisted families rank 0, including the
            // unknown marker produced for an empty moniker.
            return family switch
            {
                ".NETCoreApp" => 10,
                ".NET" => 9,
                ".NETStandard" => 8,
                ".NETFramework" => 7,
                "MonoAndroid" or "Xamarin.iOS" or "Xamarin.Mac" => 6,
                "MonoTouch" or "Mono" => 5,
                "Unity" => 4,
                "Silverlight" => 3,
                "WindowsPhone" or "UAP" => 2,
                "netcore" or "netmicro" or "Avalonia" or "UnoPlatform" or "Blazor" or "Custom" => 1,
                _ => 0,
            };
        }

        public static string GetReferencesKey(IEnumerable<MetadataReference> references)
        {
            const string separator = ";";
            // Only portable executable references contribute, and their paths are sorted so the
            // same set given in any order yields the same key; inputs "b.dll" and "A.dll" give
            // "A.dll;b.dll".
            return string.Join(separator,
                references.OfType<PortableExecutableReference>()
                .Select(r => r.FilePath).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Produces a key from the compilation options and the parse options.
        /// </summary>
        public static string GetOptionsKey(CompilationOptions options, ParseOptions parseOptions)
        {
            StringBuilder sb = new StringBuilder();
            // C# keys start with output kind, platform, optimization, unsafe and nullable
            // settings, giving a key like
            // "DynamicallyLinkedLibrary-AnyCpu-Release-False-Enable-WarningLevel:4-SpecificDiagnosticOptions:".
            if (options is CSharpCompilationOptions cs)
            {
                sb.Append($"{cs.OutputKind}-{cs.Platform}-{cs.OptimizationLevel}-{cs.AllowUnsafe}-{cs.NullableContextOptions}");
                sb.Append($"-WarningLevel:{cs.WarningLevel}");
                sb.Append($"-SpecificDiagnosticOptions:{string.Join(",", cs.SpecificDiagnosticOptions.Select(kv => $"{kv.Key}:{kv.Value}"))}");
            }
            else if (options is VisualBasicCompilationOptions vb)
            {
                sb.Append($"{vb.OutputKind}-{vb.Platform}-{vb.OptimizationLevel}-{string.Join(",", vb.GlobalImports.Select(g => g.Name))}");
                sb.Append($"-OptionStrict:{vb.OptionStrict}");
                sb.Append($"-OptionInfer:{vb.OptionInfer}");
                sb.Append($"-OptionExplicit:{vb.OptionExplicit}");
                sb.Append($"-OptionCompareText:{vb.OptionCompareText}");
                sb.Append($"-RootNamespace:{vb.RootNamespace}");
                sb.Append($"-ParseOptions:{vb.ParseOptions?.ToString()}");
                sb.Append($"-SpecificDiagnosticOptions:{string.Join(",", options.SpecificDiagnosticOptions.Select(kv => $"{kv.Key}:{kv.Value}"))}");
            }
            else
            {
                // Options of any other language contribute only their type name.
                sb.Append(options.GetType().FullName);
            }

            if (parseOptions is CSharpParseOptions csPo)
            {
                sb.Append($"-LangVer:{csPo.LanguageVersion}");
                // Preprocessor symbols and features are sorted so their declaration order does not
                // change the key; parse options of any other type add nothing.
                sb.Append($"-Preproc:{string.Join(",", csPo.PreprocessorSymbolNames.OrderBy(x => x))}");
                sb.Append($"-DocMode:{csPo.DocumentationMode}");
                sb.Append($"-Kind:{csPo.Kind}");
                sb.Append($"-Features:{string.Join(",", csPo.Features.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}:{kv.Value}"))}");
            }
            else if (parseOptions is VisualBasicParseOptions vbPo)
            {
                sb.Append($"-LangVer:{vbPo.LanguageVersion}");
                sb.Append($"-Preproc:{string.Join(",", vbPo.PreprocessorSymbolNames.OrderBy(x => x))}");
                sb.Append($"-DocMode:{vbPo.DocumentationMode}");
                sb.Append($"-Kind:{vbPo.Kind}");                
                sb.Append($"-Features:{string.Join(",", vbPo.Features.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}:{kv.Value}"))}");
            }
            return sb.ToString();
        }
    }
}
