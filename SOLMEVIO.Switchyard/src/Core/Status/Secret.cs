using System.Text;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>
/// An access token. Its value never shows: <see cref="ToString"/> gives a mask, and <see cref="Scrub"/> takes
/// the value out of any text before it reaches a note, a log or the screen.
/// </summary>
public sealed class Secret
{
    private const string Mask = "***";
    private readonly string _value;

    public Secret(string value) => _value = value;

    /// <summary>The value, for the clients in this assembly that send it.</summary>
    internal string Value => _value;

    /// <summary>The token in the form it travels in: base64 of ":" + token, the value of an HTTP Basic header.</summary>
    internal string BasicAuth => Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + _value));

    public override string ToString() => Mask;

    /// <summary>
    /// <paramref name="text"/> with the token and its Basic-auth form replaced by a mask; "" for null text.
    /// </summary>
    public static string Scrub(string? text, Secret? token)
    {
        if (text is null) return "";
        if (token is null || token._value.Length == 0) return text;
        return text.Replace(token._value, Mask).Replace(token.BasicAuth, Mask);
    }

    /// <summary>The exception's message with the token taken out.</summary>
    public static string Describe(Exception ex, Secret? token) => Scrub(ex.Message, token);
}
