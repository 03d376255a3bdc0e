/*
 * Walks one C# controller class declaration and registers a synthetic routine for each method that
 * passes the shared action filter in MvcControllerVisitor.
 */
using PeltaRo.Converters;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Frameworks.Visitors.Mvc
{
    /// <summary>
    /// Syntax visitor for C#
    /// </summary>
    public class CSharpMvcControllerVisitor : CSharpSyntaxWalker
    {
        private readonly ClassDeclarationSyntax syntax;
        private readonly string nonActionAttributeClass;

        public CSharpMvcControllerVisitor(INamedTypeSymbol type, ClassDeclarationSyntax syntax, string nonActionAttributeClass) :
            base(SyntaxWalkerDepth.Node)
        {
            this.syntax = syntax;
            this.nonActionAttributeClass = nonActionAttributeClass;
        }


        public void Visit()
        {
            foreach (SyntaxNode node in syntax.ChildNodes())
            {
                Visit(node);
            }
        }

        public override void VisitMethodDeclaration(MethodDeclarationSyntax mds)
        {
            // Uses CaldetecBuilder's current semantic model. A method with no resolvable symbol is
            // skipped.
            IMethodSymbol method = CaldetecBuilder.GetSemanticModel().GetDeclaredSymbol(mds);
            if (method == null || !MvcControllerVisitor.ShouldVisitMethod(method, nonActionAttributeClass))
            {
                return;
            }

            // The framework name, not the controller's name, is passed as the class name, so every
            // action routine is named "AspDotNetMvcFramework." plus its routine name.
            CaldetecBuilder.AddRoutine(SyntheticRoutineFactory.CreateRoutine("AspDotNetMvcFramework", method, mds), false);
        }
    }
}
