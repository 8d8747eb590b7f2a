using System.Linq;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// Validates and classifies order references for the screening endpoints.
/// </summary>
public static class OrderReference
{
    /// <summary>
    /// The longest reference the surface accepts.
    /// </summary>
    public const int MaxLength = 15;

    /// <summary>
    /// Returns whether <paramref name="value"/> is a usable order reference: non-empty, at most
    /// <see cref="MaxLength"/> characters, and made only of letters, digits, hyphens and underscores.
    /// </summary>
    public static bool IsValid(string? value) =>
        value is { Length: > 0 and <= MaxLength } && value.All(IsReferenceCharacter);

    /// <summary>
    /// Only ASCII characters are allowed: "ORD-1042_a" passes, while "ORD 1042" and "ORD.1042"
    /// fail.
    /// </summary>
    private static bool IsReferenceCharacter(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '_';
}
