/*
 * Keeps one process-wide registry mapping syntax nodes to the Operation objects registered for
 * them, each with optional named criteria, plus a record of syntax nodes whose operations were
 * marked visited. Both maps are concurrent dictionaries, and each per-node list is locked while it
 * is read or changed. IsUpdateEnabled gates Register and MarkOperationVisitedBySyntax but not
 * AddCriteria; entries are removed only by Clean.
 */
using Microsoft.CodeAnalysis;
using PeltaRo.Model;
using System.Collections.Concurrent;

namespace PeltaRo.Visitors.Operations.Analysis;

internal sealed class SyntaxRegistry
{
    private static readonly Lazy<SyntaxRegistry> _instance =
        new Lazy<SyntaxRegistry>(() => new SyntaxRegistry());

    public static SyntaxRegistry Instance => _instance.Value;

    public bool IsUpdateEnabled { get => _isUpdateEnabled; set => _isUpdateEnabled = value; }

    private readonly ConcurrentDictionary<SyntaxNode, List<OperationRegistration>>
        _registry = new();
    private readonly ConcurrentDictionary<SyntaxNode, bool>
         _visitedOperations = new();

    private bool _isUpdateEnabled = true;

    private SyntaxRegistry() { }

    public void Register(SyntaxNode node, Operation operation)
    {
        if (!IsUpdateEnabled)
        {
            return;
        }

        // GetOrAdd creates the list on first use; List itself is not thread-safe, hence the lock
        // around changes to it.
        var registrations = _registry.GetOrAdd(node, _ => new List<OperationRegistration>());

        lock (registrations)
        {
            var registration = new OperationRegistration { SyntaxNode = node, Operation = operation };
            registrations.Add(registration);
        }
    }

    public void AddCriteria(SyntaxNode node, Operation operation, IOperationCriteria criteria)
    {
        // Unlike Register, this creates an empty list for an unseen node, but HasOperation stays
        // false for it because it needs a non-empty list.
        var registrations = _registry.GetOrAdd(node, _ => new List<OperationRegistration>());

        lock (registrations)
        {
            // Only the first registration whose Operation compares equal with == gets the
            // criterion; if none matches, the criterion is dropped.
            var registration = registrations.FirstOrDefault(r => r.Operation == operation);
            if (registration != null)
            {
                registration.Criteria.Add(criteria);
            }
        }
    }

    public void MarkOperationVisitedBySyntax(IOperation operation)
    {
        if (!IsUpdateEnabled)
        {
            return;
        }

        // Keyed by syntax node, so all operations sharing that node count as visited once any one
        // of them is marked.
        _visitedOperations[operation.Syntax] = true;
    }

    public bool IsOperationVisitedBySyntax(IOperation operation)
    {
        return _visitedOperations.ContainsKey(operation.Syntax);
    }

    public bool HasOperation(SyntaxNode node)
    {
        return _registry.TryGetValue(node, out var registrations) && registrations.Count > 0;
    }

    public IEnumerable<Operation> GetOperations(SyntaxNode node)
    {
        if (_registry.TryGetValue(node, out var registrations))
        {
            lock (registrations)
            {
                // The copy is taken inside the lock so callers can enumerate it while other
                // threads keep registering.
                return registrations.Select(r => r.Operation).ToList();
            }
        }
        return Enumerable.Empty<Operation>();
    }

    public Operation GetFirstOperationBySyntaxNodeAndFilter(SyntaxNode node, ICriteriaProvider? provider)
    {
        if (_registry.TryGetValue(node, out var registrations))
        {
            lock (registrations)
            {
                if (provider != null)
                {
                    // Picks the earliest registration, in insertion order, that carries a
                    // criterion whose name equals the provider's; the result is null when none
                    // does or the node is unknown.
                    var filteredRegistrations = registrations
                        .Where(reg => reg.Criteria.Any(c => c.Name == provider.CriteriaName))
                        .ToList();

                    return filteredRegistrations
                        .Count > 0 ? filteredRegistrations.First().Operation : null;
                }
                else
                {
                    return registrations.Count > 0 ? registrations.First().Operation : null;
                }
            }
        }
        return null;
    }

    public IEnumerable<SyntaxNode> RegisteredSyntaxNodes => _registry.Keys;

    public void Clean()
    {
        _registry.Clear();
        _visitedOperations.Clear();
    }

    public interface ICriteriaProvider
    {
        string CriteriaName { get; }
    }

    public interface IOperationCriteria
    {
        string Name { get; }
    }

    public class OperationRegistration
    {
        public SyntaxNode? SyntaxNode { get; set; }
        public Operation? Operation { get; set; }
        public List<IOperationCriteria> Criteria { get; set; } = new List<IOperationCriteria>();
        public DateTime RegisteredAt { get; set; } = DateTime.Now;
    }
}
