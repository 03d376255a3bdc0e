/*
 * Numbers each call site per caller, so that every call from one routine to a given callee gets
 * the next 1-based ordinal for that pair. An operation keeps the ordinal it was first given. Both
 * maps are static and are shared by all callers until resetStatics clears them.
 */
using PeltaRo.Model;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;
using PeltaRo.Converters;

namespace PeltaRo.Factories
{
    internal class OrdinalFactory
    {
        private static Dictionary<string, Dictionary<string, int>> routineCalleeCountMap = new Dictionary<string, Dictionary<string, int>>();

        private static readonly Dictionary<IOperation, int> operationOrdinalCache = new Dictionary<IOperation, int>();
        public static void resetStatics()
        {
            routineCalleeCountMap.Clear();
            operationOrdinalCache.Clear();
        }

        internal static int getOrdinalFor(IOperation operation, Routine callee)
        {
            // A repeat request for the same operation returns its first ordinal without advancing
            // the count.
            if (operationOrdinalCache.TryGetValue(operation, out var cachedOrdinal))
            {
                return cachedOrdinal;
            }

            // A null current routine makes this key null, and Dictionary throws on a null key.
            string callerInstID = CaldetecBuilder.CurrentRoutine?.VdbSignatureText;

            string calleeDecl = callee.VdbSignatureText;

            if (!routineCalleeCountMap.ContainsKey(callerInstID))
            {
                routineCalleeCountMap[callerInstID] = new Dictionary<string, int>();
            }
            var calleesWithCounts = routineCalleeCountMap[callerInstID];

            int newOrdinal;
            if (!calleesWithCounts.TryGetValue(calleeDecl, out newOrdinal))
            {
                newOrdinal = 0;
            }
            // Example: the third call from one caller to the same callee reads 2, then stores and
            // returns 3.
            newOrdinal++;
            calleesWithCounts[calleeDecl] = newOrdinal;
            operationOrdinalCache[operation] = newOrdinal;
            return newOrdinal;
        }
    }
}
