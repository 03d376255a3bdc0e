/*
 * Declares a graph node of type T that carries dominator data: its immediate dominator,
 * successors, predecessors, dominance frontier and child blocks.
 */
namespace PeltaRo.Model;
public interface IDecoratedGraphNode<T>
{
    T ImmediateDominator { get; set; }
    List<T> Successors { get; set; }
    List<T> Predecessors { get; set; }
    List<T> DominanceFrontier { get; set; }
    List<T> ChildBlocks { get; set; }
}
