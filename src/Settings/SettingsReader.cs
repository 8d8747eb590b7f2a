using System.Globalization;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

/// <summary>
/// Reads a module's configuration, rejecting anything the host's own validation could not have produced.
/// </summary>
public static class SettingsReader
{
    private const int MaxApiKeyLength = 128;

    /// <summary>Reads and validates the settings.</summary>
    /// <param name="configuration">The plugin's configuration, scoped to its own section.</param>
    /// <returns>The settings.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="configuration"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="InvalidOperationException">A setting is missing or outside its range.</exception>
    public static FraudLabsProSettings Read(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The key is trimmed before the checks, so surrounding whitespace neither counts toward
        // the 128 limit nor reaches the request.
        string? apiKey = configuration[SettingKeys.PathOf(SettingKeys.ApiKey)]?.Trim();
        // Only characters '!' through '~' pass; an inner space, tab or non-ASCII letter rejects
        // the key.
        if (string.IsNullOrEmpty(apiKey) || apiKey.Length > MaxApiKeyLength || !apiKey.All(IsVisibleAscii))
        {
            throw new InvalidOperationException("The 'apiKey' setting is missing or is not a FraudLabs Pro key.");
        }

        int review = ReadScore(configuration, SettingKeys.ReviewScore, SettingKeys.DefaultReviewScore);
        int reject = ReadScore(configuration, SettingKeys.RejectScore, SettingKeys.DefaultRejectScore);
        // Equal thresholds are allowed (70/70). A value checked against a default can still clash:
        // reviewScore 90 alone meets the default reject of 80 and throws.
        if (reject < review)
        {
            throw new InvalidOperationException(
                "The 'rejectScore' setting must not be lower than the 'reviewScore' setting.");
        }

        return new FraudLabsProSettings(apiKey, new ScoreThresholds(review, reject));
    }

    /// <summary>
    /// Reads a threshold, treating an absent entry as the default and rejecting one that is not a whole number in
    /// range.
    /// </summary>
    /// <param name="configuration">The plugin's configuration.</param>
    /// <param name="key">The setting to read.</param>
    /// <param name="fallback">The value to use when the setting is absent or blank.</param>
    /// <returns>The threshold.</returns>
    /// <exception cref="InvalidOperationException">The value is not a whole number from 1 to 100.</exception>
    private static int ReadScore(IConfiguration configuration, string key, int fallback)
    {
        string? raw = configuration[SettingKeys.PathOf(key)];
        // An absent, empty or whitespace-only entry all fall back to the default rather than
        // failing.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // After trimming only digits parse: "050" gives 50, while "+50", "50.0" and "5,0" throw.
        if (!int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int score)
            || score is < ScoreThresholds.MinScore or > ScoreThresholds.MaxScore)
        {
            throw new InvalidOperationException(
                $"The '{key}' setting must be a whole number from 1 to 100.");
        }

        return score;
    }

    /// <summary>Whether a character appears in a key both the host and FraudLabs Pro can represent.</summary>
    /// <param name="character">The character in question.</param>
    /// <returns><see langword="true"/> for a printable, non-whitespace character.</returns>
    private static bool IsVisibleAscii(char character) => character is > ' ' and <= '~';
}
