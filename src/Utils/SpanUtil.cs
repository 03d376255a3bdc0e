using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace PeltaRo.Utils;

public static class SpanUtil
{
    /// <summary>
    /// Find the span closest to the target span from a list of spans
    /// </summary>
    /// <param name="targetSpan">The target span to find the closest match for</param>
    /// <param name="spans">List of spans to search through</param>
    /// <returns>The span from the list that is closest to the target span</returns>
    public static TextSpan FindClosestSpan(TextSpan targetSpan, List<TextSpan> spans)
    {
        var closestSpan = spans[0];
        var minDistance = Distance(targetSpan, closestSpan);

        foreach (var span in spans.Skip(1))
        {
            var distance = Distance(targetSpan, span);
            if (distance < minDistance)
            {
                closestSpan = span;
                minDistance = distance;
            }
        }

        return closestSpan;
    }

    /// <summary>
    /// Calculate the distance between two spans
    /// </summary>
    /// <param name="span1">First span</param>
    /// <param name="span2">Second span</param>
    /// <returns>The distance between the spans (sum of differences in start and end positions)</returns>
    public static int Distance(TextSpan span1, TextSpan span2)
    {
        return Math.Abs(span1.Start - span2.Start) + Math.Abs(span1.End - span2.End);
    }

    /// <summary>
    /// Check if two spans are equal
    /// </summary>
    /// <param name="span1">First span</param>
    /// <param name="span2">Second span</param>
    /// <returns>True if spans are equal, false otherwise</returns>
    public static bool Equal(TextSpan span1, TextSpan span2)
    {
        // This is the same as comparing Start and End. It ignores which tree each span belongs to.
        return span1.Start == span2.Start && span1.Length == span2.Length;
    }


    public static TextSpan GetSpan(this IOperation operation)
    {
        return operation.Syntax.Span;
    }
}
