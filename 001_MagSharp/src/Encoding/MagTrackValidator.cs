namespace MagSharp.Encoding;

/// <summary>
/// Validates magnetic stripe track data according to ISO 7811/ISO 7813 standards.
/// </summary>
public static class MagTrackValidator
{
    /// <summary>
    /// Valid characters allowed in track 1.
    /// </summary>
    public const string Track1ValidChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890%?^";

    /// <summary>
    /// Valid characters allowed in track 2.
    /// </summary>
    public const string Track2ValidChars = "1234567890;?=";

    /// <summary>
    /// Valid characters allowed in track 3.
    /// </summary>
    public const string Track3ValidChars = "1234567890;?=";

    /// <summary>
    /// Valid characters allowed in track 1 user input.
    /// </summary>
    public const string Track1UserInputValidChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890";

    /// <summary>
    /// Valid characters allowed in track 2 user input.
    /// </summary>
    public const string Track2UserInputValidChars = "1234567890";

    /// <summary>
    /// Valid characters allowed in track 3 user input.
    /// </summary>
    public const string Track3UserInputValidChars = "1234567890";

    /// <summary>
    /// Maximum number of characters allowed in track 1 (excluding start and end sentinels).
    /// </summary>
    public const int Track1MaxChars = 76;

    /// <summary>
    /// Maximum number of characters allowed in track 2 (excluding start and end sentinels).
    /// </summary>
    public const int Track2MaxChars = 37;

    /// <summary>
    /// Maximum number of characters allowed in track 3 (excluding start and end sentinels).
    /// </summary>
    public const int Track3MaxChars = 104;

    /// <summary>
    /// Track 1 start sentinel character.
    /// </summary>
    public const char Track1StartChar = '%';

    /// <summary>
    /// Track 2 start sentinel character.
    /// </summary>
    public const char Track2StartChar = ';';

    /// <summary>
    /// Track 3 start sentinel character.
    /// </summary>
    public const char Track3StartChar = ';';

    /// <summary>
    /// Common end sentinel character for all tracks.
    /// </summary>
    public const char TrackEndChar = '?';

    /// <summary>
    /// Forbidden characters that should not be used by end users.
    /// </summary>
    public const string ForbiddenUserInputChars = "%;?^=";

    /// <summary>
    /// Validates a complete track string including sentinels.
    /// </summary>
    /// <param name="track">The track string to validate.</param>
    /// <param name="start">Expected start sentinel character.</param>
    /// <param name="end">Expected end sentinel character.</param>
    /// <param name="validChars">String containing valid characters for the track.</param>
    /// <param name="maxCharacters">Maximum number of characters allowed (excluding sentinels).</param>
    /// <exception cref="ArgumentException">Thrown when validation fails.</exception>
    public static void ValidateTrack(string track, char start, char end, string validChars, int maxCharacters)
    {
        // A null or empty track passes, and EncodeMagTrack then encodes nothing for it.
        if (string.IsNullOrEmpty(track))
        {
            return;
        }

        // Checks run in order and the first failure throws. A track with wrong sentinels therefore
        // never has its length or characters reported.
        if (track[0] != start || track[^1] != end)
        {
            throw new ArgumentException($"Track must start with '{start}' and end with '{end}'.");
        }

        // Only characters between the sentinels count. On track 2, ';' plus 37 digits plus '?' (39
        // chars) passes, and one more digit fails.
        if (track.Length - 2 > maxCharacters)
        {
            throw new ArgumentException($"Track data exceeds maximum length of {maxCharacters} characters (excluding sentinels).");
        }

        // Every distinct bad character is collected so one exception reports them all. The test is
        // case-sensitive, and the sentinels are checked here too, so each must also appear in
        // validChars.
        var invalidChars = new HashSet<char>();

        foreach (var c in track)
        {
            if (!validChars.Contains(c))
            {
                invalidChars.Add(c);
            }
        }

        if (invalidChars.Count > 0)
        {
            var charList = string.Join(", ", invalidChars.Select(c => $"'{c}'"));
            var isPlural = invalidChars.Count > 1;
            throw new ArgumentException($"Invalid character{(isPlural ? "s" : "")} {charList} in track. Valid characters are: {validChars}");
        }
    }

    /// <summary>
    /// Validates track data only (without sentinels).
    /// </summary>
    /// <param name="trackData">The track data to validate (without sentinels).</param>
    /// <param name="validChars">String containing valid characters for the track.</param>
    /// <param name="maxCharacters">Maximum number of characters allowed.</param>
    /// <exception cref="ArgumentException">Thrown when validation fails.</exception>
    public static void ValidateTrackDataOnly(string trackData, string validChars, int maxCharacters)
    {
        // No sentinels are expected here, so maxCharacters applies to the whole string.
        if (string.IsNullOrEmpty(trackData))
        {
            return;
        }

        if (trackData.Length > maxCharacters)
        {
            throw new ArgumentException($"Track data exceeds maximum length of {maxCharacters} characters (excluding sentinels).");
        }

        var invalidChars = new HashSet<char>();

        foreach (var c in trackData)
        {
            if (!validChars.Contains(c))
            {
                invalidChars.Add(c);
            }
        }

        if (invalidChars.Count > 0)
        {
            var charList = string.Join(", ", invalidChars.Select(c => $"'{c}'"));
            var isPlural = invalidChars.Count > 1;
            throw new ArgumentException($"Invalid character{(isPlural ? "s" : "")} {charList} in track data. Valid characters are: {validChars}");
        }
    }

    /// <summary>
    /// Validates user input data with comprehensive error reporting.
    /// </summary>
    /// <param name="userData">The user input data to validate.</param>
    /// <param name="userValidChars">String containing valid user input characters.</param>
    /// <param name="maxCharacters">Maximum number of characters allowed.</param>
    /// <returns>Validation result with detailed information.</returns>
    public static TrackValidationResult ValidateUserInputData(string userData, string userValidChars, int maxCharacters)
    {
        // Empty input is valid, with no flags set and an empty InvalidCharacters list.
        if (string.IsNullOrEmpty(userData))
        {
            return new TrackValidationResult { IsValid = true };
        }

        var hasLengthErrors = false;
        var hasFormatErrors = false;
        var invalidChars = new HashSet<char>();
        // Input and allowed set are both upper-cased, so lowercase letters pass. InvalidCharacters
        // therefore holds the upper-cased forms.
        var upperUserData = userData.ToUpperInvariant();
        var upperValidChars = userValidChars.ToUpperInvariant();

        // Length and characters are both checked without stopping early, so a result can carry
        // both flags at once.
        if (userData.Length > maxCharacters)
        {
            hasLengthErrors = true;
        }

        foreach (var c in upperUserData)
        {
            if (!upperValidChars.Contains(c))
            {
                invalidChars.Add(c);
            }
        }

        if (invalidChars.Count > 0)
        {
            hasFormatErrors = true;
        }

        return new TrackValidationResult
        {
            IsValid = !hasLengthErrors && !hasFormatErrors,
            HasFormatErrors = hasFormatErrors,
            HasLengthErrors = hasLengthErrors,
            InvalidCharacters = invalidChars.ToList()
        };
    }
}

/// <summary>
/// Result of track validation containing detailed information about validation errors.
/// </summary>
public class TrackValidationResult
{
    /// <summary>
    /// Gets a value indicating whether the validation passed.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Gets a value indicating whether the validation failed due to format errors.
    /// </summary>
    public bool HasFormatErrors { get; init; }

    /// <summary>
    /// Gets a value indicating whether the validation failed due to length errors.
    /// </summary>
    public bool HasLengthErrors { get; init; }

    /// <summary>
    /// Gets a detailed format error message if format errors occurred.
    /// </summary>
    public string? FormatError { get; init; }

    /// <summary>
    /// Gets a detailed length error message if length errors occurred.
    /// </summary>
    public string? LengthError { get; init; }

    /// <summary>
    /// Gets all error messages combined.
    /// </summary>
    public IReadOnlyList<string> AllErrors => GetAllErrors();

    /// <summary>
    /// Gets the invalid characters found during validation.
    /// </summary>
    public IReadOnlyList<char> InvalidCharacters { get; init; } = new List<char>();

    /// <summary>
    /// The format message comes first, then the length message. Null or empty messages are left
    /// out.
    /// </summary>
    private List<string> GetAllErrors()
    {
        var errors = new List<string>();

        if (!string.IsNullOrEmpty(FormatError))
            errors.Add(FormatError);

        if (!string.IsNullOrEmpty(LengthError))
            errors.Add(LengthError);

        return errors;
    }
}
