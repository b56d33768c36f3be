/*
 * Edits how spreadsheet columns, manual text entries and separator characters are mapped onto
 * three tracks, validates the result and returns it when the dialog closes. Each track keeps three
 * things in step: an ordered title list, a template string of brace-wrapped tokens, and a preview
 * mapping that pairs a " + "-joined header with per-row combined values. Selection handlers append
 * to all three, while removal handlers rebuild the template and mapping from the remaining titles.
 * When parameters are set, the state is reset, the spreadsheet is loaded and any existing encoding
 * data is replayed. On close, validation runs first if any track has titles, and the parent
 * receives null, the original data or a fresh snapshot.
 */
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Logging;
using ElmeVio.APIServices;
using ElmeVio.Pages.Cards;
using ElmeVio.Resources;
using MagSharp.Encoding;
using Microsoft.AspNetCore.Components;

namespace ElmeVio.Components.Dialogs {

    public partial class EncodingDialog : ComponentBase {

        // Constants for CSS classes
        private const string CssClassTrackTitleBadge = "track-title-badge";
        private const string CssClassManualBadge = "manual-badge";
        private const string CssClassWithScroll = "with-scroll";
        /// <summary>
        /// Default encoding type, restored by Reset; IsDialogEmpty counts any other type as
        /// content.
        /// </summary>
        private const string EncodingTypeMagStripe = "magstripe (iso)";

        // Spreadsheet constants
        private const string SpreadsheetColumnTypeImage = "PlaceholderImage";
        /// <summary>
        /// With 11 or more combined buttons the container gets the scroll class; with 10 it gets
        /// none.
        /// </summary>
        private const int ScrollThreshold = 11; // Number of buttons before enabling scroll
        /// <summary>
        /// Assigned in OnInitialized and used only by the error path of LoadEncodingData.
        /// </summary>
        private log4net.ILog logger;

        // User selections
        private string selectedSpreadsheet = string.Empty;
        private string selectedEncodingType = EncodingTypeMagStripe;
        /// <summary>
        /// Template per track, such as "{Name}{^}", built by InsertTokenIntoTrack or regenerated by
        /// RebuildTrackMapping from trackTitles; all three keys are seeded so the indexers below
        /// never miss.
        /// </summary>
        private readonly Dictionary<EncodingConstants.TrackNumber, string> trackData = new() {
            { EncodingConstants.TrackNumber.Track1, string.Empty },
            { EncodingConstants.TrackNumber.Track2, string.Empty },
            { EncodingConstants.TrackNumber.Track3, string.Empty }
        };

        // Stores column header + data for each track (e.g., "Track1 (ModuleCode 1200 + MemberNumber)")
        private readonly Dictionary<EncodingConstants.TrackNumber, (string Header, List<string> ColumnData)> trackMappings = [];
        /// <summary>
        /// Ordered titles per track, duplicates allowed; RebuildTrackMapping treats this list as
        /// the one source from which the template and mapping are regenerated.
        /// </summary>
        private readonly Dictionary<EncodingConstants.TrackNumber, List<string>> trackTitles = new() {
            { EncodingConstants.TrackNumber.Track1, new List<string>() },
            { EncodingConstants.TrackNumber.Track2, new List<string>() },
            { EncodingConstants.TrackNumber.Track3, new List<string>() }
        };
        /// <summary>
        /// Separators used on each track, passed to EncodingService.ValidateTrack; a set, so adding
        /// "^" twice stores it once even though trackTitles holds both uses.
        /// </summary>
        private readonly Dictionary<EncodingConstants.TrackNumber, HashSet<string>> validSeparators = new() {
            { EncodingConstants.TrackNumber.Track1, new HashSet<string>() },
            { EncodingConstants.TrackNumber.Track2, new HashSet<string>() },
            { EncodingConstants.TrackNumber.Track3, new HashSet<string>() }
        };
        private string manualTextInput = string.Empty;
        /// <summary>
        /// Manual entries are stored upper-cased by AddManualText and offered as selectable buttons
        /// alongside spreadsheet columns.
        /// </summary>
        private readonly List<string> manualTextEntries = [];
        /// <summary>
        /// Null when no spreadsheet is selected; GetColumnData then yields empty lists.
        /// </summary>
        private SpreadsheetDataModel? loadedSpreadsheet;
        /// <summary>
        /// Set to true only by ValidateTracks; ClearValidationState leaves it as it is.
        /// </summary>
        private bool isValidationSuccess = false;
        private bool isValidating = false; // Track if validation is in progress
        private string? validationMessage;
        private List<EncodingService.TrackValidationError> validationErrors = [];
        /// <summary>
        /// Only the presence of a key matters for the icons; the value is the localized format
        /// message.
        /// </summary>
        private readonly Dictionary<EncodingConstants.TrackNumber, string> trackFormatErrors = [];
        private readonly Dictionary<EncodingConstants.TrackNumber, string> trackLengthErrors = [];
        private bool showWarningConfirmation = false; // Show confirmation overlay
        /// <summary>
        /// Snapshot used by HasDataChanged and GetEncodingDataForSave; null means the dialog
        /// started empty.
        /// </summary>
        private EncodingData? originalEncodingData; // Store original data to detect changes

        // Inject analytics service using Blazor's inject directive
        [Inject]
        public AnalyticsService? AnalyticsService { get; set; }
        protected override void OnInitialized()
        {
            // The logger has to exist before LoadEncodingData can log a failure.
            logger = this.GetLogger();
        }
        [Parameter]
        public EncodingData? ExistingEncodingData { get; set; }

        [Parameter]
        public RecentSpreadsheetEntry? SpreadsheetEntry { get; set; }

        [Parameter]
        public EventCallback<EncodingData?> OnClose { get; set; }

        /// <summary>
        /// Runs on every parameter update, so the dialog is rebuilt from the parameters and any
        /// unsaved edits are discarded.
        /// </summary>
        protected override async Task OnParametersSetAsync() {
            await base.OnParametersSetAsync();
            Reset();
            // The spreadsheet is loaded before existing data is replayed so that GetColumnData can
            // resolve column titles into row values.
            if (SpreadsheetEntry != null) {
                selectedSpreadsheet = SpreadsheetEntry.Path;
                await LoadSelectedSpreadsheetAsync(preserveTracks: false, preserveValidation: false);
            }
            // Ensure spreadsheet is loaded before loading encoding data if data exists
            if (loadedSpreadsheet == null && ExistingEncodingData?.ManualTextEntries.Count == 0 && ExistingEncodingData != null) {
                Reset();
            } else if (ExistingEncodingData != null) {
                originalEncodingData = ExistingEncodingData;
                await LoadEncodingData(ExistingEncodingData);
            }
        }

        // Resets the component to its initial state
        private void Reset() {
            // Also clears originalEncodingData, so after a reset GetEncodingDataForSave treats the
            // dialog as new.
            selectedSpreadsheet = string.Empty;
            selectedEncodingType = EncodingTypeMagStripe;
            manualTextEntries.Clear();
            manualTextInput = string.Empty;
            loadedSpreadsheet = null;
            originalEncodingData = null; // Clear original data when resetting
            ClearTracks();
            ClearValidationState();
        }

        /// <summary>
        /// Lists and sets are cleared in place, so the three seeded keys survive and later indexers
        /// still find them.
        /// </summary>
        private void ClearTracks() {
            trackData[EncodingConstants.TrackNumber.Track1] = string.Empty;
            trackData[EncodingConstants.TrackNumber.Track2] = string.Empty;
            trackData[EncodingConstants.TrackNumber.Track3] = string.Empty;
            trackMappings.Clear();
            foreach (List<string> titles in trackTitles.Values) {
                titles.Clear();
            }
            foreach (HashSet<string> separatorSet in validSeparators.Values) {
                separatorSet.Clear();
            }
        }

        private void ClearValidationState() {
            // Any edit calls this, which also hides the per-track valid and invalid icons because
            // both depend on validationMessage.
            validationMessage = null;
            validationErrors.Clear();
            trackFormatErrors.Clear();
            trackLengthErrors.Clear();
        }

        private void OnTrackOptionSelected(string title, int trackNumber) {
            // Does nothing without rows, and likewise when the chosen column has no non-empty
            // values.
            if (loadedSpreadsheet?.Data is not { Count: > 0 })
            {
                return;
            }

            var columnData = GetColumnData(title);
            if (!columnData.Any())
            {
                return;
            }

            var selectedTrack = (EncodingConstants.TrackNumber)trackNumber;
            // The title, the mapping and the token are appended in this order, so the header,
            // combined rows and template all reflect the same sequence.
            trackTitles[selectedTrack].Add(title);
            UpdateTrackMapping(selectedTrack, title, columnData);
            InsertTokenIntoTrack(selectedTrack, title);
            ClearValidationState();

            // Track analytics event
            var analyticsParams = new Dictionary<string, string> {
                    { "data_type", "spreadsheet" },
                    { "track_number", trackNumber.ToString() }
            };
            // The analytics service is optional; when it is not injected no event is sent.
            AnalyticsService?.TrackEvent("Encoding_Data_Linked", $"Track{trackNumber}", analyticsParams);
        }

        // Method to add manual text
        private void AddManualText() {
            if (string.IsNullOrWhiteSpace(manualTextInput)) {
                return;
            }

            // Input is accepted if it passes the character and length rules of at least one track.
            bool isValidForTrack1 = MagTrackValidator.ValidateUserInputData(manualTextInput, MagTrackValidator.Track1UserInputValidChars, MagTrackValidator.Track1MaxChars).IsValid;
            bool isValidForTrack2 = MagTrackValidator.ValidateUserInputData(manualTextInput, MagTrackValidator.Track2UserInputValidChars, MagTrackValidator.Track2MaxChars).IsValid;
            bool isValidForTrack3 = MagTrackValidator.ValidateUserInputData(manualTextInput, MagTrackValidator.Track3UserInputValidChars, MagTrackValidator.Track3MaxChars).IsValid;

            if (!isValidForTrack1 && !isValidForTrack2 && !isValidForTrack3) {
                // Input valid for no track is discarded silently, with no message.
                manualTextInput = string.Empty;
                return;
            }
            // Stored upper-cased, so "abc" is kept as "ABC".
            manualTextEntries.Add(manualTextInput.ToUpperInvariant());
            manualTextInput = string.Empty;
        }

        // Method to handle manual text selection
        private void OnManualTextSelected(string manualText, int trackNumber) {
            var selectedTrack = (EncodingConstants.TrackNumber)trackNumber;
            trackTitles[selectedTrack].Add(manualText);
            // A manual entry contributes a single value, so CombineTrackData appends it to the
            // first row only: existing ["A1","A2"] plus ["X"] gives ["A1X","A2"].
            List<string> columnData = [manualText];
            UpdateTrackMapping(selectedTrack, manualText, columnData);
            InsertTokenIntoTrack(selectedTrack, manualText);
            ClearValidationState();
            
            // Track analytics event
            var analyticsParams = new Dictionary<string, string> {
                    { "data_type", "manual" },
                    { "track_number", trackNumber.ToString() }
            };
            AnalyticsService?.TrackEvent("Encoding_Data_Manual", $"Track{trackNumber}", analyticsParams);
        }

        // Method to delete manual text
        private void RemoveManualText(string manualText) {
            if (string.IsNullOrEmpty(manualText)) {
                return;
            }
            _ = manualTextEntries.Remove(manualText);
            var tracksToRebuild = new HashSet<EncodingConstants.TrackNumber>();
            foreach (var track in trackTitles.Keys.ToList()) {
                var removed = false;
                // Iterates backwards so that RemoveAt does not shift indices still to be visited.
                for (var i = trackTitles[track].Count - 1; i >= 0; i--) {
                    if (string.Equals(trackTitles[track][i], manualText, StringComparison.OrdinalIgnoreCase)) {
                        trackTitles[track].RemoveAt(i);
                        removed = true;
                    }
                }

                if (removed) {
                    _ = tracksToRebuild.Add(track);
                }
            }
            // A manual entry equal to a separator character is dropped from a track's separator
            // set only when no copy of it is left on that track.
            if (manualText is "^" or "=") {
                foreach (var track in validSeparators.Keys) {
                    if (!trackTitles[track].Contains(manualText)) {
                        _ = validSeparators[track].Remove(manualText);
                    }
                }
            }
            foreach (var track in tracksToRebuild) {
                RebuildTrackMapping(track);
            }
            // Validation results are cleared only when some track actually lost a title.
            if (tracksToRebuild.Any()) {
                ClearValidationState();
            }
        }

        // Method to remove a title from a specific track
        private void RemoveTitleFromTrackAtIndex(int trackNumber, int index) {
            // Removal works by index, so one of several duplicate titles can be removed on its
            // own; an unknown track or an out-of-range index is ignored.
            var track = (EncodingConstants.TrackNumber)trackNumber;
            if (!trackTitles.TryGetValue(track, out var titles) || index < 0 || index >= titles.Count) {
                return;
            }
            var removedTitle = titles[index];
            titles.RemoveAt(index);
            // Checked after removal, so a separator still used elsewhere on the track stays valid.
            if (removedTitle is "^" or "=") {
                if (!trackTitles[track].Contains(removedTitle)) {
                    _ = validSeparators[track].Remove(removedTitle);
                }
            }
            // Removes the first matching token; RebuildTrackMapping then regenerates the whole
            // template from the remaining titles anyway.
            RemoveTokenFromTrack(track, removedTitle);
            RebuildTrackMapping(track);
            ClearValidationState();
        }
        private async Task ValidateTracks() {
            // isValidationSuccess is set to false before any check, so the empty-data outcome
            // below also ends up false.
            isValidating = true;
            validationMessage = null;
            validationErrors.Clear();
            isValidationSuccess = false;
            // Force UI refresh to show spinner and grey overlay
            await InvokeAsync(StateHasChanged);

            // Holds the validating state for one second so that the spinner rendered by the
            // previous refresh stays visible.
            await Task.Delay(1000);

            try {
                trackFormatErrors.Clear();
                trackLengthErrors.Clear();

                foreach (EncodingConstants.TrackNumber track in Enum.GetValues<EncodingConstants.TrackNumber>()) {
                    string template = trackData[track];
                    List<string> titles = trackTitles[track];
                    // Each track is validated independently against its own template, titles and
                    // separator set, sharing the manual entries and the spreadsheet.
                    List<EncodingService.TrackValidationError> trackErrors = EncodingService.ValidateTrack(new() {
                        Template = template,
                        Titles = titles,
                        ManualTextEntries = manualTextEntries,
                        Spreadsheet = loadedSpreadsheet,
                        TrackNumber = track,
                        ValidSeparators = validSeparators[track]
                    });

                    if (trackErrors.Any())
                    {
                        validationErrors.AddRange(trackErrors);
                    }

                    // Track format and length errors separately
                    foreach (var error in trackErrors) {
                        // Errors are classified by substring against the localized texts; a track
                        // keeps one entry per kind, however many errors matched.
                        if (error.Message.Contains(Localizations.EncodingValidationFormatError, StringComparison.Ordinal))
                        {
                            trackFormatErrors[track] = Localizations.EncodingValidationFormatError;
                        }

                        if (error.Message.Contains(Localizations.EncodingValidationLengthError, StringComparison.Ordinal))
                        {
                            trackLengthErrors[track] = Localizations.EncodingValidationLengthError;
                        }
                    }
                }

                // Outcomes: no errors with data is success, no errors without data is the no-data
                // message, and any errors give a count message.
                var hasData = trackData.Values.Any(data => !string.IsNullOrEmpty(data));
                if (validationErrors.Count == 0 & hasData) {
                    isValidationSuccess = true;
                    validationMessage = Localizations.AllTrackDataIsValid;
                } else if (validationErrors.Count == 0 && !hasData) {
                    validationMessage = Localizations.NoDataToValidate;
                } else {
                    isValidationSuccess = false;
                    validationMessage = string.Format(Localizations.FoundValidationErrors, validationErrors.Count);
                }
            } catch (Exception ex) {
                isValidationSuccess = false;
                validationMessage = $"{Localizations.ValidationError}: {ex.Message}";
            } finally {
                // Clears the busy flag, refreshes the UI and tells the card editor through its
                // static instance, which the null-conditional call skips when no instance exists.
                isValidating = false;
                // Force UI refresh to hide spinner and grey overlay
                await InvokeAsync(StateHasChanged);
                // Update encoding status in CardEditor
                await InvokeAsync(() => CardEditor.Instance?.UpdateEncodingStatus());
            }
        }

        private void OnSeparatorSelected(string separator, int trackNumber) {
            var selectedTrack = (EncodingConstants.TrackNumber)trackNumber;
            trackTitles[selectedTrack].Add(separator);
            // The discard ignores whether the separator was already in the set.
            _ = validSeparators[selectedTrack].Add(separator);
            List<string> columnData = [separator];
            UpdateTrackMapping(selectedTrack, separator, columnData);
            InsertTokenIntoTrack(selectedTrack, separator);
            ClearValidationState();
            
            // Track analytics event
            var analyticsParams = new Dictionary<string, string> {
                    { "data_type", "separator" },
                    { "track_number", trackNumber.ToString() },
                    { "separator_char", separator }
            };
            AnalyticsService?.TrackEvent("Encoding_Data_Separator_Char", $"Track{trackNumber}", analyticsParams);
        }

        /// <summary>
        /// A blank path clears the loaded spreadsheet; the tracks and the validation state are
        /// cleared unless the flags ask to keep them.
        /// </summary>
        private async Task LoadSelectedSpreadsheetAsync(bool preserveTracks = false, bool preserveValidation = false) {
            if (string.IsNullOrWhiteSpace(selectedSpreadsheet)) {
                loadedSpreadsheet = null;
            } else {
                loadedSpreadsheet = await SpreadsheetService.LoadSpreadsheetAsync(selectedSpreadsheet);
            }
            if (!preserveTracks) {
                ClearTracks();
            }
            if (!preserveValidation) {
                ClearValidationState();
            }
        }

        /// <summary>
        /// Resolves the title first against display titles, case-insensitively, then as a raw
        /// column key, and returns the trimmed non-empty cells in row order.
        /// </summary>
        private List<string> GetColumnData(string title) {
            if (loadedSpreadsheet?.Data == null || loadedSpreadsheet.Titles == null || loadedSpreadsheet.Columns == null) {
                return new List<string>();
            }

            // Find column key by matching title
            string? columnKey = null;
            if (loadedSpreadsheet.Titles != null) {
                // FirstOrDefault on the pairs yields a default pair whose Key is null when no
                // title matches, which leads to the raw-key fallback.
                columnKey = loadedSpreadsheet.Titles.FirstOrDefault(x => x.Value.Equals(title, StringComparison.OrdinalIgnoreCase)).Key;
            }
            if (string.IsNullOrEmpty(columnKey) && loadedSpreadsheet.Columns.ContainsKey(title)) {
                columnKey = title;
            }

            if (string.IsNullOrEmpty(columnKey) || !loadedSpreadsheet.Columns.ContainsKey(columnKey))
            {
                return new List<string>();
            }

            // Missing or blank cells are dropped rather than kept as empty strings, so rows "a", "
            // ", "b" yield ["a","b"] and later positions shift.
            return loadedSpreadsheet.Data.Select(row => row.GetValueOrDefault(columnKey)?.ToString()?.Trim() ?? string.Empty)
                                         .Where(value => !string.IsNullOrEmpty(value))
                                         .ToList();
        }

        private void InsertTokenIntoTrack(EncodingConstants.TrackNumber trackNumber, string title) {
            // The doubled braces produce a literal brace pair, so the title "Name" becomes the
            // token "{Name}".
            var token = $"{{{title}}}";
            trackData[trackNumber] += token;
        }

        private void RemoveTokenFromTrack(EncodingConstants.TrackNumber trackNumber, string title) {
            var token = $"{{{title}}}";
            var template = trackData[trackNumber];
            var index = template.IndexOf(token);
            if (index >= 0) {
                trackData[trackNumber] = template.Remove(index, token.Length);
            }
        }

        /// <summary>
        /// The header grows with " + " per title, for example "Name + ^"; the row data is merged
        /// position by position.
        /// </summary>
        private void UpdateTrackMapping(EncodingConstants.TrackNumber trackNumber, string title, List<string> columnData) {
            if (trackMappings.TryGetValue(trackNumber, out var existingMapping)) {
                // Combine with existing data
                var combinedData = CombineTrackData(existingMapping.ColumnData, columnData);
                trackMappings[trackNumber] = (existingMapping.Header + " + " + title, combinedData);
            } else {
                // Start a new mapping
                trackMappings[trackNumber] = (title, columnData);
            }
        }

        /// <summary>
        /// Pads the shorter list with empty strings and concatenates per index: ["A","B"] and ["1"]
        /// give ["A1","B"].
        /// </summary>
        private List<string> CombineTrackData(List<string> existingData, List<string> newData) {
            var maxLength = Math.Max(existingData.Count, newData.Count);
            var combinedData = new List<string>(maxLength);
            for (var i = 0; i < maxLength; i++) {
                var existing = i < existingData.Count ? existingData[i] : string.Empty;
                var newItem = i < newData.Count ? newData[i] : string.Empty;
                // The first two cases return the non-empty side unchanged and only the last
                // concatenates, so two empty values stay empty.
                var combinedItem = (existing, newItem) switch
                {
                    ("", _) => newItem,
                    (_, "") => existing,
                    _ => $"{existing}{newItem}"
                };
                combinedData.Add(combinedItem);
            }
            return combinedData;
        }

        /// <summary>
        /// Regenerates the template, header and combined rows from the remaining titles; a track
        /// with no titles loses its mapping and template.
        /// </summary>
        private void RebuildTrackMapping(EncodingConstants.TrackNumber trackNumber) {
            if (!trackTitles[trackNumber].Any()) {
                _ = trackMappings.Remove(trackNumber);
                trackData[trackNumber] = string.Empty;
                return;
            }

            // Rebuild trackData with tokens
            var tokens = trackTitles[trackNumber].Select(title => $"{{{title}}}");
            trackData[trackNumber] = string.Join("", tokens);

            // Combine the data of all titles for trackMappings
            List<string>? combinedData = null;
            var header = string.Empty;

            foreach (var title in trackTitles[trackNumber]) {
                List<string> dataToCombine;
                // Separators and manual text contribute their own literal as a one-row list, while
                // other titles contribute spreadsheet column values.
                if (EncodingService.IsSeparatorOrManualText(title, manualTextEntries)) {
                    // Use replacement text for separators
                    dataToCombine = [title];
                } else {
                    // Fetch spreadsheet data for valid titles
                    dataToCombine = GetColumnData(title);
                }

                if (combinedData == null) {
                    combinedData = dataToCombine;
                    header = title;
                } else {
                    combinedData = CombineTrackData(combinedData, dataToCombine);
                    header += $" + {title}";
                }
            }

            // Titles are non-empty here, so combinedData is always set; the empty fallback only
            // satisfies the nullable type.
            trackMappings[trackNumber] = (header, combinedData ?? []);
        }

        // Method to get the count of visible columns (excluding placeholder image columns)
        private int GetVisibleColumnsCount() {
            // Without a spreadsheet no column buttons are counted.
            if (loadedSpreadsheet?.Columns == null) {
                return 0;
            }

            // Count all columns except placeholders
            return loadedSpreadsheet.Columns.Count(c =>
                !string.Equals(c.Value, SpreadsheetColumnTypeImage, StringComparison.OrdinalIgnoreCase));
        }

        // Method to get the combined button count
        private int GetCombinedButtonsCount() {
            // This total drives GetCombinedButtonsClass, which compares it against
            // ScrollThreshold.
            var manualTextCount = manualTextEntries.Count;
            var spreadsheetColumnsCount = GetVisibleColumnsCount();
            return manualTextCount + spreadsheetColumnsCount;
        }

        // Computed CSS class for combined buttons container
        private string GetCombinedButtonsClass() {
            var totalButtons = GetCombinedButtonsCount();
            return totalButtons < ScrollThreshold ? string.Empty : CssClassWithScroll;
        }

        /// <summary>
        /// Separators and manual text get both badge classes; spreadsheet titles get only the base
        /// class.
        /// </summary>
        private string GetBadgeClass(string title) {
            // Apply manual-badge class for separators and manual text, including special characters
            return EncodingService.IsSeparatorOrManualText(title, manualTextEntries)
                ? CssClassTrackTitleBadge + " " + CssClassManualBadge
                : CssClassTrackTitleBadge;
        }

        private bool GetTrackValidationState(EncodingConstants.TrackNumber trackNumber) {
            // The valid icon needs a validation message, at least one title on the track and
            // neither a format nor a length error.
            return !string.IsNullOrEmpty(validationMessage) &&
                   trackTitles[trackNumber].Any() &&
                   !HasTrackValidationErrors(trackNumber);
        }

        /// <summary>
        /// Joins the messages with a blank line; the spreadsheet text is added whenever the track
        /// holds any spreadsheet title, whether or not it has errors.
        /// </summary>
        private string GetTrackValidationError(EncodingConstants.TrackNumber trackNumber) {
            List<string> errors = [];
            if (trackFormatErrors.TryGetValue(trackNumber, out var formatError)) {
                errors.Add(formatError);
            }
            if (trackLengthErrors.TryGetValue(trackNumber, out var lengthError)) {
                errors.Add(lengthError);
            }
            if (trackTitles[trackNumber].Any(title => !EncodingService.IsSeparatorOrManualText(title, manualTextEntries))) {
                errors.Add(Localizations.EncodingSpreadsheetErrors);
            }
            return string.Join("\n\n", errors);
        }

        // Check if a track has validation errors
        private bool HasTrackValidationErrors(EncodingConstants.TrackNumber trackNumber) {
            // Only format and length errors count; other validation errors do not affect the
            // per-track icons.
            return trackFormatErrors.ContainsKey(trackNumber) || trackLengthErrors.ContainsKey(trackNumber);
        }

        private bool ShouldShowInvalidIcon(EncodingConstants.TrackNumber trackNumber) {
            // Shown under the same conditions as the valid icon, except that the track must have
            // an error.
            return !string.IsNullOrEmpty(validationMessage) &&
                   trackTitles[trackNumber].Any() &&
                   HasTrackValidationErrors(trackNumber);
        }

        // Build the encoding data to return when the dialog closes
        public EncodingData? GetEncodingDataForSave() {
            // Returns null when the dialog started empty and stayed empty, and returns the
            // original instance when nothing changed; otherwise it builds a new object.
            bool isEmpty = IsDialogEmpty();
            if (originalEncodingData == null && isEmpty) {
                return null;
            }
            if (originalEncodingData != null && !HasDataChanged())
            {
                return originalEncodingData;
            }

            var newData = new EncodingData
            {
                Type = selectedEncodingType,
                ManualTextEntries = new List<string>(manualTextEntries)
            };
            foreach (KeyValuePair<EncodingConstants.TrackNumber, List<string>> track in trackTitles) {
                if (track.Value.Any()) {
                    // Track keys take the form "track" plus the enum's integer value;
                    // HasDataChanged and LoadEncodingData turn them back by capitalizing "track".
                    newData.Tracks[$"track{(int)track.Key}"] = new TrackData {
                        Titles = new List<string>(track.Value),
                        Template = trackData[track.Key]
                    };
                }
            }
            return newData;
        }

        private bool IsDialogEmpty() {
            // The selected spreadsheet is not considered; only manual entries, track titles and a
            // non-default type count as content.
            if (manualTextEntries.Any() || trackTitles.Values.Any(list => list.Any())) {
                return false;
            }

            if (selectedEncodingType != EncodingTypeMagStripe) {
                return false;
            }
            return true;
        }

        private bool HasDataChanged() {
            if (originalEncodingData == null) {
                return true;
            }
            if (selectedEncodingType != originalEncodingData.Type) {
                return true;
            }
            // Order-sensitive: the same entries in a different order count as a change.
            if (!manualTextEntries.SequenceEqual(originalEncodingData.ManualTextEntries)) {
                return true;
            }
            // Compares how many tracks have titles with how many tracks were stored.
            if (trackTitles.Count(kvp => kvp.Value.Any()) != originalEncodingData.Tracks.Count) {
                return true;
            }
            foreach (KeyValuePair<EncodingConstants.TrackNumber, List<string>> kvp in trackTitles) {
                if (kvp.Value.Any()) {
                    var trackKey = $"track{(int)kvp.Key}";
                    if (!originalEncodingData.Tracks.TryGetValue(trackKey, out TrackData? originalTrack)) {
                        return true;
                    }
                    if (!kvp.Value.SequenceEqual(originalTrack.Titles)) {
                        return true;
                    }
                    // Templates are compared as plain strings as well as the title lists.
                    if (trackData[kvp.Key] != originalTrack.Template) {
                        return true;
                    }
                }
            }
            foreach (var trackKey in originalEncodingData.Tracks.Keys) {
                // "track2" becomes "Track2" before parsing; keys that do not parse to a track are
                // skipped.
                if (Enum.TryParse(trackKey.Replace("track", "Track"), out EncodingConstants.TrackNumber trackNumber)) {
                    if (!trackTitles[trackNumber].Any()) {
                        return true;
                    }
                }
            }
            return false;
        }

        // Method to load encoding data into the dialog
        public async Task LoadEncodingData(EncodingData encodingData) {
            try {
                selectedEncodingType = encodingData.Type;
                manualTextEntries.Clear();
                manualTextEntries.AddRange(encodingData.ManualTextEntries);
                foreach (KeyValuePair<string, TrackData> trackEntry in encodingData.Tracks) {
                    if (Enum.TryParse(trackEntry.Key.Replace("track", "Track"), out EncodingConstants.TrackNumber track)) {
                        TrackData trackData = trackEntry.Value;
                        // Title lists are cleared per track before filling, so replaying data does
                        // not duplicate titles.
                        trackTitles[track].Clear();
                        trackTitles[track].AddRange(trackData.Titles);
                        this.trackData[track] = trackData.Template;
                        // Rebuild valid separators for this track
                        foreach (KeyValuePair<EncodingConstants.TrackNumber, HashSet<string>> kvp in EncodingService.BuildValidSeparatorsFromEncodingData(new EncodingData { Tracks = encodingData.Tracks })) {
                            validSeparators[kvp.Key] = kvp.Value;
                        }
                        // Mappings are rebuilt title by title through UpdateTrackMapping, in the
                        // same order as the stored titles.
                        foreach (string title in trackData.Titles) {
                            if (!EncodingService.IsSeparatorOrManualText(title, manualTextEntries)) {
                                List<string> columnData = GetColumnData(title);
                                UpdateTrackMapping(track, title, columnData);
                            } else {
                                List<string> columnData = [title];
                                UpdateTrackMapping(track, title, columnData);
                            }
                        }
                    }
                }
                await InvokeAsync(StateHasChanged);
            } catch (Exception ex) {
                logger.Error("Failed to load encoding data.", ex);
                Reset();
            }
        }

        // Check if the dialog has any configured track data
        public bool HasTrackData() {
            // Looks only at track titles, so manual entries alone do not trigger validation on
            // close.
            return trackTitles.Values.Any(list => list.Any());
        }

        // Handle modal close with validation check
        private async Task HandleModalClose() {
            // Check if data needs validation
            if (HasTrackData()) {
                // Validation runs only when some track has titles; an empty dialog closes straight
                // away.
                await ValidateTracks();

                // If validation failed and there are errors, show confirmation
                if (!isValidationSuccess && validationErrors.Any()) {
                    // Shows the confirmation overlay and stops closing; the close analytics event
                    // is sent only on the path that closes straight through.
                    showWarningConfirmation = true;
                    StateHasChanged();
                    return;
                }
            }

            // Proceed with normal close
            await CloseDialog();
            
            // Track analytics event
            AnalyticsService?.TrackEvent("Encoding_Modal_Closed", string.Empty, null);
        }

        private void KeepEditing() {
            // Hides the overlay and keeps every edit and error in place.
            showWarningConfirmation = false;
            StateHasChanged();
        }

        private async Task Exit() {
            // Closes despite the validation errors, handing back whatever GetEncodingDataForSave
            // builds.
            showWarningConfirmation = false;
            await CloseDialog();
        }

        private async Task CloseDialog() {
            // The parent receives the save result through OnClose, which may be null for an empty
            // new dialog.
            await OnClose.InvokeAsync(GetEncodingDataForSave());
        }

        // Expose validation state to parent
        public bool IsValidationSuccess => isValidationSuccess;

        public string? ValidationMessage => validationMessage;

        // Method to get validation errors for tooltip
        public string ValidationErrorsForTooltip {
            get {
                // A set, so the same message from several tracks appears once in the
                // newline-joined tooltip.
                var allErrors = new HashSet<string>();

                // Only show format and length errors in the tooltip
                foreach (EncodingConstants.TrackNumber track in Enum.GetValues<EncodingConstants.TrackNumber>()) {
                    if (trackFormatErrors.TryGetValue(track, out var formatError)) {
                        _ = allErrors.Add(formatError);
                    }

                    if (trackLengthErrors.TryGetValue(track, out var lengthError)) {
                        _ = allErrors.Add(lengthError);
                    }
                }
                return string.Join("\n", allErrors);
            }
        }

        public Dictionary<EncodingConstants.TrackNumber, HashSet<string>> GetValidSeparators() {
            // Each set is copied, so callers cannot change the dialog's separator state through
            // the result.
            return validSeparators.ToDictionary(kvp => kvp.Key, kvp => new HashSet<string>(kvp.Value));
        }
    }
}
