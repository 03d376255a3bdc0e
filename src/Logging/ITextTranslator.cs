/*
 * Declares a lookup that returns a text string for its identifier.
 */
namespace PeltaRo.Logging;

public interface ITextTranslator
{
    string getFromId(string id);
}
