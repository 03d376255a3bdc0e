using PeltaRo.Model;
using PeltaRo.Ssa.Environment;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Ssa.Variables;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Phi;

/// <summary>
/// Determine si une expression identifier est une variable et
/// si elle n'est pas deja declarer localement alors on lui genere
/// une declaration locale
/// </summary>
internal sealed class LocalDeclarationChecker
{
    /// <summary>
    /// Graph operationelle, niveau IL filtre les effets de bords
    /// </summary>
    BasicBlock Node { get; }

    /// <summary>
    /// Solveur de reference pour determiner si les expressions sont effectivements
    /// des variables declarees dans le perimetres d'execution du CFG
    /// </summary>
    IFlowReferenceSolver Solver { get; }

    /// <summary>
    /// Fournit la capacité de verifier le type de traget en INodeInvocation ou field retargeting operation.
    /// </summary>
    IFieldRetargetedHelper RetargetHelper { get; }

    /// <summary>
    /// Verifie si un noeud de CFG contient une declaration de variable locale pour une variable andree
    /// </summary>
    /// <param name="node">Noeud du CFG contenant les operations filtree</param>
    /// <param name="solver">Interface retournant les noms semantiques a partir d'un appel a un symbole de definition de variable</param>
    /// <param name="helper">Special retargeting operation support</param>
    public LocalDeclarationChecker(CfgNode node, IFlowReferenceSolver solver, IFieldRetargetedHelper helper)
    {
        // Only the basic block of the CFG node is kept; the node's other data is not used by this
        // checker.
        Node = node.BasicBlock;
        Solver = solver;
        RetargetHelper = helper;
    }

    /// <summary>
    /// Verifie si un noeud de CFG contient une declaration de variable locale pour une variable andree
    /// </summary>
    /// <param name="node">Noeud du CFG contenant les operations filtree</param>
    /// <param name="solver">Interface retournant les noms semantiques à partir d'un appel à un symbole de définition de variable</param>
    public LocalDeclarationChecker(BasicBlock node, IFlowReferenceSolver solver)
    {
        // This overload leaves RetargetHelper null, and that null is passed on to SSANaming and to
        // every LocalDeclarationVisitor.
        Node = node;
        Solver = solver;
    }

    /// <summary>
    /// Verifie si un noeud peut declare localement une variable operationelle
    /// </summary>
    /// <param name="name">Nom de la variable a verifier</param>
    /// <returns>Retourne vrai si un noeud peut declare localement une variable</returns>
    public bool HasLocalDeclarationOfVariableInNode(string name)
    {
        // One naming engine is created per call and reused for every operation of the block.
        SSANaming namingEngine = new(Solver, RetargetHelper);

        // Operations are scanned in block order and the first match ends the search, so later
        // declarations are never examined.
        foreach (var operation in Node.Operations)
        {
            LocalDeclarationVisitor localDeclVisitor = new(operation, Solver, RetargetHelper);
            localDeclVisitor.Visit();

            //Local insertions of already existing names
            foreach (IVariableDeclaratorOperation localDecl in localDeclVisitor.LocalDeclarations)
            {
                // Explicit declarations are tested before assignments for each operation.
                if (SSANaming.HasSameName(localDecl, name))
                {
                    return true;
                }
            }

            foreach (IAssignmentOperation localDecl in localDeclVisitor.Assignments)
            {
                // An assignment may yield several target names, as with tuple deconstruction, and
                // any of them can match.
                foreach (SSATargetInfo target in namingEngine.GetSSATargetNames(localDecl))
                {
                    // Null entries in the target sequence are skipped rather than treated as an
                    // error.
                    if (target != null)
                    {
                        //Target is assignment to a local variable
                        if (target.VariableName == name)
                        {
                            return true;
                        }
                    }
                }
            }

        }
        // Reached for an empty block or when no declaration or assignment uses the name.
        return false;
    }

}
