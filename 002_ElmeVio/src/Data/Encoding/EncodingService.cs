/*
 * Checks and builds magnetic-stripe track text from templates whose {Title} tokens stand for
 * spreadsheet columns, manual text entries or the separators "^" and "=".
 * ValidateAndPopulateEncodingDataAsync loads the spreadsheet and collects each track's separators.
 * It then runs ValidateEncodingData, which passes each track through ValidateTrack: token check,
 * per-row resolution in ProcessTemplateForAllRows, then character and length checks in
 * ValidateTrackData. The outcome is written back onto the EncodingData.
 * GetEncodingValidationErrors later turns those stored errors into per-row JSON. The
 * GetEncodingOptions methods resolve templates into card text, and FormatTrack adds each track's
 * start and end characters.
 */
using log4net;
using ElmeVio.Data.Spreadsheets;
using MagSharp.Enums;
using MagSharp.Models;
using MagSharp.Encoding;
using System.Text.RegularExpressions;
using ElmeVio.Resources;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System;

namespace ElmeVio.Data.Encoding
{
    public class EncodingService
    {
        /// <summary>
        /// Group 1 is the text between a brace pair, with no closing brace inside, so "{Name}^{Id}"
        /// yields the tokens "Name" and "Id".
        /// </summary>
        private static readonly Regex TokenRegex = new(@"\{([^\}]+)\}", RegexOptions.Compiled);
        private static readonly ILog log = LogManager.GetLogger(typeof(EncodingService));
        /// <summary>
        /// Per-track allowed characters and length limit. ValidateTrack indexes this table
        /// directly, so any track number it receives must be one of these three keys.
        /// </summary>
        private static readonly Dictionary<EncodingConstants.TrackNumber, (string Characters, int MaxCharacters)> TrackConfig = new()
        {
            { EncodingConstants.TrackNumber.Track1, (MagTrackValidator.Track1UserInputValidChars, MagTrackValidator.Track1MaxChars) },
            { EncodingConstants.TrackNumber.Track2, (MagTrackValidator.Track2UserInputValidChars, MagTrackValidator.Track2MaxChars) },
            { EncodingConstants.TrackNumber.Track3, (MagTrackValidator.Track3UserInputValidChars, MagTrackValidator.Track3MaxChars) }
        };

        /// <summary>
        /// Inputs for one ValidateTrack call, built per track by ValidateEncodingData.
        /// </summary>
        public class TrackValidationContext
        {
            public string Template { get; set; } = string.Empty;
            public List<string> Titles { get; set; } = new();
            public List<string> ManualTextEntries { get; set; } = new();
            public SpreadsheetDataModel? Spreadsheet { get; set; }
            public EncodingConstants.TrackNumber TrackNumber { get; set; }
            public HashSet<string> ValidSeparators { get; set; } = new();
        }

        /// <summary>
        /// RowIndex is -1 for errors that belong to the template rather than a row;
        /// ExtractRowValidationErrors drops those. TrackNumber holds the enum cast to int.
        /// </summary>
        public class TrackValidationError
        {
            public int RowIndex { get; set; }
            public int TrackNumber { get; set; }
            public string ErrorCode { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }

        public class EncodingValidationResult
        {
            public bool IsSuccess { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<TrackValidationError> Errors { get; set; } = new();
        }

        /// <summary>
        /// Track keys are mapped by their last character, and only titles exactly "^" or "=" count
        /// as separators. For example, "track2" with titles ["Id", "=", "Exp"] gives Track2 →
        /// {"="}. Keys ending in none of 1–3 map to the enum's default value, and a later key that
        /// maps to the same track replaces the earlier set.
        /// </summary>
        public static Dictionary<EncodingConstants.TrackNumber, HashSet<string>> BuildValidSeparatorsFromEncodingData(EncodingData encodingData)
        {
            var result = new Dictionary<EncodingConstants.TrackNumber, HashSet<string>>();

            foreach (var track in encodingData.Tracks)
            {
                var trackKey = track.Key;
                EncodingConstants.TrackNumber trackNumber;

                if (trackKey.EndsWith("1"))
                    trackNumber = EncodingConstants.TrackNumber.Track1;
                else if (trackKey.EndsWith("2"))
                    trackNumber = EncodingConstants.TrackNumber.Track2;
                else if (trackKey.EndsWith("3"))
                    trackNumber = EncodingConstants.TrackNumber.Track3;
                else
                    trackNumber = default;

                var separators = new HashSet<string>(
                    track.Value.Titles.Where(title => title == "^" || title == "=")
                );

                result[trackNumber] = separators;
            }

            return result;
        }

        /// <summary>
        /// Validates every track and folds the per-track errors into one result with a success flag
        /// and a localized message.
        /// </summary>
        public static EncodingValidationResult ValidateEncodingData(
            EncodingData encodingData,
            SpreadsheetDataModel? spreadsheetData,
            Dictionary<EncodingConstants.TrackNumber, HashSet<string>> validSeparators)
        {
            var errors = new List<TrackValidationError>();

            // Missing or empty track data fails at once with an empty error list.
            if (encodingData == null || encodingData.Tracks == null || encodingData.Tracks.Count == 0)
                return new EncodingValidationResult
                {
                    IsSuccess = false,
                    Message = Localizations.NoDataToValidate,
                    Errors = new List<TrackValidationError>()
                };

            foreach (var trackPair in encodingData.Tracks)
            {
                // Uses the same suffix rule as BuildValidSeparatorsFromEncodingData, so the keys
                // of validSeparators line up with these track numbers.
                var trackNumber = trackPair.Key.EndsWith("1") ? EncodingConstants.TrackNumber.Track1 :
                         trackPair.Key.EndsWith("2") ? EncodingConstants.TrackNumber.Track2 :
                         trackPair.Key.EndsWith("3") ? EncodingConstants.TrackNumber.Track3 :
                         default(EncodingConstants.TrackNumber);

                // Skips tracks with no TrackConfig entry, because ValidateTrack would throw a
                // KeyNotFoundException looking them up.
                if (!TrackConfig.ContainsKey(trackNumber)) continue;
                // The separator set is copied per track, so the validation steps never share the
                // caller's set.
                var context = new TrackValidationContext
                {
                    Template = trackPair.Value.Template,
                    Titles = trackPair.Value.Titles,
                    ManualTextEntries = encodingData.ManualTextEntries,
                    Spreadsheet = spreadsheetData,
                    TrackNumber = trackNumber,
                    ValidSeparators = validSeparators.ContainsKey(trackNumber) ? new HashSet<string>(validSeparators[trackNumber]) : new HashSet<string>()
                };
                errors.AddRange(ValidateTrack(context));
            }

            // Tells apart "nothing to validate" and "valid": errors only arise from non-blank
            // templates, so zero errors alone does not prove anything was checked.
            bool anyTemplate = encodingData.Tracks.Values.Any(t => !string.IsNullOrWhiteSpace(t.Template));
            bool isSuccess;
            string message;
            // Three outcomes. No errors with a template gives success. No errors and every
            // template blank gives failure with NoDataToValidate. Any error gives failure with the
            // error count.
            if (errors.Count == 0 && anyTemplate)
            {
                isSuccess = true;
                message = Localizations.AllTrackDataIsValid;
            }
            else if (errors.Count == 0 && !anyTemplate)
            {
                isSuccess = false;
                message = Localizations.NoDataToValidate;
            }
            else
            {
                isSuccess = false;
                message = string.Format(Localizations.FoundValidationErrors, errors.Count);
            }

            return new EncodingValidationResult { IsSuccess = isSuccess, Message = message, Errors = errors };
        }

        /// <summary>
        /// Returns no errors for a blank template. It stops after a token error, and otherwise
        /// checks either every spreadsheet row or, with no rows, the manual text and separators
        /// alone.
        /// </summary>
        public static List<TrackValidationError> ValidateTrack(TrackValidationContext ctx)
        {
            var errors = new List<TrackValidationError>();

            // The lookup comes before the blank-template check, so a track missing from
            // TrackConfig throws even when its template is empty.
            var (validChars, maxChars) = TrackConfig[ctx.TrackNumber];
            if (string.IsNullOrWhiteSpace(ctx.Template))
                return errors;
            // Any unknown token yields one template-level FormatError listing every unknown token
            // in braces, and the track's data is not checked further. For example, template
            // "{Name}{Foo}" with titles ["Name"] reports "{Foo}".
            var invalidTokens = GetInvalidTokens(ctx.Template, ctx.Titles);
            if (invalidTokens.Any())
            {
                errors.Add(new TrackValidationError
                {
                    RowIndex = -1,
                    TrackNumber = (int)ctx.TrackNumber,
                    ErrorCode = "FormatError",
                    Message = $"{Localizations.EncodingFormatError} {string.Join(", ", invalidTokens.Select(t => "{" + t + "}"))}"
                });
                return errors;
            }

            // With spreadsheet rows, each row is resolved into its own string. Index i of the
            // resolved list is row i, which ValidateTrackData reports as RowIndex.
            if (ctx.Spreadsheet?.Data != null && ctx.Spreadsheet.Data.Any())
            {
                var trackDataList = ProcessTemplateForAllRows(ctx.Template, ctx.Titles, ctx.Spreadsheet, ctx.ManualTextEntries, out var spreadsheetSeparatorRows);

                errors.AddRange(ValidateTrackData(trackDataList, validChars, maxChars, ctx.TrackNumber, spreadsheetSeparatorRows, ctx.ValidSeparators));
            }
            else
            {
                // With no rows, the manual entries and separators in the track's titles are joined
                // in title order and checked as one string. Titles ["ABC", "^", "Col"] with manual
                // entries ["ABC"] give "ABC^".
                if (ctx.ManualTextEntries != null && ctx.ManualTextEntries.Any())
                {
                    var manualTextValues = ctx.Titles
                        .Where(title => ctx.ManualTextEntries.Contains(title) || ctx.ValidSeparators.Contains(title))
                        .ToList();
                    var combinedManualText = string.Concat(manualTextValues);

                    if (manualTextValues.Count > 0)
                    {
                        errors.AddRange(ValidateTrackData(new List<string> { combinedManualText }, validChars, maxChars, ctx.TrackNumber, null, ctx.ValidSeparators));
                    }
                }
                else if (ctx.ValidSeparators.Count > 0)
                {
                    errors.AddRange(ValidateTrackData(ctx.ValidSeparators.ToList(), validChars, maxChars, ctx.TrackNumber, null, ctx.ValidSeparators));
                }
                else
                {
                    // Template-level error with an empty ErrorCode, so GetLocalizedErrorMessage
                    // would return that empty code unchanged.
                    errors.Add(new TrackValidationError
                    {
                        RowIndex = -1,
                        TrackNumber = (int)ctx.TrackNumber,
                        Message = Localizations.NoDataAvailableForValidation
                    });
                }
            }

            return errors;
        }

        /// <summary>
        /// Title matching ignores case, and a token used twice is reported twice. Template
        /// "{name}{X}{X}" with titles ["Name"] returns ["X", "X"].
        /// </summary>
        public static List<string> GetInvalidTokens(string template, List<string> selectedTitles)
        {
            var invalidTokens = new List<string>();
            foreach (Match m in TokenRegex.Matches(template))
            {
                var token = m.Groups[1].Value;
                if (!selectedTitles.Contains(token, StringComparer.OrdinalIgnoreCase))
                    invalidTokens.Add(token);
            }
            return invalidTokens;
        }

        /// <summary>
        /// Builds one resolved template string per spreadsheet row, in row order. The out set gets
        /// the index of every row where a mapped cell's trimmed value is exactly "^" or "=".
        /// </summary>
        public static List<string> ProcessTemplateForAllRows(
            string template,
            List<string> selectedTitles,
            SpreadsheetDataModel? loadedSpreadsheet,
            List<string> manualTextEntries,
            out HashSet<int> spreadsheetSeparatorRows)
        {
            spreadsheetSeparatorRows = new HashSet<int>();

            // With no data or no titles, the list is empty and the out set is empty too, since it
            // was assigned first.
            if (loadedSpreadsheet?.Data == null || !selectedTitles.Any())
                return new List<string>();

            int rowCount = loadedSpreadsheet.Data.Count;
            var trackDataList = new List<string>(rowCount);
            // Maps a title to a spreadsheet column key, ignoring case. It is built once, before
            // the row loop, so every row uses the same columns.
            var columnMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Separator and manual-text titles are inserted as literal text, so they never need a
            // column.
            foreach (var title in selectedTitles.Where(title => !IsSeparatorOrManualText(title, manualTextEntries)))
            {
                // An exact, case-insensitive title match wins. Failing that, the first column
                // whose title contains the token is used, so "Name" can map to a column titled
                // "Full Name". When nothing matches, FirstOrDefault gives a pair with a null key,
                // and the title stays unmapped.
                var match = loadedSpreadsheet.Titles.FirstOrDefault(x => x.Value.Equals(title, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(match.Key))
                {
                    columnMapping[title] = match.Key;
                    continue;
                }

                var altMatch = loadedSpreadsheet.Titles.FirstOrDefault(x => x.Value.Contains(title, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(altMatch.Key))
                    columnMapping[title] = altMatch.Key;
            }

            // Each row starts again from the raw template.
            for (int i = 0; i < rowCount; i++)
            {
                var row = loadedSpreadsheet.Data[i];
                var trackExample = template;

                foreach (var title in selectedTitles)
                {
                    string value;

                    if (IsSeparatorOrManualText(title, manualTextEntries))
                    {
                        value = title;
                    }
                    else if (columnMapping.TryGetValue(title, out var cellKey) && !string.IsNullOrEmpty(cellKey))
                    {
                        // A missing cell or a null value becomes an empty string, and whitespace
                        // around the value is trimmed.
                        value = row.GetValueOrDefault(cellKey)?.ToString()?.Trim() ?? string.Empty;

                        // Only the row index is recorded. ValidateTrackData turns it into a
                        // FormatError for that row.
                        if (value == "^" || value == "=")
                            spreadsheetSeparatorRows.Add(i);
                    }
                    else
                    {
                        // Unmapped titles are left out, so their "{Title}" token stays in this
                        // row's text and goes on to the character check.
                        continue;
                    }

                    // The value is taken as it is, not as a replacement pattern; braces are
                    // stripped as in the encoded text, so it cannot form a new token.
                    value = value.Replace("{", "").Replace("}", "");
                    // Replaces every occurrence, ignoring case: template "{name}-{NAME}" with
                    // title "Name" fills both. Regex.Escape keeps titles with regex metacharacters
                    // literal.
                    trackExample = Regex.Replace(trackExample, "\\{" + Regex.Escape(title) + "\\}", _ => value, RegexOptions.IgnoreCase);
                }

                trackDataList.Add(trackExample);
            }

            return trackDataList;
        }

        /// <summary>
        /// The list index is reported as RowIndex. One entry can yield both a FormatError and a
        /// LengthError.
        /// </summary>
        public static List<TrackValidationError> ValidateTrackData(
            List<string> trackDataList,
            string validChars,
            int maxCharacters,
            EncodingConstants.TrackNumber trackNumber,
            HashSet<int>? spreadsheetSeparatorRows = null,
            HashSet<string>? validSeparators = null)
        {
            var errors = new List<TrackValidationError>();

            for (int i = 0; i < trackDataList.Count; i++)
            {
                var trackData = trackDataList[i];

                // Blank entries are skipped, such as a row whose template resolved to whitespace
                // only.
                if (string.IsNullOrWhiteSpace(trackData))
                    continue;

                // A row with a separator cell gets a FormatError and skips the other checks.
                if (spreadsheetSeparatorRows != null && spreadsheetSeparatorRows.Contains(i))
                {
                    errors.Add(new TrackValidationError
                    {
                        RowIndex = i,
                        TrackNumber = (int)trackNumber,
                        ErrorCode = "FormatError",
                        Message = Localizations.EncodingValidationFormatError
                    });
                    continue;
                }

                // An entry that is exactly a separator is treated as valid.
                if (validSeparators != null && validSeparators.Contains(trackData))
                    continue;

                string processedData = trackData;
                // Separators are removed before the character check, so "1234=5678" with
                // separators {"="} is checked as "12345678".
                if (validSeparators != null && validSeparators.Count > 0)
                {
                    foreach (var separator in validSeparators)
                    {
                        processedData = processedData.Replace(separator, "");
                    }
                }

                // Track 1 is uppercased before checking, so lowercase letters are judged by their
                // uppercase form, matching what FormatTrack will write.
                var res = MagTrackValidator.ValidateUserInputData(
                    trackNumber == EncodingConstants.TrackNumber.Track1 ? processedData.ToUpperInvariant() : processedData,
                    validChars,
                    maxCharacters);

                if (res.HasFormatErrors)
                {
                    errors.Add(new TrackValidationError
                    {
                        RowIndex = i,
                        TrackNumber = (int)trackNumber,
                        ErrorCode = "FormatError",
                        Message = Localizations.EncodingValidationFormatError
                    });
                }

                // Length is measured on the text with separators still in it, in addition to the
                // validator's own length flag.
                if (trackData.Length > maxCharacters || res.HasLengthErrors)
                {
                    errors.Add(new TrackValidationError
                    {
                        RowIndex = i,
                        TrackNumber = (int)trackNumber,
                        ErrorCode = "LengthError",
                        Message = Localizations.EncodingValidationLengthError
                    });
                }
            }

            return errors;
        }

        /// <summary>
        /// Manual entries match by exact, case-sensitive equality. The two separator titles always
        /// count.
        /// </summary>
        public static bool IsSeparatorOrManualText(string title, List<string> manualTextEntries)
        {
            if (manualTextEntries.Contains(title))
                return true;

            if (title == "^" || title == "=")
                return true;

            return false;
        }

        /// <summary>
        /// Resolves each track's template with its tokens replaced by their own names, then formats
        /// the tracks. Returns null when there are no tracks or every track resolves blank.
        /// </summary>
        public static MagEncodingOptions? GetEncodingOptionsForSingleCard(EncodingData encodingData, Coercivity coercivity = default)
        {
            if (encodingData?.Tracks == null || !encodingData.Tracks.Any())
                return null;

            var track1 = string.Empty;
            var track2 = string.Empty;
            var track3 = string.Empty;

            // Looks up the keys "track1" to "track3" exactly. Any other track key is ignored here.
            if (encodingData.Tracks.TryGetValue("track1", out var t1))
                track1 = ResolveTrackForSingleCard(t1, isTrack1: true);

            if (encodingData.Tracks.TryGetValue("track2", out var t2))
                track2 = ResolveTrackForSingleCard(t2, isTrack1: false);

            if (encodingData.Tracks.TryGetValue("track3", out var t3))
                track3 = ResolveTrackForSingleCard(t3, isTrack1: false);

            if (string.IsNullOrWhiteSpace(track1) && string.IsNullOrWhiteSpace(track2) && string.IsNullOrWhiteSpace(track3))
                return null;

            // FormatTrack leaves blank tracks empty, so a track absent from the data gets no start
            // or end characters.
            var formattedTrack1 = FormatTrack(track1, MagTrackValidator.Track1StartChar, toUppercase: true);
            var formattedTrack2 = FormatTrack(track2, MagTrackValidator.Track2StartChar, toUppercase: false);
            var formattedTrack3 = FormatTrack(track3, MagTrackValidator.Track3StartChar, toUppercase: false);

            return new MagEncodingOptions
            {
                Track1 = formattedTrack1,
                Track2 = formattedTrack2,
                Track3 = formattedTrack3,
                Coercivity = coercivity
            };
        }

        /// <summary>
        /// Same flow as GetEncodingOptionsForSingleCard, but each token is filled from one
        /// spreadsheet row's values. A null row returns null.
        /// </summary>
        public static MagEncodingOptions? GetEncodingOptionsForRow(
            EncodingData encodingData,
            Dictionary<string, object> rowData,
            Coercivity coercivity = default)
        {
            if (encodingData?.Tracks == null || !encodingData.Tracks.Any() || rowData == null)
                return null;

            var track1 = string.Empty;
            var track2 = string.Empty;
            var track3 = string.Empty;

            if (encodingData.Tracks.TryGetValue("track1", out var t1))
                track1 = ResolveTrackFromRow(t1, rowData, encodingData.ManualTextEntries, isTrack1: true);

            if (encodingData.Tracks.TryGetValue("track2", out var t2))
                track2 = ResolveTrackFromRow(t2, rowData, encodingData.ManualTextEntries, isTrack1: false);

            if (encodingData.Tracks.TryGetValue("track3", out var t3))
                track3 = ResolveTrackFromRow(t3, rowData, encodingData.ManualTextEntries, isTrack1: false);

            if (string.IsNullOrWhiteSpace(track1) && string.IsNullOrWhiteSpace(track2) && string.IsNullOrWhiteSpace(track3))
                return null;

            var formattedTrack1 = FormatTrack(track1, MagTrackValidator.Track1StartChar, toUppercase: true);
            var formattedTrack2 = FormatTrack(track2, MagTrackValidator.Track2StartChar, toUppercase: false);
            var formattedTrack3 = FormatTrack(track3, MagTrackValidator.Track3StartChar, toUppercase: false);

            return new MagEncodingOptions
            {
                Track1 = formattedTrack1,
                Track2 = formattedTrack2,
                Track3 = formattedTrack3,
                Coercivity = coercivity
            };
        }

        /// <summary>
        /// Template "{abc}^{123}" becomes "abc^123", and for track 1 "ABC^123". A blank template
        /// gives an empty string.
        /// </summary>
        private static string ResolveTrackForSingleCard(TrackData trackData, bool isTrack1)
        {
            var template = trackData.Template;
            if (string.IsNullOrWhiteSpace(template))
                return string.Empty;

            // Replace each token with its own name
            var resolved = TokenRegex.Replace(template, match => match.Groups[1].Value);

            // Strip any remaining braces
            resolved = resolved.Replace("{", "").Replace("}", "");

            // For single card, track 1 must be uppercase
            if (isTrack1 && !string.IsNullOrEmpty(resolved))
                resolved = resolved.ToUpperInvariant();

            return resolved;
        }

        /// <summary>
        /// Fills each of the track's titles from the row, or with itself for manual text and
        /// separators. Any token left over is then removed.
        /// </summary>
        private static string ResolveTrackFromRow(
            TrackData trackData,
            Dictionary<string, object> rowData,
            List<string> manualTextEntries,
            bool isTrack1)
        {
            var template = trackData.Template;
            if (string.IsNullOrWhiteSpace(template))
                return string.Empty;

            var resolved = template;
            foreach (var title in trackData.Titles)
            {
                string value;

                // Uses the same rule as IsSeparatorOrManualText, written inline.
                if (manualTextEntries.Contains(title) || title == "^" || title == "=")
                {
                    value = title;
                }
                else
                {
                    // Find the row key matching the title, ignoring case.
                    var key = rowData.Keys.FirstOrDefault(k => k.Equals(title, StringComparison.OrdinalIgnoreCase));
                    // Row keys are matched to titles ignoring case. Only an exact key match is
                    // used here, with no substring fallback as in ProcessTemplateForAllRows.
                    if (!string.IsNullOrEmpty(key) && rowData.ContainsKey(key))
                    {
                        value = rowData[key]?.ToString()?.Trim() ?? string.Empty;
                        // A cell holding just "^" or "=" is written as empty text here, where
                        // validation reports such a row as a FormatError.
                        if (value == "^" || value == "=")
                            value = string.Empty;

                        if (isTrack1 && !string.IsNullOrEmpty(value))
                            value = value.ToUpperInvariant();
                    }
                    else
                    {
                        // A title with no row column resolves to empty, so its token disappears
                        // from the output.
                        value = string.Empty;
                    }
                }

                value = value.Replace("{", "").Replace("}", "");
                // The evaluator lambda inserts the value literally. The IgnoreCase option lets
                // "{NAME}" in the template take the value of title "Name".
                resolved = Regex.Replace(resolved, "\\{" + Regex.Escape(title) + "\\}", _ => value, RegexOptions.IgnoreCase);
            }

            // Removes tokens whose names were not in the track's titles. "{Name}{Unknown}" with
            // only "Name" set to "ABC" becomes "ABC".
            resolved = TokenRegex.Replace(resolved, "");
            return resolved;
        }

        /// <summary>
        /// Trims, optionally uppercases, then adds the start and end characters only where they are
        /// missing, so formatting an already formatted track leaves it unchanged. Blank input
        /// returns empty, with no characters added.
        /// </summary>
        public static string FormatTrack(string track, char startChar, bool toUppercase)
        {
            if (string.IsNullOrWhiteSpace(track))
                return string.Empty;

            var formatted = track.Trim();

            if (toUppercase)
                formatted = formatted.ToUpperInvariant();

            if (!formatted.StartsWith(startChar))
                formatted = startChar + formatted;

            if (!formatted.EndsWith(MagTrackValidator.TrackEndChar))
                formatted += MagTrackValidator.TrackEndChar;

            return formatted;
        }

        /// <summary>
        /// "LengthError" maps to the track-limit text. Any other code, including an empty one, is
        /// returned unchanged.
        /// </summary>
        public static string GetLocalizedErrorMessage(string errorCode)
        {
            return errorCode switch
            {
                "FormatError" => Localizations.EncodingFormatError,
                "LengthError" => Localizations.EncodingTrackLimit,
                _ => errorCode
            };
        }

        /// <summary>
        /// Groups row-level errors by row index, then by track number. Errors with a negative
        /// RowIndex are dropped.
        /// </summary>
        public static Dictionary<int, Dictionary<int, string>> ExtractRowValidationErrors(
            List<TrackValidationError> validationErrors,
            int rowCount)
        {
            var result = new Dictionary<int, Dictionary<int, string>>();

            foreach (var error in validationErrors)
            {
                if (error.RowIndex >= 0)
                {
                    if (!result.TryGetValue(error.RowIndex, out var rowErrors))
                    {
                        rowErrors = new Dictionary<int, string>();
                        result[error.RowIndex] = rowErrors;
                    }

                    var localizedMessage = GetLocalizedErrorMessage(error.ErrorCode);
                    if (!rowErrors.ContainsKey(error.TrackNumber))
                    {
                        rowErrors[error.TrackNumber] = localizedMessage;
                    }
                    else
                    {
                        // A second error for the same row and track is appended on a new line, and
                        // duplicates are removed. Two FormatErrors on row 3, track 1 leave a
                        // single line.
                        var existing = rowErrors[error.TrackNumber].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                        existing.Add(localizedMessage);
                        rowErrors[error.TrackNumber] = string.Join("\n", existing.Distinct());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns JSON such as {"row_3": {"trackIndices": [...], "errorMessage": "...", "cols":
        /// {...}}}. It returns "{}" when there are no errors, no spreadsheet data, or an exception
        /// occurs.
        /// </summary>
        public static string GetEncodingValidationErrors(EncodingData encodingData, Spreadsheet? spreadsheet)
        {
            try
            {
                if (encodingData?.ValidationErrors == null || encodingData.ValidationErrors.Count == 0)
                    return "{}";

                var validationErrors = new Dictionary<string, object>();
                var spreadsheetData = spreadsheet?.GetDataModel();
                // Without spreadsheet data, nothing is added and the result serializes to "{}".
                if (spreadsheetData?.Data != null)
                {
                    var rowCount = spreadsheetData.Data.Count;
                    var errorsByRow = ExtractRowValidationErrors(encodingData.ValidationErrors, rowCount);

                    // Error rows outside the range 0 to rowCount - 1 are never looked up.
                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        if (errorsByRow.TryGetValue(rowIndex, out var trackErrors) && trackErrors.Count > 0)
                        {
                            var errorCols = new Dictionary<string, string>();

                            foreach (var (key, errorText) in trackErrors)
                            {
                                var trackEnum = (EncodingConstants.TrackNumber)key;
                                // Turns "track1" into "Track1" so Enum.TryParse can match the enum
                                // member name, then collects the titles of the track that has this
                                // error.
                                var titles = encodingData?.Tracks?
                                    .Where(kvp =>
                                        Enum.TryParse<EncodingConstants.TrackNumber>(kvp.Key.Replace("track", "Track"), out var trackNum) &&
                                        trackNum == trackEnum)
                                    .SelectMany(kvp => kvp.Value.Titles)
                                    .ToList() ?? new List<string>();

                                var anyMatched = false;
                                foreach (var title in titles)
                                {
                                    // Column titles here are compared exactly and
                                    // case-sensitively. The error text goes under the column key,
                                    // and a later track using the same column replaces it.
                                    var entry = spreadsheetData.Titles.FirstOrDefault(x => x.Value == title);
                                    if (!string.IsNullOrEmpty(entry.Key))
                                    {
                                        errorCols[entry.Key] = errorText;
                                        anyMatched = true;
                                    }
                                }

                                // When none of the track's titles is a spreadsheet column, for
                                // example when it has only manual text, the error is attached to
                                // the whole row under "__row__".
                                if (!anyMatched)
                                {
                                    errorCols["__row__"] = errorText;
                                }
                            }

                            var trackIndices = trackErrors.Keys.ToArray();
                            // Messages from all erroneous tracks of the row are joined with
                            // newlines.
                            var errorMessage = string.Join("\n", trackErrors.Values);
                            // The anonymous object's property names become the JSON property
                            // names.
                            validationErrors[$"row_{rowIndex}"] = new { trackIndices, errorMessage, cols = errorCols };
                        }
                    }
                }

                return JsonSerializer.Serialize(validationErrors);
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields an empty JSON object, so callers never see an
                // exception from here.
                log.Error("Error getting encoding validation errors", ex);
                return "{}";
            }
        }

        /// <summary>
        /// Runs the whole validation and stores the success flag, message and errors on
        /// encodingData. GetEncodingValidationErrors reads those stored errors later.
        /// </summary>
        public static async Task ValidateAndPopulateEncodingDataAsync(
            EncodingData encodingData,
            SpreadsheetLayout? spreadsheetLayout,
            SpreadsheetService? spreadsheetService)
        {
            if (encodingData == null)
                return;

            SpreadsheetDataModel? spreadsheetData = null;

            // If there is no layout or its file does not exist, validation runs without
            // spreadsheet data, using the manual text and separator branch of ValidateTrack.
            if (spreadsheetLayout != null && File.Exists(spreadsheetLayout.Path))
            {
                spreadsheetData = await SpreadsheetService.LoadSpreadsheetAsync(spreadsheetLayout.Path);
            }

            var validSeparators = BuildValidSeparatorsFromEncodingData(encodingData);
            var validationResult = ValidateEncodingData(encodingData, spreadsheetData, validSeparators);
            // The three fields are overwritten together, so earlier errors never remain beside a
            // new result.
            encodingData.ValidationSuccess = validationResult.IsSuccess;
            encodingData.ValidationMessage = validationResult.Message;
            encodingData.ValidationErrors = validationResult.Errors;
        }
    }
}
