using System.Collections;

namespace PeltaRo.Ssa.ToolKit.Inners;

/// <summary>
/// Enumerates a tree in reverse depth-first pre-order: every node comes after all of its
/// descendants, so nested functions are yielded before the functions enclosing them and the root
/// comes last.
/// </summary>
internal sealed class ReverseTreeIterator : IEnumerable<TreeNode>
{
    private readonly TreeNode _root;

    public ReverseTreeIterator(TreeNode root)
    {
        _root = root;
    }

    /// <summary>
    /// The tree is read when enumeration starts, so nodes added later are seen by the next
    /// enumeration only.
    /// </summary>
    public IEnumerator<TreeNode> GetEnumerator()
    {
        var preOrder = new List<TreeNode>();
        var pending = new Stack<TreeNode>();
        pending.Push(_root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            preOrder.Add(node);
            // Pushed in reverse so children are listed in their declared order.
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                pending.Push(node.Children[i]);
            }
        }

        for (int i = preOrder.Count - 1; i >= 0; i--)
        {
            yield return preOrder[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
