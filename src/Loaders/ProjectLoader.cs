/*
 * Turns a Roslyn project into compilations for later analysis and skips projects that look like
 * unit test projects. CreateCompilations first asks the workspace for a compilation through
 * ExtractTargetFrameworkUsingCompilation. That call waits up to a configured timeout and stores
 * the assembly's TargetFrameworkAttribute value in TargetFrameworkDiscovered. At debug log level
 * the compilation's language version and error diagnostics are also logged. When no compilation
 * comes back, the loader collects source and additional file paths by language extension and hands
 * them to SourceCodeLoader instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.CodeAnalysis;

using PeltaRo.Settings;
using PeltaRo.Logging;
using PeltaRo.Utils;

namespace PeltaRo.Loaders;

public class ProjectLoader(Project project) : ILoader
{
	/// <summary>
	/// Stays "unknown" until a compilation supplies a non-blank framework; the early failure
	/// returns give "unknown" to the caller but leave this property unchanged.
	/// </summary>
	public string TargetFrameworkDiscovered { get; internal set; } = "unknown";

	/// <summary>
	/// Every failure path returns (null, "unknown"). Skips, timeouts, faults and null results are
	/// logged at msgSeverity, while exceptions are always logged as errors.
	/// </summary>
	public (Compilation?, string) ExtractTargetFrameworkUsingCompilation(Severity msgSeverity)
	{
		if (IsUnitTestProject(project))
		{
			LogManager.Instance.Log(new Message(msgSeverity, "Skipping_unit_test_project", [project.Name]));
			return (null, "unknown");
		}

		Task<Compilation?> task = project.GetCompilationAsync(default);
		if (task is null)
		{
			LogManager.Instance.Log(new Message(msgSeverity, "Skipping_project_as_it_could_not_be_compiled", [project.Name]));
			return (null, "unknown");
		}

		try
		{
			// A missing or unparseable setting falls back to 3600 seconds; a value of "120" limits
			// the wait to two minutes.
			int compilationTimeoutSeconds = int.TryParse(SettingsGetter.GetSetting("compilationTimeoutsSeconds"), out int parsedTimeoutSeconds) ? parsedTimeoutSeconds : 3600;
			// Blocks the calling thread; on timeout the compilation task is left running and its
			// eventual result is ignored.
			if (!task.Wait(TimeSpan.FromSeconds(compilationTimeoutSeconds)))
			{
				LogManager.Instance.Log(new Message(msgSeverity, "Project_compilation_timed_out", [project.Name]));
				return (null, "unknown");
			}

			if (task.IsFaulted)
			{
				LogManager.Instance.Log(new Message(msgSeverity, "Project_compilation_failed", [project.Name, task.Exception?.GetBaseException().Message]));
				return (null, "unknown");
			}

			Compilation? result = task.Result;
			if (result is null)
			{
				LogManager.Instance.Log(new Message(msgSeverity, "Project_unknown_compilation_errors", [project.Name]));
				return (null, "unknown");
			}

			// find target framework attribute
			AttributeData? targetFrameworkAttribute = result.Assembly
				.GetAttributes()
				.FirstOrDefault(a => a.AttributeClass?.Name == "TargetFrameworkAttribute");

			// Only the first constructor argument is read, so a value such as
			// ".NETCoreApp,Version=v8.0" is stored trimmed but otherwise unchanged.
			if (targetFrameworkAttribute is not null
				&& targetFrameworkAttribute.ConstructorArguments.Length > 0
				&& targetFrameworkAttribute.ConstructorArguments[0].Value is string targetFramework
				&& !string.IsNullOrWhiteSpace(targetFramework))
			{
				TargetFrameworkDiscovered = targetFramework.Trim();
			}
			else
			{
				TargetFrameworkDiscovered = "unknown";
			}

			LogManager.Instance.Log(new Message(Severity.Debug, "Project_has_target_framework", [project.Name, TargetFrameworkDiscovered]));

			return (result, TargetFrameworkDiscovered);
		}
		catch (Exception ex)
		{
			LogManager.Instance.Log(new Message(Severity.Error, "Exception_while_compiling_project", [project.Name]), ex);
			return (null, "unknown");
		}
	}

	/// <summary>
	/// Returns a list holding the single workspace compilation, or whatever SourceCodeLoader builds
	/// from files when that compilation is null, or an empty list for test projects. The test check
	/// here logs at Debug, which keeps the Info-level skip message in the callee from being
	/// reached.
	/// </summary>
	public List<Compilation> CreateCompilations()
	{
		// skip test projects
		if (IsUnitTestProject(project))
		{
			LogManager.Instance.Log(new Message(Severity.Debug, "Skipping_unit_test_project", [project.Name]));
			return [];
		}

		// get and fetch compilation
		(Compilation? compilation, _) = ExtractTargetFrameworkUsingCompilation(Severity.Info);

		// print language version
		if (compilation is not null && LogManager.LogLevel <= Severity.Debug)
		{
			LoaderUtil.LogLanguageVersion(compilation, project.Name);

			#region check for compilation errors
			// Error diagnostics are only reported and never change the returned list; a null
			// result from the helper skips the report.
			IEnumerable<Diagnostic>? diagnostics = LoaderUtil.GetCompilationDiagnosticsOrLog(compilation, static (Compilation currentCompilation) => currentCompilation.GetDiagnostics(default));
			if (diagnostics is not null)
			{
				List<Diagnostic> errorDiagnostics = [.. diagnostics.Where(static d => d.Severity == DiagnosticSeverity.Error)];
				if (errorDiagnostics.Count != 0)
				{
					LogManager.Instance.Log(new Message(Severity.Info, "Errors_compiling_project", [project.Name]));

					LoaderUtil.LogErrorDiagnostics(project.Name, errorDiagnostics);
				}
			}
			#endregion
		}

		if (compilation is null)
		{
			return CreateCompilationsFromSource();
		}
		else
		{
			return [compilation];
		}
	}

	/// <summary>
	/// Picks the file extensions by Roslyn language name; any other language yields an empty list
	/// and a warning.
	/// </summary>
	private List<Compilation> CreateCompilationsFromSource()
	{
		// check for the language
		switch (project.Language)
		{
			case "C#":
				return CreateCompilationsFromSource(".cs", ".cshtml");
			case "Visual Basic":
				return CreateCompilationsFromSource(".vb", ".vbhtml");
			default:
				LogManager.Instance.Log(new Message(Severity.Warning, "Unsupported_language_for_project", [project.Name, project.Language]));
				return [];
		}
	}

	private List<Compilation> CreateCompilationsFromSource(string sourceExtension, string additionalExtension)
	{
		LogManager.Instance.Log(new Message(Severity.Info, "Creating_compilation_from_source_code", [project.Name]));

		// Main documents and additional documents are filtered separately, so ".cshtml" or
		// ".vbhtml" files are picked up only when listed as additional documents.
		List<string> projectFiles = GetProjectFiles(project.Documents, sourceExtension);
		projectFiles.AddRange(GetProjectFiles(project.AdditionalDocuments, additionalExtension));

		return new SourceCodeLoader(projectFiles).CreateCompilations();
	}

	private List<string> GetProjectFiles(IEnumerable<TextDocument> documents, string extension)
	{
		List<string> projectsFile = [];
		foreach (TextDocument document in documents)
		{
			string? filePath = document.FilePath;
			// The suffix match is case-sensitive, so a path ending in ".CS" is not included.
			if (!string.IsNullOrEmpty(filePath) && filePath.EndsWith(extension))
			{
				projectsFile.Add(filePath);
			}
		}

		return projectsFile;
	}

	/// <summary>
	/// Matches are substring tests on lowercased text. A reference whose display text contains
	/// "moq" anywhere counts as a test reference. A project named "MyApp.Tests" is caught by the
	/// name check, because every name pattern contains "test".
	/// </summary>
	private static bool IsUnitTestProject(Project project)
	{
		// check if project has unit test dependencies
		string[] testFrameworks =
		[
			"xunit", "nunit", "mstest", "moq", "autofixture", "fluentassertions",
			"shouldly", "xunit.runner.visualstudio", "microsoft.net.test.sdk",
			"coverlet", "nsubstitute", "fakeit"
		];

		var hasTestReferences = project.MetadataReferences.Any(reference =>
			testFrameworks.Any(framework =>
				reference.Display?.ToLowerInvariant().Contains(framework) == true
			)
		) || project.AnalyzerReferences.Any(reference =>
			testFrameworks.Any(framework =>
				reference.Display?.ToLowerInvariant().Contains(framework) == true
			)
		);

		if (hasTestReferences)
		{
			return true;
		}

		// check project name patterns
		string projectName = project.Name.ToLowerInvariant();
		string[] testPatterns =
		[
			"test", "tests", "unittest", "unittests", "integrationtest",
			"integrationtests", "functionaltest", "functionaltests"
		];

		// Reached only when no metadata or analyzer reference matched one of the framework names.
		if (testPatterns.Any(pattern => projectName.Contains(pattern)))
		{
			return true;
		}

		return false;
	}
}
