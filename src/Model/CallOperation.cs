/*
 * Operation for a call, holding optional call data and numbering its arguments from 1.
 */
namespace PeltaRo.Model;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

public class CallOperation : Operation
{
    [XmlElement(Type = typeof(CallOperationData))]
    public CallOperationData? CallOperationData { get; set; }

    public override void AddArgument(Argument argument)
    {
        if (argument is NoneArgument)
        {
            return;
        }

        Arguments ??= new List<Argument>();

        // A negative index means the caller gave none. It becomes one past the last argument's
        // index, so a last index of 3 gives 4; the first argument gets 1. A non-negative index is
        // kept as given.
        if (argument.Index < 0)
        {
            argument.Index = Arguments.Count != 0 
                ? Arguments.Last().Index + 1 
                : 1;
        }

        Arguments.Add(argument);
    }
}
