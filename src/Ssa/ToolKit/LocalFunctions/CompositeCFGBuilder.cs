using PeltaRo.Ssa.ToolKit.Inners;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Ssa.ToolKit.LocalFunctions;

/// <summary>
/// Compoosant le builder de CFG
/// </summary>
internal sealed class CompositeCFGBuilder : IControlFlowGraphProvider
{
    private readonly SemanticModel _semanticModel;
    private readonly ControlFlowGraph _cfgTopLevelMethod;
    private readonly IMethodSymbol _topLevelMethod;
    private readonly SyntaxNode _topLevelSyntax;
    /// <summary>
    /// Filled once by Build in the constructor; the three getters return these same instances, so
    /// callers share and can mutate them.
    /// </summary>
    private (Dictionary<IMethodSymbol, ControlFlowGraph> CfgLocalFunctions, Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> CfgAnonymousFunctions, TreeNode Nodes) _subCompositeFlowGraphs;

    /// <summary>
    /// Initializes a new instance with explicit constructor dependencies, setting up internal state and any associated services or components required for operation.
    /// </summary>
    /// <param name="cfgTopLevelMethod">The Control Flow Graph (CFG) representing the top-level method to be analyzed by the instance.</param>
    /// <param name="topLevelMethod">The symbol representing the top-level method associated with the CFG and analysis.</param>
    /// <param name="topLevelSyntax">The syntax node corresponding to the top-level method declaration in the source code.</param>
    /// <param name="semanticModel">The semantic model providing semantic information for the source code containing the top-level method.</param>
    /// <exception cref="ArgumentNullException">semanticModel</exception>
    /// <exception cref="ArgumentNullException">cfgTopLevelMethod</exception>
    /// <exception cref="ArgumentNullException">topLevelMethod</exception>
    /// <exception cref="ArgumentNullException">topLevelSyntax</exception>
    public CompositeCFGBuilder(ControlFlowGraph cfgTopLevelMethod, IMethodSymbol topLevelMethod, SyntaxNode topLevelSyntax, SemanticModel semanticModel)
    {
        _semanticModel = semanticModel ?? throw new ArgumentNullException(nameof(semanticModel));
        _cfgTopLevelMethod = cfgTopLevelMethod ?? throw new ArgumentNullException(nameof(cfgTopLevelMethod));
        _topLevelMethod = topLevelMethod ?? throw new ArgumentNullException(nameof(topLevelMethod));
        _topLevelSyntax = topLevelSyntax ?? throw new ArgumentNullException(nameof(topLevelSyntax));
        // All analysis runs eagerly here, so constructing the builder costs a full sub-graph build
        // even if no getter is called.
        Build();
    }

    /// <summary>
    /// Build the sub graph of a targeted method
    /// </summary>
    private void Build()
    {
        // The nested graphs are computed by a separate builder from the same four inputs the
        // constructor already null-checked.
        MergedFunctionsCfgBuilder subBuilder = new(_cfgTopLevelMethod, _topLevelMethod, _topLevelSyntax, _semanticModel);
        this._subCompositeFlowGraphs = subBuilder.BuildSubCompositeFlowGraph();
    }

    /// <summary>
    /// Get the local functions sub graphs
    /// </summary>
    /// <returns>Liste des sous-graphes du CFG pour chaque fonction locale</returns>
    public Dictionary<IMethodSymbol, ControlFlowGraph> getLocalFunctionGraphs()
    {
        // The same dictionary is returned on every call, never a copy.
        return _subCompositeFlowGraphs.CfgLocalFunctions;
    }

    /// <summary>
    /// Get the anonymous functions sub graphs
    /// </summary>
    /// <returns>Liste des sous-graphes du CFG pour chaque fonction anonyme</returns>
    public Dictionary<IFlowAnonymousFunctionOperation, ControlFlowGraph> getAnonymousGraphs()
    {
        // Keys are the anonymous function operations themselves, so lookups need the same
        // operation instance found while building.
        return _subCompositeFlowGraphs.CfgAnonymousFunctions;
    }

    /// <summary>
    /// Get the graphs of dependancies
    /// </summary>
    /// <returns>Liste des sous-graph du CFG decrivant les dependances entre les methodes</returns>
    public TreeNode getDependencies()
    {
        // Root of the dependency tree; callers walk it to order the processing of nested
        // functions.
        return _subCompositeFlowGraphs.Nodes;
    }


}
