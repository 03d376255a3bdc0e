/*
 * Builds a list of Items from a flow capture reference operation while the object is being
 * constructed. It picks a visitor by the operation's language and walks the operation's syntax. It
 * then drops filtered and repeated nodes. For each remaining node it records the symbol from the
 * semantic model and the operations that the solver maps to that node.
 */
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;

namespace PeltaRo.Expressions.FlowReferences;

/// <summary>
/// This class is responsible for extracting the syntax nodes and operations that are relevant to a flow reference operation within a CSharp code.
/// </summary>
internal class SurfaceFlowReferenceSyntaxExtractor
{
    private readonly IFlowCaptureReferenceOperation _operation;
    private readonly IFlowReferenceSolver _solver;
    private readonly SemanticModel _semanticModel;

    public SurfaceFlowReferenceSyntaxExtractor(IFlowCaptureReferenceOperation operation, IFlowReferenceSolver solver, SemanticModel semanticModel)
    {
        _operation = operation;
        _solver = solver;
        _semanticModel = semanticModel;
        // Must run after the fields are set, because Split reads _semanticModel and _solver. If
        // the language is unsupported, Split throws and construction fails.
        Split(operation);
    }

    /// <summary>
    /// Non-null once construction succeeds, but it may be empty.
    /// </summary>
    public List<Item>? ExtractedItems { get; private set; }

    public class Item
    {
        /// <summary>
        /// Throws on a null node or operation. Children starts empty, and nothing in this file adds
        /// to it.
        /// </summary>
        private Item(SyntaxNode node, IOperation operation)
        {
            this.Children = [];
            this.Node = node ?? throw new ArgumentNullException(nameof(node));
            this.TheOperation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        public Item(SyntaxNode node, IOperation operation, IReadOnlyList<IOperation> operationsBySyntaxNode, ISymbol symbol)
            : this(node, operation)
        {
            this.OperationsByCurrentSyntaxNode = operationsBySyntaxNode;
            this.Symbol = symbol;
        }

        public SyntaxNode Node { get; }

        // The operation that is at hand.
        public IOperation TheOperation { get; }

        // The operations that are associated with the current syntax node.
        public IReadOnlyList<IOperation> OperationsByCurrentSyntaxNode { get; }

        // The symbol information.
        public ISymbol Symbol { get; }

        // The syntax in scope that are related to the current syntax node.
        public List<Item> Children { get; }

        public static Item FromOperation(IOperation operation, IReadOnlyList<IOperation>? operationsBySyntaxNode = default, ISymbol? symbol = default)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            // Uses the operation's own Syntax as the node. A missing operation list becomes an
            // empty array.
            return new Item(operation.Syntax, operation, operationsBySyntaxNode ?? Array.Empty<IOperation>(), symbol);
        }
    }

    private void Split(IFlowCaptureReferenceOperation operation)
    {
        var visitor = GetFlowReferenceSyntaxVisitor(operation.Language);
        visitor.Visit(operation.Syntax);

        // Keep only unique syntax.
        List<Item> _items = [];
        // SyntaxNode equality is by reference, so a node the visitor yields twice is kept once, at
        // its first position.
        HashSet<SyntaxNode> visited = [];
        foreach (var syntax in visitor.GetSyntaxInScope())
        {
            // The filter runs before the duplicate check, so filtered nodes are never recorded as
            // visited.
            if (IsFilteredSyntax(syntax))
            {
                continue;
            }

            if (!visited.Add(syntax))
            {
                continue;
            }

            // This can be null when the semantic model binds no symbol to the node, and that null
            // is stored in the Item unchanged.
            var symbol = _semanticModel.GetSymbolInfo(syntax).Symbol;

            var operationsBySyntaxNode = _solver!.GetOperationsBySyntaxNode(syntax);
            // Every Item shares the same outer operation as TheOperation.
            Item item = new(syntax, operation, operationsBySyntaxNode, symbol);
            _items.Add(item);
        }

        this.ExtractedItems = _items;
    }

    /// <summary>
    /// Each check after the null check matches only C# syntax classes. Visual Basic nodes therefore
    /// never match them, and for Visual Basic only null is filtered.
    /// </summary>
    public static bool IsFilteredSyntax(SyntaxNode? syntax)
    {
        // If the syntax is null, it should not be considered a valid candidate.
        if (syntax == null)
        {
            return true;
        }

        if (syntax is ConditionalExpressionSyntax)
        {
            return true;
        }

        if (syntax is ParenthesizedExpressionSyntax)
        {
            return true;
        }

        // For example, a node for a ?? b is dropped, while a and b are kept if the visitor yields
        // them.
        if (syntax is BinaryExpressionSyntax binary && binary.IsKind(SyntaxKind.CoalesceExpression))
        {
            return true;
        }

        if (syntax is SwitchExpressionSyntax)
        {
            return true;
        }

        return false;
    }

    private IFlowReferenceSyntaxVisitor GetFlowReferenceSyntaxVisitor(string language)
    {
        // The strings match Roslyn's language names for C# and Visual Basic. Any other language
        // throws an InvalidOperationException with no message.
        return language switch
        {
            "C#" => new CSharpFlowReferenceSyntaxVisitor(),
            "Visual Basic" => new VbFlowReferenceSyntaxVisitor(),
            _ => throw new InvalidOperationException(),
        };
    }
}
