/*
 * Binds the shared MVC controller check to classic ASP.NET MVC. Controllers must derive from
 * System.Web.Mvc.Controller, and methods carrying System.Web.Mvc.NonActionAttribute are skipped.
 */
namespace PeltaRo.Frameworks.Handlers.Mvc
{
    public class NetFrameworkMvcHandler : DotNetMvcHandler
    {
        private const string MvcControllerClass = "System.Web.Mvc.Controller";
        private const string NonActionAttribute = "System.Web.Mvc.NonActionAttribute";
        
        protected override string MvcControllerBaseClass()
        {
            return MvcControllerClass;
        }

        protected override string NonActionAttributeClass()
        {
            return NonActionAttribute;
        }
    }
}
