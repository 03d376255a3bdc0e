/*
 * Holds a severity, a message id and format parameters. Text resolves the id through the shared
 * MessageProvider on every read, and setting Text replaces the id, not the translated text.
 */
using PeltaRo.Translation;

namespace PeltaRo.Logging;

public class Message
{
    private readonly ITextTranslator _translator = MessageProvider.GetInstance();
    private string? _messageId;

    public Message(Severity severity, string? messageId, params string[]? parameters)
    {
        Severity = severity;
        _messageId = messageId;
        Parameters = parameters ?? [];
    }

    public Severity Severity { get; set; }

    public string Text
    {
        get => _translator == null ? _messageId : _translator.getFromId(_messageId);
        set => _messageId = value;
    }

    public string[] Parameters { get; set; }
}
