/*
 * Binds the shared MVC controller check to ASP.NET Core. Controllers must derive, directly or
 * indirectly, from its Controller class, and methods marked with its NonAction attribute are
 * skipped.
 */
namespace PeltaRo.Frameworks.Handlers.Mvc
{
    public class NetCoreMvcHandler : DotNetMvcHandler
    {
        private const string CoreMvcControllerBaseClass = "Microsoft.AspNetCore.Mvc.Controller";
        private const string NonActionAttribute = "Microsoft.AspNetCore.Mvc.NonActionAttribute";

        protected override string MvcControllerBaseClass()
        {
            return CoreMvcControllerBaseClass;
        }

        protected override string NonActionAttributeClass()
        {
            return NonActionAttribute;
        }
    }
}
