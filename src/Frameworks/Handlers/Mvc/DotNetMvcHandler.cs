/*
 * Decides whether a symbol is an MVC controller class and, if it is, hands it to
 * MvcControllerVisitor, which turns its action methods into routines. Subclasses supply the fully
 * qualified controller base class and non-action attribute names, so one check serves each
 * framework flavour. Run only checks that the symbol is a named type, so it relies on IsApplicable
 * having passed first.
 */
using Microsoft.CodeAnalysis;
using PeltaRo.Frameworks.Visitors.Mvc;

namespace PeltaRo.Frameworks.Handlers.Mvc
{
    public abstract class DotNetMvcHandler : IFrameworkHandler
    {
        public const string FrameworkName = "AspDotNetMvcFramework";
        private const string ControllerClass = "Controller";
        
        protected abstract string MvcControllerBaseClass();
        protected abstract string NonActionAttributeClass();
        
        public bool IsApplicable(ISymbol symbol, SyntaxNode node)
        {
            // Only public, non-abstract named types can qualify. Interfaces, structs and other
            // kinds reach IsMvcController and fail there.
            return symbol is INamedTypeSymbol type && symbol.DeclaredAccessibility == Accessibility.Public &&
                   !symbol.IsAbstract && IsMvcController(type);
        }

        public string GetName()
        {
            return FrameworkName;
        }

        public void Run(ISymbol symbol, SyntaxNode node)
        {
            if (symbol is INamedTypeSymbol type)
            {
                new MvcControllerVisitor(type, node, NonActionAttributeClass()).Visit();
            }
        }
        
        /// <summary>
        /// Checks that type is MVC controller
        /// </summary>
        /// <param name="type">type instance</param>
        /// <returns>true - derived class is Controller.MvcBaseClass, otherwise - false</returns>
        private bool IsMvcController(ITypeSymbol type)
        {
            // The name suffix is checked first. For example, "HomeController" goes on to the
            // base-class walk, while "Home" is rejected even if it derives from the controller
            // base.
            if (!type.Name.EndsWith(ControllerClass))
            {
                return false;
            }
            // Walks the whole base chain, so indirect derivation counts, such as HomeController :
            // BaseController : Controller. Matching is by the display string, for example
            // "Microsoft.AspNetCore.Mvc.Controller".
            for (INamedTypeSymbol parent = type.BaseType; parent != null; parent = parent.BaseType)
            {
                if (parent.ToDisplayString() == MvcControllerBaseClass())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
