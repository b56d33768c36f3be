/*
 * Prints the design that is open in the card editor. On initialization it reads the card type,
 * encoding data and linked spreadsheet from the design JSON, selects every row, records each row's
 * encoding errors and reads the first printer's options. After the first render the card-editor
 * script draws the previews. Print asks for a folder when printing to file, shows a progress
 * dialog and runs PrintCards. PrintCards renders each card through the script, builds it with
 * MakeSide, and either sends it to the printer or writes a PRN file.
 */
using System.Text.Json;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Settings;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.FilePickers;
using ElmeVio.Printer;
using ElmeVio.Resources;
using log4net;
using MagSharp.Constants;
using MagSharp.Enums;
using MagSharp.Models;
using MagSharp.PRNs;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ElmeVio.Pages.Cards
{
    /// <summary>
    /// Prints the open design (CardService.CurrentOpenCard): copies of a single card, or one card for each chosen row
    /// of its linked spreadsheet, with the row's values in the linked elements and its magnetic tracks.
    /// </summary>
    [Route("/carddesign/print")]
    public partial class PrintCard : ComponentBase, IDisposable
    {
        [Inject]
        public required CardService CardService { get; set; }
        [Inject]
        public required PrinterService PrinterService { get; set; }
        [Inject]
        public required AnalyticsService AnalyticsService { get; set; }
        [Inject]
        public required IJSRuntime JS { get; set; }

        private static readonly ILog logger = LogManager.GetLogger(typeof(PrintCard));
        /// <summary>
        /// Imported after the first render, or by RenderSides if a print starts before then. Both
        /// render calls go through it.
        /// </summary>
        private IJSObjectReference? editorModule;
        private EncodingPreview? encodingPreview;

        /// <summary>
        /// Empty when no card is open. Initialization then stops early, and CanPrint stays false.
        /// </summary>
        private string designJson = string.Empty;
        /// <summary>
        /// Holds the first known type until the design's own type is read from its JSON.
        /// </summary>
        private CardType cardType = CardType.AllTypes[0];
        private EncodingData? encodingData;
        private Spreadsheet? spreadsheet;
        /// <summary>
        /// Non-null only when the design links a spreadsheet whose file exists. This switches
        /// printing from copies of one card to one card per selected row.
        /// </summary>
        private SpreadsheetDataModel? spreadsheetData;
        /// <summary>
        /// Column key to title. RowByTitle keeps the key for any column missing here.
        /// </summary>
        private Dictionary<string, string> columnTitles = [];
        /// <summary>
        /// Every row starts selected and ToggleRow flips single rows. Rows print in ascending order
        /// whatever order they were picked in.
        /// </summary>
        private readonly HashSet<int> selectedRows = [];
        /// <summary>
        /// Row index to the encoding errors of that row, from GetEncodingValidationErrors.
        /// </summary>
        private readonly Dictionary<int, string> rowErrors = [];

        /// <summary>
        /// Null when no connected, set-up printer matches. Printing then needs the print-to-file
        /// setting.
        /// </summary>
        private PrinterInfo? selectedPrinter;
        /// <summary>
        /// Parsed from the printer's comma-separated slot list. Empty with no printer or after a
        /// failed read.
        /// </summary>
        private List<int> holoKoteSlots = [];
        /// <summary>
        /// The front's HoloKote slot. It is reset to 0 on each printer change, and the back always
        /// gets 0.
        /// </summary>
        private int holoKote;
        /// <summary>
        /// True makes MakeSide print with the K panel only instead of YMCKO.
        /// </summary>
        private bool monochrome;
        /// <summary>
        /// When true, each side gets LaminateOptions from the printer's local settings.
        /// </summary>
        private bool laminate;
        /// <summary>
        /// Used only without a spreadsheet, and CanPrint needs it above zero.
        /// </summary>
        private int copies = 1;
        private bool printing;
        /// <summary>
        /// Data URLs from the first render. A null backPreview makes the analytics report the print
        /// as Simplex.
        /// </summary>
        private string? frontPreview;
        private string? backPreview;

        /// <summary>
        /// The rows the last print left out for their encoding errors, with the errors.
        /// </summary>
        public List<(int Row, string Errors)> SkippedRows { get; } = [];

        /// <summary>
        /// Read from PrinterService on each access, so it follows printers that connect or
        /// disconnect.
        /// </summary>
        private List<PrinterInfo> Printers => PrinterService.ConnectedAndSetupPrinters;

        private List<CardType> SupportedCardTypes => selectedPrinter == null ? [] : CardType.GetSupportedCardTypes(selectedPrinter.ModelInfo);

        /// <summary>
        /// Always true with no printer selected, so printing to file is never blocked by the card
        /// size. With a printer, one of its supported types must share the design's card size.
        /// </summary>
        private bool CardSizeSupported => selectedPrinter == null || SupportedCardTypes.Any(t => t.CardSize == cardType.CardSize);

        /// <summary>
        /// Also needs something to print. For example, a spreadsheet design with every row unticked
        /// cannot print even though copies is 1.
        /// </summary>
        private bool CanPrint => !printing && !string.IsNullOrWhiteSpace(designJson) && CardSizeSupported
            && (selectedPrinter != null || SettingsManager.Current.PrintToFile)
            && (spreadsheetData == null ? copies > 0 : selectedRows.Count > 0);

        protected override async Task OnInitializedAsync()
        {
            designJson = CardService.CurrentOpenCard.json ?? string.Empty;
            // A null or blank design JSON means nothing else is loaded.
            if (string.IsNullOrWhiteSpace(designJson))
                return;

            cardType = CardType.ExtractFromJson(designJson);
            encodingData = EncodingData.ExtractFromJson(designJson);
            SpreadsheetLayout? layout = SpreadsheetLayout.ExtractFromJson(designJson);
            // A layout whose file no longer exists is ignored, and the design then prints as
            // single cards.
            if (layout != null && File.Exists(layout.Path))
            {
                spreadsheet = new Spreadsheet(layout.Path);
                spreadsheetData = spreadsheet.GetDataModel();
                columnTitles = spreadsheetData.GetAllColumnTitles();
                for (int i = 0; i < spreadsheetData.Data.Count; i++)
                    selectedRows.Add(i);
            }

            if (encodingData != null)
            {
                await EncodingService.ValidateAndPopulateEncodingDataAsync(encodingData, layout, null);
                // { "row_<index>": { "errorMessage": ... } } for each row with errors.
                using JsonDocument errors = JsonDocument.Parse(EncodingService.GetEncodingValidationErrors(encodingData, spreadsheet));
                foreach (JsonProperty row in errors.RootElement.EnumerateObject())
                {
                    // For example, "row_3" gives index 3 through row.Name[4..]. Names without the
                    // prefix or with a non-numeric suffix are ignored. A null message becomes
                    // empty, so the row is still skipped when printing.
                    if (row.Name.StartsWith("row_") && int.TryParse(row.Name[4..], out int index))
                        rowErrors[index] = row.Value.GetProperty("errorMessage").GetString() ?? string.Empty;
                }
            }

            // Picks the first printer. With no printers, the selection is null and the options
            // stay at their defaults.
            await SelectPrinter(Printers.FirstOrDefault()?.Id.ToString());
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Previews are drawn only once, and only when there is a design.
            if (!firstRender || string.IsNullOrWhiteSpace(designJson))
                return;

            if (encodingData != null)
                encodingPreview?.SetEncodingData(encodingData, spreadsheetData == null ? null : RowByTitle(selectedRows.Order().FirstOrDefault()));

            editorModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/card-editor.js");
            // A null row renders the design as stored, without spreadsheet values. A result that
            // is not an object leaves the previews unset.
            JsonElement sides = await editorModule.InvokeAsync<JsonElement>("renderCardSides", designJson, null);
            if (sides.ValueKind == JsonValueKind.Object)
            {
                frontPreview = sides.GetProperty("front").GetString();
                backPreview = sides.GetProperty("back").GetString();
                StateHasChanged();
            }
        }

        public void Dispose()
        {
            // The spreadsheet opened during initialization is the only thing released here.
            spreadsheet?.Dispose();
        }

        /// <summary>
        /// Reads what the print takes from the chosen printer: its HoloKote slots, whether its ribbon is
        /// monochrome, and whether it laminates.
        /// </summary>
        private async Task SelectPrinter(string? id)
        {
            // An id that matches no printer, including null, clears the selection.
            selectedPrinter = Printers.FirstOrDefault(p => p.Id.ToString() == id);
            // The options are reset first, so a failed read leaves defaults rather than the
            // previous printer's values.
            holoKoteSlots = [];
            holoKote = 0;
            monochrome = false;
            laminate = false;
            if (selectedPrinter == null)
                return;

            try
            {
                // A single ReadMany call fetches all four settings from the printer.
                var read = await selectedPrinter.Printer.ReadMany(PrinterSetting.OperationWatermarkSlots, PrinterSetting.DyeRibbonDetected,
                    PrinterSetting.DyeYmcPanelLength, PrinterSetting.IdCapabilityLaminate);
                // For example, "1, 3," gives [1, 3]. Empty entries are dropped and spaces trimmed
                // before parsing.
                holoKoteSlots = [.. read.Get(PrinterSetting.OperationWatermarkSlots)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(int.Parse)];
                // As on the Manage printer page: a detected ribbon with no YMC panels is monochrome.
                monochrome = read.Get<bool>(PrinterSetting.DyeRibbonDetected) && read.Get<int>(PrinterSetting.DyeYmcPanelLength) == 0;
                laminate = read.Get<bool>(PrinterSetting.IdCapabilityLaminate);
            }
            catch (MagSharp.PrinterConnectionException ex)
            {
                // Only connection failures are caught here. The options keep the values reset
                // above.
                logger.Error("Failed to read the print options of the printer.", ex);
            }
        }

        private Task PrinterChanged(ChangeEventArgs e) => SelectPrinter(e.Value?.ToString());

        private void ToggleRow(int row)
        {
            // Remove returns false when the row was not selected, and the row is then added, so
            // one call flips the row's state.
            if (!selectedRows.Remove(row))
                selectedRows.Add(row);
        }

        private void ShowRowEncoding(int row)
        {
            if (encodingData != null)
                encodingPreview?.SetEncodingData(encodingData, RowByTitle(row));
        }

        /// <summary>
        /// A row's values by column title, as the encoding templates name them.
        /// </summary>
        private Dictionary<string, object?> RowByTitle(int row)
        {
            var values = new Dictionary<string, object?>();
            // No spreadsheet, or a row past the end, gives an empty dictionary instead of an
            // exception.
            if (spreadsheetData == null || row >= spreadsheetData.Data.Count)
                return values;
            foreach (var (key, value) in spreadsheetData.Data[row])
                values[columnTitles.GetValueOrDefault(key, key)] = value;
            return values;
        }

        /// <summary>
        /// A row's values by column key, as the linked elements name them; an image column's value becomes the
        /// image stored in the spreadsheet.
        /// </summary>
        private Dictionary<string, string> RowForDesign(int row)
        {
            var values = new Dictionary<string, string>();
            // Needs spreadsheetData and spreadsheet. PrintCards calls this only for spreadsheet
            // rows, where both are set.
            foreach (var (key, value) in spreadsheetData!.Data[row])
            {
                // A non-blank image cell is replaced with what spreadsheet.GetImage returns for
                // it. Blank image cells pass through unchanged.
                values[key] = spreadsheetData.GetColumnType(key) == SpreadsheetImporter.ImageColumnType && !string.IsNullOrWhiteSpace(value)
                    ? spreadsheet!.GetImage(value)
                    : value;
            }
            return values;
        }

        private Side MakeSide(byte[] payload, bool back)
        {
            // Without a printer, as when printing to file, default local settings supply the
            // adjustments.
            LocalPrinterSettings settings = selectedPrinter?.Model.Settings ?? new LocalPrinterSettings();
            return new Side
            {
                Payload = payload,
                HoloKote = back ? 0 : holoKote,
                Panels = monochrome ? PanelOptions.K : PanelOptions.YMCKO,
                DpiMode = settings.PreferredResolution,
                Laminate = !laminate ? null! : new LaminateOptions
                {
                    Temperature = back ? settings.BackLaminateTemperature : settings.FrontLaminateTemperature,
                    Speed = back ? settings.BackLaminateSpeed : settings.FrontLaminateSpeed,
                    PatchAdjust = back ? settings.BackLaminatePatchAdjust : settings.FrontLaminatePatchAdjust,
                },
                XAdjust = settings.XAdjust,
                YAdjust = settings.YAdjust,
                ColourPowerAdjust = settings.ColourPowerAdjust,
                ResinPowerAdjust = settings.ResinPowerAdjust,
                OvercoatPowerAdjust = settings.OvercoatPowerAdjust,
                ErasePowerAdjust = settings.ErasePowerAdjust,
            };
        }

        /// <summary>
        /// Prints the copies of a single card, or one card for each chosen row in order, leaving out (and listing in
        /// SkippedRows) the rows with encoding errors. renderSides gives the PNG images of the front and back (null
        /// for a single-sided card) of the design with a row's values by column key, or with none. With a folder, each
        /// print job is written there instead of being sent to the printer. Stops before the next card once cancel is
        /// set. Returns the number of cards printed.
        /// </summary>
        public async Task<int> PrintCards(Func<Dictionary<string, string>?, Task<(byte[] Front, byte[]? Back)>> renderSides,
            IProgress<(int, string)>? progress, CancellationToken cancel, string? folder = null)
        {
            SkippedRows.Clear();
            // Without a spreadsheet, each null entry prints the design unchanged. For example,
            // copies 3 gives [null, null, null], and selected rows {4, 1} give [1, 4].
            List<int?> cards = spreadsheetData == null
                ? [.. Enumerable.Repeat<int?>(null, copies)]
                : [.. selectedRows.Order().Select(r => (int?)r)];
            string model = selectedPrinter?.Model.Name ?? Localizations.PrintToFile;
            // Worked out once and shared by every copy of a single card.
            MagEncodingOptions? singleCardEncoding = encodingData == null ? null : EncodingService.GetEncodingOptionsForSingleCard(encodingData);
            int printed = 0;

            // Cancellation is checked only between cards, so a card already being sent finishes.
            for (int i = 0; i < cards.Count && !cancel.IsCancellationRequested; i++)
            {
                int? row = cards[i];
                // Progress before card i. With 4 cards, i = 1 reports 25. Skipped rows still
                // advance the progress.
                progress?.Report((i * 100 / cards.Count, string.Format(Localizations.PrintingOn, model)));
                Header.Instance?.SetPrintStatus(i, cards.Count, model);

                // A row with encoding errors is listed in SkippedRows, is not rendered, and does
                // not count as printed.
                if (row is int skipped && rowErrors.TryGetValue(skipped, out string? errors))
                {
                    SkippedRows.Add((skipped, errors));
                    continue;
                }

                // Rows reach the renderer keyed by column key. Single cards pass null.
                var (front, back) = await renderSides(row is int r ? RowForDesign(r) : null);
                // Duplex follows whether the renderer returned a back. A row's magnetic data comes
                // from its values keyed by title, so they match the encoding templates.
                var card = new Card
                {
                    Duplex = back != null,
                    Copies = 1,
                    Size = cardType.CardSize,
                    Front = MakeSide(front, false),
                    Back = back == null ? null : MakeSide(back, true),
                    MagEncoding = encodingData == null ? null
                        : row is int encoded ? EncodingService.GetEncodingOptionsForRow(encodingData, RowByTitle(encoded)) : singleCardEncoding,
                };

                if (folder != null)
                    await File.WriteAllBytesAsync(Path.Combine(folder, $"{CardService.CurrentOpenCard.name}-{i + 1:D4}.prn"), PrintPrnBuilder.CreatePrintPrn(card));
                else
                    await selectedPrinter!.Printer.Print(card);
                printed++;
            }

            // The final report shows completion even when the loop stopped early.
            progress?.Report((100, string.Format(Localizations.PrintingOn, model)));
            Header.Instance?.SetPrintStatus(cards.Count, cards.Count, model);
            return printed;
        }

        private async Task<(byte[] Front, byte[]? Back)> RenderSides(Dictionary<string, string>? row)
        {
            // Imports the module here if the first render has not done so yet. A null back means
            // the design is single-sided.
            editorModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/card-editor.js");
            JsonElement sides = await editorModule.InvokeAsync<JsonElement>("renderCardSides", designJson, row);
            string? back = sides.GetProperty("back").GetString();
            return (DataUrlToPng(sides.GetProperty("front").GetString()!), back == null ? null : DataUrlToPng(back));
        }

        /// <summary>
        /// The print payload of a rendered side: the PNG bytes of its data URL.
        /// </summary>
        private static byte[] DataUrlToPng(string dataUrl) => Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);

        private void TrackPrintEvents(bool toFile)
        {
            LocalPrinterSettings settings = selectedPrinter?.Model.Settings ?? new LocalPrinterSettings();
            // All print events are grouped under one super event that closes when the using block
            // ends.
            using (AnalyticsService.StartSuperEvent(GoogleAnalyticsConstants.PRINT_EVENT_SE))
            {
                AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINT_OPTIONS,
                    $"{cardType.name}, {(backPreview != null ? "Duplex" : "Simplex")}, {(monochrome ? "K" : "YMCKO")}, {(encodingData != null ? "Encoding" : "No encoding")}");
                AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINT_HOLOKOTE, holoKote.ToString());
                AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINT_ADJUSTMENTS,
                    $"{settings.PreferredResolution}, X {settings.XAdjust}, Y {settings.YAdjust}, Colour {settings.ColourPowerAdjust}, Resin {settings.ResinPowerAdjust}, Overcoat {settings.OvercoatPowerAdjust}");
                // The quantity sent is the number of selected rows, which can include rows skipped
                // for encoding errors.
                if (spreadsheetData != null)
                    AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINT_BATCH_PRINTING_QTY, selectedRows.Count.ToString());
                if (toFile)
                    AnalyticsService.TrackEvent(GoogleAnalyticsConstants.PRINT_TO_FILE, string.Empty);
            }
        }

        private async Task Print()
        {
            string? folder = null;
            if (SettingsManager.Current.PrintToFile)
            {
                folder = FolderPicker.Show();
                // Cancelling the folder picker abandons the print before anything is tracked.
                if (string.IsNullOrWhiteSpace(folder))
                    return;
            }

            // Tracking happens before printing, whatever the outcome.
            TrackPrintEvents(folder != null);
            // Makes CanPrint false until the finally block resets it.
            printing = true;
            var (progress, cancel) = await DialogManager.Instance.ShowProgressDialog(encodingData != null);
            try
            {
                await PrintCards(RenderSides, progress, cancel, folder);
            }
            catch (MagSharp.PrinterConnectionException ex)
            {
                logger.Error("Failed to print the card.", ex);
                await DialogManager.Instance.ShowPrinterDisconnectedError(false);
            }
            finally
            {
                // Runs after success, failure or cancellation, re-enabling printing and closing
                // the progress dialog.
                printing = false;
                await DialogManager.Instance.HideCurrentDialog();
            }
        }
    }
}
