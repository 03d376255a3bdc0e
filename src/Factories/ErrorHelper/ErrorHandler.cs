using PeltaRo.Converters;

namespace PeltaRo.Factories.ErrorHelper;

/// <summary>
/// Class to provide error handling utilities.
/// </summary>
internal class ErrorHandler
{
    /// <summary>
    /// Function to check if one of the parameters is empty.
    /// </summary>
    /// <param name="values">The parameters to be checked.</param>
    /// <returns>True or false.</returns>
    public static bool checkIfOneIsNullOrStringEmpty(params object?[] values)
    {
        // Returns true on the first null or empty string. A null array passed in place of the
        // params list would throw in the foreach.
        foreach (var value in values)
        {
            // Check for null.
            if (value == null)
            {
                return true;
            }

            // Check for empty strings.
            if (value is string str && string.IsNullOrEmpty(str))
            {
                return true;
            }
        }

        return false;
    }
}
