/*
 * Declares access to the names of referenced method parameters.
 */
using System.Collections.Generic;
namespace PeltaRo.Model;
public interface IMethodContextInformation
{
    List<string> GetReferencedMethodParameterNames();
}
