/*
 * Groups projects by target framework, orders the groups and removes projects already covered by
 * earlier groups, using a project comparer such as ProjectComparer as the identity test.
 * GroupProjectsByFrameworkCompatibility builds one group per framework key, and
 * SortKnownFrameworkGroupsByProjectCount orders the groups with the framework comparer from
 * MSSlnBuilderTool. FilterRemainingProjects lets a caller walking that order keep only the
 * projects that no processed group has claimed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Logging;
using Microsoft.CodeAnalysis;
namespace PeltaRo.Loaders.Sln
{
    internal sealed class SlnDependencies
    {
        public static bool ProjectComparer(Project a, Project b)
        {
            // Projects are identified by the full path of their project file.
            string pathA = !string.IsNullOrEmpty(a.FilePath) ? System.IO.Path.GetFullPath(a.FilePath!) : string.Empty;
            // Full paths are compared case-sensitively after normalization, so "a/../p.csproj" and
            // "p.csproj" resolved from the same working directory match. Any two projects without
            // a file path count as equal.
            string pathB = !string.IsNullOrEmpty(b.FilePath) ? System.IO.Path.GetFullPath(b.FilePath!) : string.Empty;
            return string.Equals(pathA, pathB, StringComparison.Ordinal);
        }
        public class ProjectFrameworkGroup
        {
            public string TargetFramework { get; set; }
            public List<Project> CompatibleProjects { get; set; } = new List<Project>();
        }
        /// <summary>
        /// Suppose there are groups ".NETCoreApp,Version=v8.0" and ".NETFramework,Version=v4.7.2"
        /// with three projects each, plus an unknown group with five. The result is .NETCoreApp,
        /// .NETFramework, unknown: the tie breaks toward the higher family rank, and the unknown
        /// group goes last despite its size.
        /// </summary>
        public static List<ProjectFrameworkGroup> SortKnownFrameworkGroupsByProjectCount(List<ProjectFrameworkGroup> groups)
        {
            // 1. Separate known vs unknown groups, and sort known ones by CompatibleProjects.Count descending
            var sortedGroups = groups
            .Where(g => !String.Equals(g.TargetFramework, MSSlnBuilderTool.UNKNOWN_TARGET_FRAMEWORK, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(g => g.CompatibleProjects.Count)
            .ThenByDescending(g => g.TargetFramework, Comparer<string>.Create(MSSlnBuilderTool.CompareTargetFrameworkBasedOnTFMExpression))
            .ToList();


            // 2. Get unknown groups
            var unknownGroups = groups
                .Where(g => String.Equals(g.TargetFramework, MSSlnBuilderTool.UNKNOWN_TARGET_FRAMEWORK, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 3. Combine: known groups first (sorted), then unknown groups (original order)
            sortedGroups.AddRange(unknownGroups);

            return sortedGroups;
        }

        public static List<Project> FilterRemainingProjects(ProjectFrameworkGroup currentGroup, List<ProjectFrameworkGroup> processedGroups, Func<Project, Project, bool> projectComparer)
        {
            var processedProjects = processedGroups
            .SelectMany(g => g.CompatibleProjects)
            .Distinct()
            .ToList();

            // Distinct above uses default equality, but exclusion uses the supplied comparer, so a
            // different Project object for the same path is still filtered out; the current group
            // itself is left unchanged.
            return currentGroup.CompatibleProjects
                .Where(p => !processedProjects.Any(proc => projectComparer(p, proc)))
                .ToList();
        }

        public static List<ProjectFrameworkGroup> GroupProjectsByFrameworkCompatibility(Dictionary<string, List<(Compilation compilation, Project sProject)>> compilationByFramework, Func<Project,Project,bool> projectComparer)
        {
            var result = new List<ProjectFrameworkGroup>();
            foreach (var kvp in compilationByFramework)
            {
                var tfm = kvp.Key;
                var group = new ProjectFrameworkGroup
                {
                    TargetFramework = tfm
                };
                foreach (var (compilation, project) in kvp.Value)
                {
                    // Within one framework key only the first occurrence of a project is kept;
                    // later duplicates are logged at Info level and dropped, and the compilations
                    // are not used.
                    bool exists = group.CompatibleProjects.Any(existing => projectComparer(existing,project));
                    if (!exists)
                    {
                        group.CompatibleProjects.Add(project);
                    }
                    else
                    {
                        LogManager.Instance.Log(new Logging.Message(Severity.Info, "Project_skipped", project.Name, tfm));
                    }
                }
                result.Add(group);
            }
            return result;
        }
    }
}
