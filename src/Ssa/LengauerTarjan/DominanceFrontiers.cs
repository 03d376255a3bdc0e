/*
 * Serves lookups over a map from each block to its dominance frontier. The constructor keeps the
 * caller's dictionary itself, so GetAllFrontiers returns that same live map.
 */
using PeltaRo.Model;
using System.Collections.Generic;

namespace PeltaRo.SSA.LengauerTarjan
{
    internal sealed class DominanceFrontiers
    {
        private readonly Dictionary<CfgNode, HashSet<CfgNode>> _frontiers;

        public DominanceFrontiers(Dictionary<CfgNode, HashSet<CfgNode>> externalFrontier)
        {
            _frontiers = externalFrontier;
        }

        public HashSet<CfgNode> Get(CfgNode block)
        {
            // An unknown block gets a new empty set on each call, so adding to it changes nothing
            // stored.
            return _frontiers.TryGetValue(block, out var set)
                ? set
                : [];
        }

        public IEnumerable<CfgNode> Blocks => _frontiers.Keys;


        public Dictionary<CfgNode, HashSet<CfgNode>> GetAllFrontiers()
        {
            return _frontiers;
        }

        public IEnumerable<CfgNode> GetKeyNodes()
        {
            return _frontiers.Keys;
        }

        public void PrintAllKeys(IDisplayDelegates.DisplayCfgNodeDelegate displayElement)
        {
            foreach (var key in GetKeyNodes())
            {
                displayElement.Invoke(key);
            }
        }

    }
}
