using PeltaRo.Converters;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Frameworks.Visitors.Mvc
{
	/// <summary>
	/// Syntax visitor for VisualBasic
	/// </summary>
	public class VisualBasicMvcControllerVisitor : VisualBasicSyntaxWalker
	{
		private readonly ClassBlockSyntax syntax;
		private readonly string nonActionAttributeClass;

		public VisualBasicMvcControllerVisitor(INamedTypeSymbol type, ClassBlockSyntax syntax, string nonActionAttributeClass) :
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

		public override void VisitMethodBlock(MethodBlockSyntax mds)
		{
			// Applies the same action filter as the C# visitor, and an accepted method becomes the
			// same synthetic routine.
			IMethodSymbol method = CaldetecBuilder.GetSemanticModel().GetDeclaredSymbol(mds);
			if (method == null || !MvcControllerVisitor.ShouldVisitMethod(method, nonActionAttributeClass))
			{
				return;
			}

			CaldetecBuilder.AddRoutine(SyntheticRoutineFactory.CreateRoutine("AspDotNetMvcFramework", method, mds), false);
		}
	}
}
