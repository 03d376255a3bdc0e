using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using CSharpSyntax = Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Utils;

public class SyntaxUtil
{
    /// <summary>
    /// Null input gives an empty string. Text longer than maxLength is cut to maxLength characters
    /// and "..." is added, so a 40-character node becomes 33 characters.
    /// </summary>
    public static string SyntaxCutter(SyntaxNode syntax, int maxLength = 30)
    {
        if (syntax is null)
            return string.Empty;

        var text = syntax.ToString();
        return text.Length <= maxLength
            ? text
            : text[..maxLength] + "...";
    }
    
    /// <summary>
    /// Extracts only the right operand name from a flow syntax node.
    /// Handles simple identifiers, member access, method calls, and object creation.
    /// </summary>
    public static string ExtractRightHandNameFromFlowSyntax(SyntaxNode syntax)
    {
        // Get only the right operand of the binary expression
        if (syntax is CSharpSyntax.BinaryExpressionSyntax binaryExpr)
        {
            // Try to extract the right operand first
            var rightName = ExtractNameFromNode(binaryExpr.Right);
            if (!string.IsNullOrEmpty(rightName))
                return rightName;
            
            // Fallback to left operand if right is not extractable
            var leftName = ExtractNameFromNode(binaryExpr.Left);
            if (!string.IsNullOrEmpty(leftName))
                return leftName;
        }
        
        // For non-binary expressions, extract meaningful name
        return ExtractNameFromNode(syntax);
    }
    
    /// <summary>
    /// Extracts a meaningful name from a syntax node.
    /// </summary>
    private static string ExtractNameFromNode(SyntaxNode node)
    {
        // Object creation gives only the type name, and element access drops the index. For
        // example, "arr[i]" gives "arr" and "new Foo(x)" gives "Foo".
        var name = node switch
        {
            // Simple identifier
            CSharpSyntax.IdentifierNameSyntax identifier => identifier.Identifier.Text,
            
            // Member access (e.g., user.Name, obj.Property)
            CSharpSyntax.MemberAccessExpressionSyntax memberAccess => memberAccess.ToString(),
            
            // Method call
            CSharpSyntax.InvocationExpressionSyntax invocation => invocation.ToString(),
            
            // Object creation
            CSharpSyntax.ObjectCreationExpressionSyntax objectCreation => objectCreation.Type.ToString(),
            
            // Element access (e.g., array[0])
            CSharpSyntax.ElementAccessExpressionSyntax elementAccess => elementAccess.Expression.ToString(),
            
            // Default: use the node as is
            _ => node.ToString()
        };
        
        return name;
    }
    
    /// <summary>
    /// Get the enclosing binary expression from a flow capture reference.
    /// </summary>
    public static CSharpSyntax.BinaryExpressionSyntax? GetEnclosingBinaryExpression(
        IFlowCaptureReferenceOperation flowCaptureRef)
    {
        SyntaxNode? node = flowCaptureRef.Syntax;
        while (node != null)
        {
            if (node is CSharpSyntax.BinaryExpressionSyntax binaryExpr)
                return binaryExpr;
            
            node = node.Parent;
        }
        
        return null;
    }
}
