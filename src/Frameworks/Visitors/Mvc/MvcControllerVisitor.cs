using System.Linq;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Frameworks.Visitors.Mvc
{
	/// <summary>
	/// Syntax visitor for MVC controller
	/// </summary>
	public class MvcControllerVisitor
	{
		private readonly INamedTypeSymbol type;
		private readonly SyntaxNode node;
		private readonly string nonActionAttributeClass;

		public MvcControllerVisitor(INamedTypeSymbol type, SyntaxNode node, string nonActionAttributeClass)
		{
			this.type = type;
			this.node = node;
			this.nonActionAttributeClass = nonActionAttributeClass;
		}

		/// <summary>
		/// Visit
		/// </summary>
		public void Visit()
		{
			// Dispatches on both language and node type; any other pairing is skipped.
			if (node.Language == LanguageNames.CSharp && node is ClassDeclarationSyntax csharpSyntax)
			{
				new CSharpMvcControllerVisitor(type, csharpSyntax, nonActionAttributeClass).Visit();
			}
			else if (node.Language == LanguageNames.VisualBasic && node is ClassBlockSyntax vbSyntax)
			{
				new VisualBasicMvcControllerVisitor(type, vbSyntax, nonActionAttributeClass).Visit();
			}
		}

		/// <summary>
		/// Check that the method declaration is a public instance method
		/// </summary>
		/// <param name="method">method instance</param>
		/// <param name="nonActionAttributeClass">NonActionAttribute class name</param>
		/// <returns >true - should visit, otherwise - false</returns>
		public static bool ShouldVisitMethod(IMethodSymbol method, string nonActionAttributeClass)
		{
			// Keeps public, non-static, non-virtual, non-override, explicitly declared ordinary
			// methods with at least one parameter. Delegate members Invoke, BeginInvoke and
			// EndInvoke are excluded by name. Methods carrying the framework's NonAction
			// attribute, compared by full display name, are excluded too.
			return method != null &&
			       method.DeclaredAccessibility == Accessibility.Public && !method.IsStatic && !method.IsOverride &&
			       !method.IsVirtual && !method.IsImplicitlyDeclared && method.MethodKind != MethodKind.Constructor &&
			       method.MethodKind != MethodKind.Destructor && method.Name != "Invoke" &&
			       method.Name != "BeginInvoke" &&
			       method.Name != "EndInvoke" &&
			       method.Parameters.Length != 0 && HasTaintedArgs(method) &&
			       !method.GetAttributes().Any(attribute =>
				       attribute.AttributeClass?.ToDisplayString() == nonActionAttributeClass);
		}

		/// <summary>
		/// Check that method has tainted arguments
		/// </summary>
		/// <param name="method">method instance</param>
		/// <returns>true - has, otherwise - false</returns>
		private static bool HasTaintedArgs(IMethodSymbol method)
		{
			// Every named type counts as tainted, classes, structs, enums and interfaces alike;
			// arrays, pointers and type parameters do not.
			return method.Parameters.Any(parameter =>
				TypeUtil.IsStringType(parameter.Type) || parameter.Type.Kind == SymbolKind.NamedType);
		}
	}
}
