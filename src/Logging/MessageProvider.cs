/*
 * Resolves message ids to text by finding a static property of Resource with the same name through
 * reflection. A non-string or null value yields an empty string, and an unknown id yields the
 * not-found text followed by the id.
 */
using System.Reflection;
using PeltaRo.Translation;

namespace PeltaRo.Logging;

public class MessageProvider : ITextTranslator
{
    private static readonly MessageProvider _instance = new();

    private MessageProvider()
    {
    }

    public static ITextTranslator GetInstance()
    {
        return _instance;
    }

    public string getFromId(string id)
    {
        return GetMessage(id);
    }

    private string GetMessage(string key)
    {
        _ = Resource.Visiting_block;
        PropertyInfo? property = typeof(Resource)
            .GetProperty(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        if (property != null)
        {
            return property.GetValue(null) as string ?? "";
        }

        return Resource.Message_not_found + key;
    }
}
