/*
 * Splits manual search text into a name plus an optional set code and collector number, taken from
 * its trailing tokens. For example, "Lightning Bolt M11 146" yields name "Lightning Bolt", set
 * "m11" and number "146". A single token, or trailing tokens that do not fit, leave the whole text
 * as the name.
 */
namespace SpellBookCapture.Core.Recognizer;

public static class ManualSearchQueryParser
{
    public static ManualCardSearchQuery? Parse(string raw)
    {
        string trimmed = raw.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // A null separator array splits on any whitespace.
        string[] tokens = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
        {
            return new ManualCardSearchQuery(trimmed, null, null);
        }

        // Requiring three tokens leaves at least one word for the name.
        if (tokens.Length >= 3
            && IsLikelyCollectorToken(tokens[^1])
            && IsLikelySetCodeToken(tokens[^2]))
        {
            return new ManualCardSearchQuery(
                string.Join(' ', tokens[..^2]),
                tokens[^2].ToLowerInvariant(),
                tokens[^1]);
        }

        if (IsLikelySetCodeToken(tokens[^1]))
        {
            return new ManualCardSearchQuery(
                string.Join(' ', tokens[..^1]),
                tokens[^1].ToLowerInvariant(),
                null);
        }

        return new ManualCardSearchQuery(trimmed, null, null);
    }

    /// <summary>
    /// Set codes are short alphanumeric tokens that are either digit-bearing
    /// or fully uppercase (rules out card-name words such as "One", "Two",
    /// "Wish", and ordinary title-case words).
    /// </summary>
    private static bool IsLikelySetCodeToken(string value)
    {
        if (value.Length is < 2 or > 6 || !value.All(char.IsLetterOrDigit))
        {
            return false;
        }

        return value.Any(char.IsDigit) || value == value.ToUpperInvariant();
    }

    private static bool IsLikelyCollectorToken(string value)
    {
        // A collector number must start with a digit and may contain letters, digits, ★ or †.
        if (value.Length == 0 || !char.IsDigit(value[0]))
        {
            return false;
        }

        return value.All(c => char.IsLetterOrDigit(c) || c == '★' || c == '†');
    }
}
