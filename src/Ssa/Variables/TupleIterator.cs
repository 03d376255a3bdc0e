/*
 * Flattens a tuple, including nested tuples, into a sequence of leaf operations, each resolved
 * through the given reference solver. Discards and elements that resolve to null are dropped. All
 * of the work happens in the enumerator's constructor, which fills a queue depth-first and left to
 * right, so ((a, _), b) yields a, then b. Each GetEnumerator call builds a fresh enumerator, and
 * Reset is not supported.
 */
using System.Collections;
using PeltaRo.Ssa.Assignements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Ssa.Variables;

/// <summary>
/// Enumerable class for iterating tuple elements.
/// </summary>
internal sealed class TupleIterator : IEnumerable<IOperation>
{
    private readonly ITupleOperation _tuple;
    private readonly IReferenceSolver _solver;

    public TupleIterator(ITupleOperation tuple, IReferenceSolver solver)
    {
        _tuple = tuple ?? throw new ArgumentNullException(nameof(tuple));
        _solver = solver ?? throw new ArgumentNullException(nameof(solver));
    }

    public IEnumerator<IOperation> GetEnumerator()
    {
        return new TupleEnumerator(_tuple, _solver);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private class TupleEnumerator : IEnumerator<IOperation>
    {
        private readonly IReferenceSolver _solver;
        private readonly Queue<IOperation> _queue = new();
        private IOperation? _current;

        public TupleEnumerator(IOperation tuple, IReferenceSolver solver)
        {
            _solver = solver;
            EnqueueElements(tuple);
        }

        /// <summary>
        /// Throws before the first MoveNext. After the queue is exhausted, it still returns the
        /// last element, because _current is not cleared.
        /// </summary>
        public IOperation Current => _current ?? throw new InvalidOperationException();

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if ( _queue.Count > 0 )
            {
                _current = _queue.Dequeue();
                return true;
            }

            return false;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            // Nothing to dispose
        }
        /// <summary>
        /// The operation is resolved before the tuple test, so an element that resolves to a tuple
        /// is also flattened. Tuples themselves are never enqueued; only their leaves are.
        /// </summary>
        private void EnqueueElements(IOperation preFilteroperation)
        {
            var operation = _solver.GetOneToOneOrNull(preFilteroperation);
            if ( operation == null || operation is IDiscardOperation)
            {
                return;
            }
            if ( operation is ITupleOperation tupleOperation )
            {
                // Prendre chaque element
                foreach ( var element in tupleOperation.Elements )
                {
                    // Analyser si cet element est a nouveau un Tuple ou pas,
                    // si oui on boucle, si non on le met dans la queue
                    EnqueueElements(element);
                }
                return;
            }
            _queue.Enqueue(operation);
        }
    }
}
