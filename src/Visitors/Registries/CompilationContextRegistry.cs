using PeltaRo.Visitors.Registries;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Visitors.Registries;

/// <summary>
/// This singleton is designed to store context information that is relative to the current visitor context (which is kind of global)
/// </summary>
internal sealed class CompilationContextRegistry
{
    private CompilationContextRegistry() { }
    private Compilation? _currentCompilation;
    private SyntaxTree? _currentSyntaxTree;

  public static CompilationContextRegistry Instance { get; } = new();

    public void Register(Compilation compilation)
    {
        _currentCompilation = compilation;
    }

    public Compilation? Current => _currentCompilation;

    /// <summary>
    /// Clears the current compilation and syntax tree.
    /// </summary>
    public void Clear()
    {
        _currentCompilation = null;
        _currentSyntaxTree = null;
    }

      /// <summary>
    /// Registers the current syntax tree.
    /// </summary>
    public void RegisterSyntaxTree(SyntaxTree syntaxTree)
    {
        _currentSyntaxTree = syntaxTree;
    }

    public SyntaxTree? CurrentSyntaxTree => _currentSyntaxTree;

    /// <summary>
    /// Clears the current syntax tree.
    /// </summary>
    public void ClearSyntaxTree()
    {
        _currentSyntaxTree = null;
    }
}
