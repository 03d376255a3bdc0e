/*
 * Turns a directory into builders, one per Roslyn compilation whose language is C# or Visual
 * Basic. CreateBuilders checks the directory and then reads the "analysisLevel" setting. Only the
 * value "Thorough" loads compilations from the .sln files FileUtil finds, and it falls back to raw
 * source loading when there are none. Every path ends in CreateBuildersFromCompilations, which
 * picks the builder class by language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using PeltaRo.Converters;
using PeltaRo.Loaders;
using PeltaRo.Logging;
using PeltaRo.Settings;
using PeltaRo.Utils;

namespace PeltaRo.Factories
{ 
    public static class CaldetecBuilderFactory
    {
        public static List<ICaldetecBuilder> CreateBuilders(string directory)
        {
            // A null, empty or nonexistent path throws ArgumentException with a message looked up
            // by id, before any setting is read.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                throw new ArgumentException(MessageProvider.GetInstance().getFromId("Invalid_directory_path"), nameof(directory));
            }
            
            if (SettingsGetter.GetSetting("analysisLevel").Equals("Thorough"))
            {
                List<string> slnFiles = FileUtil.GetFilesByExtension(directory, ".sln");
                // With zero solution files the source-code loader is used instead, so Thorough
                // never returns fewer inputs than the default level.
                return slnFiles.Count == 0 ? CreateBuildersFromSourceCode(directory) : CreateBuildersFromSolutionFiles(slnFiles);
            }

            return CreateBuildersFromSourceCode(directory);
        }

        private static List<ICaldetecBuilder> CreateBuildersFromSolutionFiles(List<string> slnFiles)
        {
            List<Compilation> compilations = new();

            // Each solution gets its own loader, and all their compilations go into one list, so
            // the builders from several solutions come back together.
            foreach (SolutionLoader slnLoader in slnFiles.Select(slnFile => new SolutionLoader(slnFile)))
            {
                compilations.AddRange(slnLoader.CreateCompilations());
            }

            return CreateBuildersFromCompilations(compilations);
        }
        
        private static List<ICaldetecBuilder> CreateBuildersFromSourceCode(string directory)
        {
            var compilations = new SourceCodeLoader(directory).CreateCompilations();

            return CreateBuildersFromCompilations(compilations);
        }

        private static List<ICaldetecBuilder> CreateBuildersFromCompilations(List<Compilation> compilations)
        {
            List<ICaldetecBuilder> builders = new();
            
            foreach (var compilation in compilations)
            {
                // Compilations in any other language get no builder, so the result can be shorter
                // than the input or empty.
                switch (compilation.Language)
                {
                    case "C#":
                        builders.Add(new CSharpCaldetecBuilder(compilation));
                        break;
                    case "Visual Basic":
                        builders.Add(new VbCaldetecBuilder(compilation));
                        break;
                } 
            }
            
            return builders;
        }
    }
}
