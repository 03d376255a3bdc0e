/*
 * Builds the analysis context for one method around a Roslyn ControlFlowGraph. The constructor
 * computes dominance frontiers, takes their key nodes as the CfgNode set, and builds a
 * flow-capture slot analysis and a FlowCapturesSolver over those nodes. Callers then query the
 * frontiers, the method's parameters as SSA targets, and, for each variable, the blocks that
 * assign it; those blocks are gathered by AssignementsBlockGetter with the solver and the field
 * retarget helper. Internal helpers collect renamed names and phi functions across all nodes.
 */
using System.Collections.Generic;
using System.Linq;
using PeltaRo.Model;
using PeltaRo.SSA.Assignements;
using PeltaRo.SSA.LengauerTarjan;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Variables;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Model   ;
public class CfgWrapper : IMethodContextInformation
{

    private FlowCaptureSlotsAnalysis? _analyze = null;
    private readonly DominanceFrontiers
        DominanceFrontier;
    private readonly SemanticModel Model;
    private ControlFlowGraph ControlFlowGraph { get; set; }
    public IEnumerable<CfgNode> CfgNodes { get; }
    private IFlowReferenceSolver _solver;


    public CfgWrapper(ControlFlowGraph cfg, SemanticModel model, IFieldRetargetedHelper helper)
    {
        this.Model = model;
        this.ControlFlowGraph = cfg;
        this.DominanceFrontier = DominanceFrontiersFactory.GetDominanceFrontiers(cfg);
        this.CfgNodes = this.DominanceFrontier.GetKeyNodes();
     
        // The slot analysis needs CfgNodes and the solver needs the analysis, so these steps must
        // run after the frontier computation and in this order.
        _analyze = new(this.CfgNodes);
        _solver = new FlowCapturesSolver(cfg, model,  this._analyze);
        this._retarget_helper = helper;
    }

    public FlowCaptureSlotsAnalysis GetFlowCaptureSlotsAnalysis()
    {
        // Only the constructor assigns this field, so the null-forgiving operator holds once an
        // instance exists.
        return _analyze!;
    }

    public Dictionary<CfgNode, HashSet<CfgNode>> GetDominanceFrontier()
    {
        return DominanceFrontier.GetAllFrontiers();
    }

    public void PrintAllKeys(IDisplayDelegates.DisplayCfgNodeDelegate displayElement){
        foreach (var item in CfgNodes)
        {
            displayElement(item);
        }
    }

    /// <summary>
    /// Gives one entry per parameter, in declaration order. The list is empty when no enclosing
    /// method symbol is found.
    /// </summary>
    public List<string> GetReferencedMethodParameterNames()
    {

        return this.GetMethodParameterTargetInfo()
            .Select((info) => info.InitialVariableName)
            .ToList()!;
    }


    public List<SSATargetInfo> GetMethodParameterTargetInfo()
    {
        // Walks up from the graph's syntax to the nearest method-like declaration: method, constructor,
        // operator, accessor, local function or anonymous function.
        var rootSyntax = ControlFlowGraph.OriginalOperation.Syntax.AncestorsAndSelf()
            .FirstOrDefault(node => node is BaseMethodDeclarationSyntax || node is AccessorDeclarationSyntax
                || node is LocalFunctionStatementSyntax || node is AnonymousFunctionExpressionSyntax);

        if (rootSyntax == null)
            return new List<SSATargetInfo>();

        // Anonymous functions are resolved through GetSymbolInfo; the other declarations use
        // GetDeclaredSymbol. A result that is not an IMethodSymbol gives an empty list.
        var method = (rootSyntax is AnonymousFunctionExpressionSyntax
            ? Model.GetSymbolInfo(rootSyntax).Symbol
            : Model.GetDeclaredSymbol(rootSyntax)) as IMethodSymbol;
        if (method == null)
            return new List<SSATargetInfo>();

        return method.Parameters.Select((p) =>
        {
            // Each parameter becomes a target named after itself and flagged according to
            // SSATargetInfo.IsReference.
            bool isRef = SSATargetInfo.IsReference(p);
            return new SSATargetInfo(p.Name, p, p.Name, isRef);
        }).ToList();
    }


    /// <summary>
    /// A new gatherer is built on every call, so the assignment blocks are recomputed each time.
    /// </summary>
    public Dictionary<SSATargetInfo, List<CfgNode>> GetAssignmentBlocksForVariables()
    {
        var gatherer = new AssignementsBlockGetter(this.CfgNodes, this._solver, this._retarget_helper);
        return gatherer.GetAssignmentBlocksForVariables();
    }

    /// <summary>
    /// For each node in CfgNodes order, adds that node's last name for the variable (from a block
    /// rename or a phi function). Nodes with no name are skipped.
    /// </summary>
    internal IEnumerable<string> TestMethod_GetNewTargetNamesByVariable(SSATargetInfo variable)
    {
        List<string> res = new List<string>();
        foreach (var item in this.CfgNodes)
        {
            var rs = item.GetLastNewTargetName(variable);
            if (rs != null)
            {
                res.Add(rs);
            }
        }

        return res;
    }
    internal IEnumerable<string> TestMethod_GetNewTargetNamesByVariable(string variable)
    {
        List<string> res = new List<string>();
        foreach (var item in this.CfgNodes)
        {
            var rs = item.TestMethod_GetNewTargetNameByString(variable);
            if (rs != null)
            {
                res.Add(rs);
            }
        }

        return res;
    }

    /// <summary>
    /// Concatenates the phi functions of all nodes, in CfgNodes order.
    /// </summary>
    internal IEnumerable<PhiFunction> TestMethod_GetAllPhiFunctions()
    {
        List<PhiFunction> rsl = new ();
        foreach (var item in CfgNodes)
        {
            rsl.AddRange(item.PhiFunctions);
        }
        return rsl;
    }

    internal IFlowReferenceSolver getSolver()
    {
        return _solver;
    }

    private IFieldRetargetedHelper? _retarget_helper;
}
