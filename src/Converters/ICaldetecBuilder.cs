/*
 * Declares a builder that visits a code unit and then exposes the results: files, CSC items,
 * language type, semantic model and progress tracker. It can also look up a method symbol by type
 * name, method name and parameter type names.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using System;
using PeltaRo.Model;
using PeltaRo.Logging;
namespace PeltaRo.Converters;

public interface ICaldetecBuilder
{
    void VisitCodeUnit();
    IEnumerable<PeltaRo.Model.File> GetFiles();
    IEnumerable<CSC> GetCsCs();
    LanguageType GetLanguageType();
    IMethodSymbol GetNamedMethod(string typeName, string methodName, List<String> paramTypes);
    SemanticModel GetSemanticModel();
    IProgress GetProgressTracker();
}
