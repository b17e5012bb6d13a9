/*
 * Sorts clipboard text into a content type and builds its display strings. Classify trims the
 * input, then tries its rules in a fixed order: link, colour, email or identifier, code-like text,
 * and finally plain text. The first rule that matches wins. The group name and description maps
 * turn a type into a label for its group. Title and preview collapse all whitespace to single
 * spaces and cut the result to 80 or 160 characters.
 */
using System.Text.RegularExpressions;
using ClipCanvas.Models;

namespace ClipCanvas.Services;

public static partial class ClipboardClassifier
{
    public static ClipboardContentType Classify(string text)
    {
        // The trim lets pasted text with leading or trailing spaces or newlines still satisfy the
        // anchored patterns.
        var value = text.Trim();

        if (UrlRegex().IsMatch(value))
        {
            return ClipboardContentType.Link;
        }

        if (ColorRegex().IsMatch(value))
        {
            return ClipboardContentType.Color;
        }

        if (EmailRegex().IsMatch(value) || IdentifierRegex().IsMatch(value))
        {
            return ClipboardContentType.Identifier;
        }

        if (LooksLikeCode(value))
        {
            return ClipboardContentType.Code;
        }

        return ClipboardContentType.Text;
    }

    /// <summary>
    /// Classify never returns Image, but both maps still cover it; any unlisted value gets the
    /// plain-text label.
    /// </summary>
    public static string GetGroupName(ClipboardContentType type) => type switch
    {
        ClipboardContentType.Identifier => "ID a reference",
        ClipboardContentType.Link => "Odkazy",
        ClipboardContentType.Color => "Barvy",
        ClipboardContentType.Code => "Kód",
        ClipboardContentType.Image => "Obrázky",
        _ => "Texty"
    };

    public static string GetGroupDescription(ClipboardContentType type) => type switch
    {
        ClipboardContentType.Identifier => "Kódy, UUID, emaily a čísla objednávek",
        ClipboardContentType.Link => "URL a odkazy na dokumentaci",
        ClipboardContentType.Color => "HEX barvy a design hodnoty",
        ClipboardContentType.Code => "Fragmenty kódu a příkazy",
        ClipboardContentType.Image => "Screenshoty a vizuální reference",
        _ => "Běžné texty a poznámky"
    };

    public static string CreateTitle(string text)
    {
        var normalized = NormalizeWhitespace(text);
        // A 100-character text gives its first 77 characters plus "...", so the title is exactly
        // 80 characters long.
        return normalized.Length <= 80 ? normalized : normalized[..77] + "...";
    }

    public static string CreatePreview(string text)
    {
        var normalized = NormalizeWhitespace(text);
        // Same cut as the title, at 157 characters plus "...", which gives 160.
        return normalized.Length <= 160 ? normalized : normalized[..157] + "...";
    }

    private static string NormalizeWhitespace(string text) => WhitespaceRegex().Replace(text.Trim(), " ");

    private static bool LooksLikeCode(string value)
    {
        // The braces only need to appear somewhere in the text, not as a matched pair.
        if (value.Contains('{') && value.Contains('}'))
        {
            return true;
        }

        if (value.Contains("=>", StringComparison.Ordinal) || value.Contains("::", StringComparison.Ordinal))
        {
            return true;
        }

        // A command such as "git status" counts as code; "github" does not, because the prefix
        // needs the trailing space.
        return value.StartsWith("dotnet ", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("git ", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("npm ", StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"^https?://|^www\.", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"^#[0-9a-f]{6}([0-9a-f]{2})?$", RegexOptions.IgnoreCase)]
    private static partial Regex ColorRegex();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Either an optional 2–10 letter prefix and dash, then four or more letters or digits, then
    /// dash-joined groups of at least two, but not a plain word or number; or eight hex digits, a
    /// dash and 13 or more hex digits or dashes.
    /// </summary>
    [GeneratedRegex(@"^(?![A-Z]+$|[0-9]+$)([A-Z]{2,10}-)?[A-Z0-9]{4,}(-[A-Z0-9]{2,})*$|^[0-9a-f]{8}-[0-9a-f-]{13,}$", RegexOptions.IgnoreCase)]
    private static partial Regex IdentifierRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
