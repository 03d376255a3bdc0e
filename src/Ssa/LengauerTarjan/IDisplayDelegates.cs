/*
 * Declares a delegate type that takes a CfgNode and returns nothing, named for displaying that
 * node.
 */
using PeltaRo.Model;

namespace PeltaRo.SSA.LengauerTarjan;

public interface IDisplayDelegates
{
    public delegate void DisplayCfgNodeDelegate(CfgNode node);
}
