/*
 * Maps a method signature string to a LinqQueryKind. It strips the parameter list and generic
 * arguments, requires one of three System.Linq type prefixes, and matches the last name segment
 * case-insensitively. IsLinqSignature reduces that result to true or false. Matching is purely
 * textual with no symbol lookup, so any string with an accepted prefix and a listed last segment
 * is recognized.
 */
using System;

namespace PeltaRo.Visitors.Inners;

/// <summary>
/// Holds the LINQ kind enums and the string classifier, with no instance state.
/// </summary>
class LinqTools
{
    /// <summary>
    /// Unknown is the first member and therefore the default (0) value.
    /// </summary>
    public enum LinqQueryCategory
    {
        Unknown,
        ProjectionLike,
        FilterLike,
        OrderLike,
        KeyGroupLike,
        TerminalOrObserverLike
    }

    /// <summary>
    /// These are the values GetLinqQueryKindFromSignature returns. Unknown, value 0, stands for a
    /// null, empty, non-LINQ or unlisted signature.
    /// </summary>
    public enum LinqQueryKind
    {
        Unknown,
        Select,
        ProjectionLike,
        SelectMany,
        Cast,
        OfType,
        Zip,
        Append,
        Prepend,
        Where,
        TakeWhile,
        SkipWhile,
        Take,
        Skip,
        Distinct,
        DistinctBy,
        Except,
        Intersect,
        Union,
        DefaultIfEmpty,
        OrderBy,
        OrderByDescending,
        ThenBy,
        ThenByDescending,
        Reverse,
        GroupBy,
        ToLookup,
        ToDictionary,
        GroupJoin,
        Join,
        First,
        FirstOrDefault,
        Last,
        LastOrDefault,
        Single,
        SingleOrDefault,
        ElementAt,
        ElementAtOrDefault,
        Any,
        All,
        Contains,
        Count,
        LongCount,
        Sum,
        Min,
        Max,
        Average,
        Aggregate,
        SequenceEqual,
        ToList,
        ToArray,
        Range,
        Repeat,
    }

    /// <summary>
    /// None is the first member and therefore the default (0) value.
    /// </summary>
    public enum DirectTaintContributors
    {
        None,
        Aggregate,
        AggregateBy,
        Select,
        SelectMany,
        Zip_ResultSelector,
        Join_ResultSelector,
        GroupJoin_ResultSelector,
        LeftJoin_ResultSelector,
        RightJoin_ResultSelector,
        GroupBy_ElementOrResultSelector,
        ToDictionary_ElementSelector,
        ToLookup_ElementSelector,
        Average_Selector,
        Sum_Selector,
        Max_Selector,
        Min_Selector,
        CountBy_Selector,
        GroupBy_KeySelector,
        ToDictionary_KeySelector,
        ToLookup_KeySelector,
    }

    /// <summary>
    /// Example:
    /// `System.Linq.Enumerable.Where&lt;TSource&gt;(System.Collections.Generic.IEnumerable&lt;TSource&gt;,
    /// System.Func&lt;TSource, bool&gt;)` is cut at '(' to
    /// `System.Linq.Enumerable.Where&lt;TSource&gt;`, then at '&lt;' to
    /// `System.Linq.Enumerable.Where`. It then passes the prefix check, ends with `.where`, and
    /// returns Where.
    /// </summary>
    public static LinqQueryKind GetLinqQueryKindFromSignature(string methodFullName)
    {
        // Null or empty input returns Unknown before any string method is called on it.
        if (string.IsNullOrEmpty(methodFullName))
            return LinqQueryKind.Unknown;

        // Trimming first keeps trailing whitespace from hiding the closing ')' and leading
        // whitespace from failing the prefix check.
        var method = methodFullName.Trim();
        // Normalize the method name by stripping parameters and generics for easier parsing
        var normalizedMethodName = method.ToLowerInvariant();

        // The parameter list is cut at its first '(' before generics are handled, so a '<' inside
        // parameter types never reaches the next cut.
        if (normalizedMethodName.EndsWith(")"))
            method = method.Substring(0, method.IndexOf('('));

        // Cutting at the first '<' removes method type arguments such as <TSource>. This also
        // handles a name that has generics but no parameter list.
        if (method.Contains("<"))
            method = method.Substring(0, method.IndexOf('<'));

        // Check for various LINQ methods by verifying the method ends with the respective string
        if (!method.StartsWith("System.Linq.Enumerable.") && // static Linq methods
            !method.StartsWith("System.Linq.Queryable.") &&
            !method.StartsWith("System.Linq.ImmutableArrayExtensions.")) // instance Linq methods
            return LinqQueryKind.Unknown;

        // Lower-casing comes only after the prefix check, which is case-sensitive. So
        // `system.linq.enumerable.select` returns Unknown, while `System.Linq.Enumerable.SELECT`
        // returns Select.
        normalizedMethodName = method.ToLowerInvariant();
        // Every suffix begins with '.', so only a whole last segment can match. `.longcount` does
        // not end with `.count`, and `.thenbydescending` does not end with `.thenby`, so the order
        // of these checks never lets one kind shadow another.
        if (normalizedMethodName.EndsWith(".select"))
            return LinqQueryKind.Select;

        if (normalizedMethodName.EndsWith(".selectmany"))
            return LinqQueryKind.SelectMany;

        if (normalizedMethodName.EndsWith(".where"))
            return LinqQueryKind.Where;

        if (normalizedMethodName.EndsWith(".orderby"))
            return LinqQueryKind.OrderBy;

        if (normalizedMethodName.EndsWith(".orderbydescending"))
            return LinqQueryKind.OrderByDescending;

        if (normalizedMethodName.EndsWith(".thenby"))
            return LinqQueryKind.ThenBy;

        if (normalizedMethodName.EndsWith(".thenbydescending"))
            return LinqQueryKind.ThenByDescending;

        if (normalizedMethodName.EndsWith(".groupby"))
            return LinqQueryKind.GroupBy;

        if (normalizedMethodName.EndsWith(".join"))
            return LinqQueryKind.Join;

        if (normalizedMethodName.EndsWith(".groupjoin"))
            return LinqQueryKind.GroupJoin;

        if (normalizedMethodName.EndsWith(".first"))
            return LinqQueryKind.First;

        if (normalizedMethodName.EndsWith(".firstordefault"))
            return LinqQueryKind.FirstOrDefault;

        if (normalizedMethodName.EndsWith(".last"))
            return LinqQueryKind.Last;

        if (normalizedMethodName.EndsWith(".lastordefault"))
            return LinqQueryKind.LastOrDefault;

        if (normalizedMethodName.EndsWith(".single"))
            return LinqQueryKind.Single;

        if (normalizedMethodName.EndsWith(".singleordefault"))
            return LinqQueryKind.SingleOrDefault;

        if (normalizedMethodName.EndsWith(".any"))
            return LinqQueryKind.Any;

        if (normalizedMethodName.EndsWith(".all"))
            return LinqQueryKind.All;

        if (normalizedMethodName.EndsWith(".contains"))
            return LinqQueryKind.Contains;

        // Example: `System.Linq.Queryable.Count<int>(...)` reduces to
        // `System.Linq.Queryable.Count` and returns Count. The Queryable prefix is accepted the
        // same way as Enumerable.
        if (normalizedMethodName.EndsWith(".count"))
            return LinqQueryKind.Count;

        if (normalizedMethodName.EndsWith(".longcount"))
            return LinqQueryKind.LongCount;

        if (normalizedMethodName.EndsWith(".sum"))
            return LinqQueryKind.Sum;

        if (normalizedMethodName.EndsWith(".min"))
            return LinqQueryKind.Min;

        if (normalizedMethodName.EndsWith(".max"))
            return LinqQueryKind.Max;

        if (normalizedMethodName.EndsWith(".average"))
            return LinqQueryKind.Average;

        if (normalizedMethodName.EndsWith(".aggregate"))
            return LinqQueryKind.Aggregate;

        if (normalizedMethodName.EndsWith(".elementat"))
            return LinqQueryKind.ElementAt;

        if (normalizedMethodName.EndsWith(".elementatordefault"))
            return LinqQueryKind.ElementAtOrDefault;

        if (normalizedMethodName.EndsWith(".tolist"))
            return LinqQueryKind.ToList;

        if (normalizedMethodName.EndsWith(".toarray"))
            return LinqQueryKind.ToArray;

        if (normalizedMethodName.EndsWith(".todictionary"))
            return LinqQueryKind.ToDictionary;

        if (normalizedMethodName.EndsWith(".tolookup"))
            return LinqQueryKind.ToLookup;

        if (normalizedMethodName.EndsWith(".cast"))
            return LinqQueryKind.Cast;

        if (normalizedMethodName.EndsWith(".oftype"))
            return LinqQueryKind.OfType;

        if (normalizedMethodName.EndsWith(".zip"))
            return LinqQueryKind.Zip;

        if (normalizedMethodName.EndsWith(".append"))
            return LinqQueryKind.Append;

        if (normalizedMethodName.EndsWith(".prepend"))
            return LinqQueryKind.Prepend;

        if (normalizedMethodName.EndsWith(".reverse"))
            return LinqQueryKind.Reverse;

        if (normalizedMethodName.EndsWith(".take"))
            return LinqQueryKind.Take;

        if (normalizedMethodName.EndsWith(".takewhile"))
            return LinqQueryKind.TakeWhile;

        if (normalizedMethodName.EndsWith(".skip"))
            return LinqQueryKind.Skip;

        if (normalizedMethodName.EndsWith(".skipwhile"))
            return LinqQueryKind.SkipWhile;

        if (normalizedMethodName.EndsWith(".distinct"))
            return LinqQueryKind.Distinct;

        if (normalizedMethodName.EndsWith(".distinctby"))
            return LinqQueryKind.DistinctBy;

        if (normalizedMethodName.EndsWith(".except"))
            return LinqQueryKind.Except;

        if (normalizedMethodName.EndsWith(".intersect"))
            return LinqQueryKind.Intersect;

        if (normalizedMethodName.EndsWith(".union"))
            return LinqQueryKind.Union;

        if (normalizedMethodName.EndsWith(".defaultifempty"))
            return LinqQueryKind.DefaultIfEmpty;

        if (normalizedMethodName.EndsWith(".sequenceequal"))
            return LinqQueryKind.SequenceEqual;

        // Range and Repeat are matched by the same last-segment rule as the other kinds, so they
        // too need an accepted prefix.
        if (normalizedMethodName.EndsWith(".range"))
            return LinqQueryKind.Range;

        if (normalizedMethodName.EndsWith(".repeat"))
            return LinqQueryKind.Repeat;

        // A listed prefix with an unlisted last segment, for example
        // `System.Linq.Enumerable.Concat`, ends here.
        return LinqQueryKind.Unknown;
    }
    internal static bool IsLinqSignature(string signature)
    {
        // Null, empty, wrongly prefixed or unlisted names all give false.
        return GetLinqQueryKindFromSignature(signature) != LinqQueryKind.Unknown;
    }
}
