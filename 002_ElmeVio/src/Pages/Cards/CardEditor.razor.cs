/*
 * Code-behind for a Blazor card-design page that drives a JavaScript editor module and keeps the
 * card's linked spreadsheet layout and magnetic-encoding data beside the design. OnInitialized
 * hooks the app close prompt, the header title and the recent-spreadsheet event, and gathers card
 * types for the connected printers; the first render then imports the JS modules, registers the
 * navigation guard, starts the editor, loads either the current saved card or a blank design, and
 * finally resolves the spreadsheet. The spreadsheetLayout, selectedSpreadsheet and encodingData
 * fields are shared state: opening a card fills them from its JSON, and every save, print or
 * navigation to print merges them back into the editor's JSON under the "spreadsheet" and
 * "encoding" keys. CallJsFunction does nothing until editorModule is imported, so editor calls
 * only take effect after InitializeModulesAndHandlers has run. The static Instance points at the
 * live page between OnInitialized and Dispose.
 */
using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Components.HUBColorPicker;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Settings;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Interfaces;
using ElmeVio.Logging;
using log4net;
using ElmeVio.Printer;
using ElmeVio.Resources;
using MagSharp;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using System.Management;
using Microsoft.AspNetCore.Components.Web;
using static ElmeVio.Components.Dialogs.MessageDialog;

namespace ElmeVio.Pages.Cards
{
    [Route("/carddesign/designer")]
    public partial class CardEditor : ComponentBase, IDisposable
    {
        [Inject]
        public required CardService CardService { get; set; }
        [Inject]
        public required SpreadsheetService SpreadsheetService { get; set; }
        [Inject]
        public required PrinterService PrinterService { get; set; }
        [Inject]
        public required NavigationManager NavManager { get; set; }
        [Inject]
        public required AnalyticsService AnalyticsService { get; set; }
        [Inject]
        public required IJSRuntime JS { get; set; }
        /// <summary>
        /// Set in OnInitialized and reset to null in Dispose, so it is non-null only while a page
        /// is alive.
        /// </summary>
        public static CardEditor? Instance { get; private set; }
        /// <summary>
        /// Static, so its value outlives a single page instance; InitializeCardDesign replaces it
        /// with a new instance only for a saved card that has no path, and sends whatever it holds,
        /// possibly null, to the editor when a blank design starts.
        /// </summary>
        public static Features? Features;
        private Interfaces.ColorPickerMode ColorPickerMode;
        /// <summary>
        /// Searched by Identifier in SetInitialColorForPicker; the lookup reads each entry it
        /// passes, so the slots it visits before a match must hold pickers.
        /// </summary>
        private HUBColorPicker[] colorPickers = new HUBColorPicker[15];

        #region JS Modules
        /// <summary>
        /// Imported on first render. CallJsFunction skips calls while this is null, but the save,
        /// setCardType and hide-warning calls use it directly and assume the import has finished.
        /// </summary>
        private IJSObjectReference? editorModule;
        private IJSObjectReference? zoomModule;
        /// <summary>
        /// Used only by TrackCardContentAnalytics, after a successful save.
        /// </summary>
        private IJSObjectReference? analyticsModule;
        #endregion

        /// <summary>
        /// Registration returned by RegisterLocationChangingHandler; disposing it in Dispose stops
        /// OnLocationChanged from running for later navigations.
        /// </summary>
        private IDisposable? locationChangeHandler;
        /// <summary>
        /// Created in InitializeEditorJS and passed to the editor so its JS can call the
        /// [JSInvokable] methods below; disposed with the page.
        /// </summary>
        private DotNetObjectReference<CardEditor>? dotNetRef;
        private ILog logger;

        /// <summary>
        /// Cleared once InitializeCardDesign has loaded a design.
        /// </summary>
        private bool loading = true;
        private bool positionCollapsed = false;
        private bool transformCollapsed = false;
        /// <summary>
        /// Path of the spreadsheet linked to the card; empty means no link, and
        /// ProcessSelectedSpreadsheet then clears the layout and the column buttons.
        /// </summary>
        private string selectedSpreadsheet = string.Empty;
        private bool elementsCollapsed = false;
        private bool panelsVisible = false;
        /// <summary>
        /// Column layout of the linked spreadsheet; when non-null it is written to the
        /// "spreadsheet" key of saved JSON, and null means no link.
        /// </summary>
        private SpreadsheetLayout? spreadsheetLayout;
        /// <summary>
        /// Encoding settings for the card; when non-null they are written to the "encoding" key of
        /// saved JSON.
        /// </summary>
        private EncodingData? encodingData;
        private bool encodingValidationSuccess;
        /// <summary>
        /// Distinguishes "not validated yet" from "validated and failed", which both leave
        /// encodingValidationSuccess false.
        /// </summary>
        private bool hasEncodingValidationRun;
        private List<string> encodingValidationErrors = [];
        /// <summary>
        /// Read once per page instance from the fonts installed on the machine.
        /// </summary>
        private System.Drawing.FontFamily[] fontFamilies = new System.Drawing.Text.InstalledFontCollection().Families;

        /// <summary>
        /// When non-empty, InitializeSpreadsheet links this spreadsheet instead of any spreadsheet
        /// stored in the card.
        /// </summary>
        [SupplyParameterFromQuery]
        public string OpenSpreadsheetPath { get; set; } = string.Empty;

        public CardEditor()
        {
            logger = this.GetLogger();
        }

        /// <summary>
        /// Runs before the first render, so no JS module exists yet and only .NET-side hooks are
        /// set here. The close function makes closing the app go through AskToSave. Each connected,
        /// set-up printer adds the name prefixes of its supported card types, so a prefix shared by
        /// two printers appears twice.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Instance = this;
            UpdateTitle();
            MauiProgram.SetCloseFunction(AskToSave);
            SpreadsheetService.RecentSpreadsheetsUpdated += OnRecentSpreadsheetsUpdated;

            foreach (var printer in PrinterService.ConnectedAndSetupPrinters)
            {
                this.compatibleCardTypes.AddRange(CardType.GetSupportedCardTypes(printer.ModelInfo).Select(c => c.namePrefix));
            }
        }

        /// <summary>
        /// Runs once, on the first render. Handlers come first so save and error events are caught;
        /// the modules come before InitializeEditorJS because CallJsFunction does nothing while
        /// editorModule is null; the card design comes before the spreadsheet because it fills
        /// spreadsheetLayout and selectedSpreadsheet, which the spreadsheet step reads.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            if (!firstRender)
                return;

            SetupEventHandlers();
            await InitializeModulesAndHandlers();
            await InitializeEditorJS();
            await InitializeCardDesign();
            await InitializeSpreadsheet();
        }

        /// <summary>
        /// Detaches from CardService, SpreadsheetService and SettingsManager so their events stop
        /// reaching a page that is gone, and releases the JS-side reference to this object.
        /// </summary>
        public void Dispose()
        {
            this.locationChangeHandler?.Dispose();
            CardService.OnCardSaved -= OnCardSaved;
            CardService.OnError -= OnCardError;
            dotNetRef?.Dispose();
            SpreadsheetService.RecentSpreadsheetsUpdated -= OnRecentSpreadsheetsUpdated;
            SettingsManager.OnSettingsUpdated -= UpdateSettings;
            Instance = null;
        }

        /// <summary>
        /// Navigation guard with two branches. A target ending in "/print" keeps the editor state:
        /// the current JSON plus spreadsheet and encoding data goes into CurrentOpenCard and
        /// IsSavedCardOpen is set, so InitializeCardDesign reloads it on return. Any other target
        /// asks to save first: Cancel blocks the navigation and keeps every hook in place, No
        /// closes the card, and Yes or None go ahead.
        /// </summary>
        public async ValueTask OnLocationChanged(LocationChangingContext context)
        {
            if (!context.TargetLocation.EndsWith("/print"))
            {
                // Leaving page entirely

                var result = await AskToSave();
                if (result == ConfirmationResult.Cancel)
                {
                    context.PreventNavigation();
                    return;
                }
                else if (result == ConfirmationResult.No)
                {
                    this.CardService.Close();
                }

                // Reached for Yes, No and None; with the flag cleared, a later AskToSave returns
                // None without a prompt.
                this.CardService.IsDirty = false;
            }
            else
            {
                // Keep track of current state when moving to print page
                string json = await editorModule!.InvokeAsync<string>("save");
                json = AddSpreadsheetAndEncodingToJson(json);
                this.CardService.CurrentOpenCard.json = json;
                this.CardService.IsSavedCardOpen = true;
            }

            // Both non-cancelled branches end here, removing the close prompt and the settings
            // handler because the page is being left.
            MauiProgram.SetCloseFunction(null);
            SettingsManager.OnSettingsUpdated -= UpdateSettings;
        }

        /// <summary>
        /// Hands the header a function rather than a string, so the card name and saved state are
        /// read from CardService each time the header evaluates it; an unnamed dirty card gives the
        /// NewCardDesign text followed by the Unsaved text in brackets.
        /// </summary>
        public void UpdateTitle()
        {
            Components.Header.Instance.SetTitle(() =>
            {
                var cardName = string.IsNullOrWhiteSpace(CardService.CurrentOpenCard.name) ? Localizations.NewCardDesign : CardService.CurrentOpenCard.name;
                var dirtyText = CardService.IsDirty ? Localizations.Unsaved : Localizations.Saved;
                return $"{cardName} ({dirtyText})";
            });
        }

        /// <summary>
        /// Imports the editor, zoom and analytics modules in turn. The location-changing handler is
        /// registered only after editorModule exists, which the print branch of OnLocationChanged
        /// needs for its save call.
        /// </summary>
        private async Task InitializeModulesAndHandlers()
        {
            editorModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/card-editor.js");
            zoomModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/modules/zoom.js");
            analyticsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/modules/analytics.js");
            locationChangeHandler = NavManager.RegisterLocationChangingHandler(OnLocationChanged);

            // Fixes position issues on page load
            await editorModule.InvokeVoidAsync("reset");
        }

        private void SetupEventHandlers()
        {
            CardService.OnCardSaved += OnCardSaved;
            CardService.OnError += OnCardError;
            SettingsManager.OnSettingsUpdated += UpdateSettings;
            ColorPickerMode = SettingsManager.Current.PreferredColorPickerMode;
        }

        private void OnCardSaved() => SetDirty(false);

        /// <summary>
        /// The error text from CardService is ignored; the same localized string is used for both
        /// title and message. Being async void, a failure in the dialog can't be awaited by the
        /// event's raiser.
        /// </summary>
        private async void OnCardError(string _) => await DialogManager.Instance.ShowMessageDialog(MessageDialog.MessageType.Error, Localizations.ErrorOpeningCard, Localizations.ErrorOpeningCard, Localizations.Continue);

        /// <summary>
        /// Order matters to the editor: the .NET reference, settings and app version (three
        /// components, major.minor.build) are sent before startDesigner.
        /// </summary>
        private async Task InitializeEditorJS()
        {
            await CallJsFunction("setDotNetRef", dotNetRef = DotNetObjectReference.Create(this));
            await CallJsFunction("setHUBSettings", SettingsManager.GetCurrentSettingsJson());
            await CallJsFunction("setHUBVersion", AppInfo.Current.Version.ToString(3));
            await CallJsFunction("startDesigner");
        }

        /// <summary>
        /// Two paths. A saved card is first passed through the converter module; with no file path,
        /// Features is reset, the card is marked dirty and IsSavedCardOpen is cleared, while a card
        /// with a path is loaded without changing the dirty flag. Its spreadsheet and encoding data
        /// are then read from the JSON and validated. A new design clears the shared state, sends
        /// features and the current card type's dimensions to the editor, creates blank sides and
        /// marks the card dirty. Both paths then end with the same loading, zoom, localisation and
        /// pen-colour steps.
        /// </summary>
        private async Task InitializeCardDesign()
        {
            if (this.CardService.IsSavedCardOpen)
            {
                this.CardService.CurrentOpenCard.json = await ConvertCardDesign(this.CardService.CurrentOpenCard.json);

                if (string.IsNullOrWhiteSpace(this.CardService.CurrentOpenCard.path))
                {
                    Features = new();
                    await CallJsFunction("fileOpened", this.CardService.CurrentOpenCard.json);
                    SetDirty(true);
                    this.CardService.IsSavedCardOpen = false;
                }
                else
                {
                    logger.Info($"Card designer opened file - {this.CardService.CurrentOpenCard.path}");
                    await CallJsFunction("fileOpened", this.CardService.CurrentOpenCard.json);
                }

                spreadsheetLayout = SpreadsheetLayout.ExtractFromJson(this.CardService.CurrentOpenCard.json);
                selectedSpreadsheet = spreadsheetLayout?.Path ?? string.Empty;
                encodingData = EncodingData.ExtractFromJson(this.CardService.CurrentOpenCard.json);
                await ValidateEncodingDataOnFileOpen();
            }
            else
            {
                // Default new card design
                logger.Info("Card designer opened new design");
                ClearCardEditorState();
                string currentCardType = JsonSerializer.Serialize(CardService.CurrentCardType);
                (int width, int height) = MagSharp.Constants.CardDimension.GetCardDimensions(CardService.CurrentCardType.CardSize);
                await CallJsFunction("setFeatures", JsonSerializer.Serialize(Features));
                await CallJsFunction("createBlankSides", width, height, currentCardType);
                await CallJsFunction("setupFeatures");
                await CallJsFunction("registerBlankCard");
                SetDirty(true);
            }


            logger.Info("Card designer finished loading");
            loading = false;
            // Re-renders with loading cleared before the zoom and localisation calls.
            StateHasChanged();
            await CallJsFunction("setupZoom");
            await SetCardEditorLocalizations();
            // Has an effect only if a picker with this identifier is registered; otherwise the
            // call is ignored.
            SetInitialColorForPicker("pen-color-input", "#000000");
        }

        /// <summary>
        /// A spreadsheet passed in the query takes priority over one stored in the card; only one
        /// of the two is processed.
        /// </summary>
        private async Task InitializeSpreadsheet()
        {
            // First launch
            if (!String.IsNullOrWhiteSpace(OpenSpreadsheetPath))
            {
                await ProcessPassedSpreadsheet();
            }
            else
            {
                // ProcessSpreadsheetLayout checks that the stored spreadsheet file still exists
                // and compares its structure; ProcessSelectedSpreadsheet then rebuilds the layout
                // from the selected file, or clears it, and updates the column buttons.
                await ProcessSpreadsheetLayout();
                await ProcessSelectedSpreadsheet();
            }
        }

        /// <summary>
        /// Returns None when nothing is unsaved, so callers proceed without a dialog. Yes tries to
        /// save, and a failed or abandoned save turns into Cancel so the caller stops; No is
        /// returned as is, meaning discard. Also serves as the app close function registered in
        /// OnInitialized.
        /// </summary>
        public async Task<ConfirmationResult> AskToSave()
        {
            ConfirmationResult result = ConfirmationResult.None;
            if (CardService.IsDirty)
            {
                result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.UnsavedChanges, Localizations.YouHaveUnsavedChanges, true, true);
                if (result == ConfirmationResult.Yes)
                {
                    if (!await SaveOrSaveAs())
                    {
                        result = ConfirmationResult.Cancel;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Called from .NET and from the editor's JS; the re-render goes through InvokeAsync so it
        /// runs on the renderer's dispatcher whichever thread calls.
        /// </summary>
        [JSInvokable]
        public void SetDirty(bool dirty)
        {
            CardService.IsDirty = dirty;
            UpdateTitle();
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Analytics run only when CardService reports a successful save; the outcome is not
        /// returned to the caller.
        /// </summary>
        public async Task SaveAs()
        {
            string json = await editorModule!.InvokeAsync<string>("save");
            json = AddSpreadsheetAndEncodingToJson(json);
            if (CardService.SaveAs(json))
            {
                await TrackCardContentAnalytics(json);
            }

        }

        /// <summary>
        /// Same steps as SaveAs, but the result is returned so AskToSave can turn a failed save
        /// into Cancel.
        /// </summary>
        [JSInvokable]
        public async Task<bool> SaveOrSaveAs()
        {
            string json = await editorModule!.InvokeAsync<string>("save");
            json = AddSpreadsheetAndEncodingToJson(json);
            bool saved = CardService.SaveOrSaveAs(json);
            if (saved)
            {
                await TrackCardContentAnalytics(json);
            }

            return saved;
        }

        /// <summary>
        /// A dirty card is offered for saving first; Cancel aborts the open, while Yes and No
        /// continue. Nothing else happens when CardService reports the file was not opened.
        /// </summary>
        [JSInvokable]
        public async Task Open()
        {
            if (CardService.IsDirty)
            {
                if (await AskToSave() == ConfirmationResult.Cancel)
                {
                    return;
                }
            }

            (bool opened, DateTime lastAccess) = CardService.OpenFromFile();

            if (opened)
            {
                await OpenCommon();

                // Time since the file was last accessed, truncated to whole minutes: 1 day, 3
                // hours, 5 minutes and 42 seconds becomes "1:03:05" in the d:hh:mm format.
                var difference = DateTime.Now - lastAccess;
                var normalisedDifference = new TimeSpan(difference.Days, difference.Hours, difference.Minutes, 0);
                var diffString = normalisedDifference.ToString(@"d\:hh\:mm");
                string eventContent = $"Diff: {diffString}";
                AnalyticsService?.TrackEvent("Design_Editor_Opened_File", eventContent);
                logger.Info($"Card designer opened file - {this.CardService.CurrentOpenCard.path}");
            }
        }

        /// <summary>
        /// The last-access time is read before the card is opened, so any access made while opening
        /// can't change the figure. The result of CardService.Open is not checked before OpenCommon
        /// runs.
        /// </summary>
        public async Task OpenExternal(string filePath)
        {
            DateTime lastAccess = File.GetLastAccessTime(filePath);
            CardService.Open(filePath);
            await OpenCommon();

            var difference = DateTime.Now - lastAccess;
            var normalisedDifference = new TimeSpan(difference.Days, difference.Hours, difference.Minutes, 0);
            var diffString = normalisedDifference.ToString(@"d\:hh\:mm");
            string eventContent = $"Diff: {diffString}";
            AnalyticsService?.TrackEvent("Opened_External_File", eventContent);
            logger.Info($"Card designer opened external file - {this.CardService.CurrentOpenCard.path}");
        }

        /// <summary>
        /// Shared by Open and OpenExternal. The JSON is converted and sent to the editor, then the
        /// previous card's spreadsheet and encoding state is cleared before the new card's values
        /// are read, so nothing from the old card carries over. SetDirty(false) runs last, so it
        /// overrides any dirty flag set by the spreadsheet comparison or relink steps during this
        /// call.
        /// </summary>
        public async Task OpenCommon()
        {
            CardService.CurrentOpenCard.json = await ConvertCardDesign(CardService.CurrentOpenCard.json);
            await CallJsFunction("fileOpened", CardService.CurrentOpenCard.json);
            ClearCardEditorState();

            spreadsheetLayout = SpreadsheetLayout.ExtractFromJson(CardService.CurrentOpenCard.json);
            selectedSpreadsheet = spreadsheetLayout?.Path ?? string.Empty;
            encodingData = EncodingData.ExtractFromJson(CardService.CurrentOpenCard.json);
            await ProcessSpreadsheetLayout();
            await ProcessSelectedSpreadsheet();
            await ValidateEncodingDataOnFileOpen();
            // Through the renderer's dispatcher: another instance's handover (MauiProgram.HandleAppAction) calls
            // this from its activation thread.
            await InvokeAsync(StateHasChanged);
            SetDirty(false);
        }

        /// <summary>
        /// Gives the converter a table of card sizes keyed by size name, each with width and height
        /// from MagSharp's constants. The converter module is imported for each call and released
        /// by await using.
        /// </summary>
        private async Task<string> ConvertCardDesign(string cardDesignJson)
        {
            var cardSizeMap = new Dictionary<string, object>()
            {
                { "CR80", new { width = MagSharp.Constants.CardDimension.Cr80Width, height = MagSharp.Constants.CardDimension.Cr80Height } },
                { "CR79", new { width = MagSharp.Constants.CardDimension.Cr79Width, height = MagSharp.Constants.CardDimension.Cr79Height } },
                { "Xtended", new { width = MagSharp.Constants.CardDimension.XtendedWidth, height = MagSharp.Constants.CardDimension.XtendedHeight } },
                { "Xtended (140mm)", new { width = MagSharp.Constants.CardDimension.Xtended140Width, height = MagSharp.Constants.CardDimension.Xtended140Height } },
            };

            string cardSizeJson = JsonSerializer.Serialize(cardSizeMap);

            await using var module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/modules/converter.js");
            return await module.InvokeAsync<string>("convertCardDesign", cardDesignJson, cardSizeJson);
        }

        /// <summary>
        /// Sets the "encoding" and "spreadsheet" keys on the root object only for non-null fields,
        /// so keys already present in the editor's JSON stay when a field is null. A literal "null"
        /// document returns the input unchanged; a parse error, or a root that is not an object,
        /// throws inside the try, is logged, and the unchanged input is returned.
        /// </summary>
        private string AddSpreadsheetAndEncodingToJson(string cardJson)
        {
            try
            {
                // Parse the existing card design JSON
                var jsonNode = JsonNode.Parse(cardJson);
                if (jsonNode == null)
                {
                    return cardJson;
                }

                // Add encoding if exists
                if (encodingData is not null)
                {
                    jsonNode["encoding"] = JsonSerializer.SerializeToNode(encodingData);
                }

                // Add spreadsheet metadata if exists
                if (spreadsheetLayout is not null)
                {
                    jsonNode["spreadsheet"] = JsonSerializer.SerializeToNode(spreadsheetLayout);
                }

                // Return the updated JSON
                return jsonNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                logger.Error("Error merging encoding data into JSON", ex);
                return cardJson; // Return original if there's an error
            }
        }

        /// <summary>
        /// Stores the current state in CurrentOpenCard before navigating; the navigation then
        /// passes through OnLocationChanged, whose "/print" branch saves the state again.
        /// </summary>
        [JSInvokable]
        public async void GoToPrint()
        {
            string json = await editorModule!.InvokeAsync<string>("save");
            json = AddSpreadsheetAndEncodingToJson(json);
            this.CardService.CurrentOpenCard.json = json;
            this.CardService.IsSavedCardOpen = true;
            NavManager.NavigateTo("/carddesign/print");
        }

        /// <summary>
        /// The module returns a flat array of name, value pairs, so ["A","x","B","y"] tracks A with
        /// x and B with y. With an odd length the last read goes out of range; the exception is
        /// caught and logged after the earlier pairs have been tracked. The super event covers
        /// every pair and is disposed when the try block ends.
        /// </summary>
        private async Task TrackCardContentAnalytics(string json)
        {
            try
            {
                using var _ = AnalyticsService?.StartSuperEvent("Save_Event");
                var analyticsData = await analyticsModule!.InvokeAsync<string[]>("getCardContentForAnalytics", json);

                for (int i = 0; i < analyticsData.Length; i += 2)
                {
                    AnalyticsService?.TrackEvent(analyticsData[i], analyticsData[i + 1]);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error tracking card content analytics", ex);
            }
        }

        /// <summary>
        /// Clears every type's selected flag before setting the new one, so exactly one type is
        /// flagged. For analytics, a prefix containing "Xtended" gets its height in mm appended,
        /// giving "prefix h" for height h. The editor call is started but not awaited.
        /// </summary>
        public void ChangeCardType(CardType newType)
        {
            // Sets the current card to selected after deserialisation to prevent failure due to passing null from JS
            CardType.AllTypes.ForEach(t => t.selected = false);
            newType.selected = true;

            string cleanedName = CardService.CurrentCardType.namePrefix;
            if (CardService.CurrentCardType.namePrefix.Contains("Xtended"))
            {
                cleanedName += $" {CardService.CurrentCardType.heightMM}";
            }

            string newCleanedName = newType.namePrefix;
            if (newType.namePrefix.Contains("Xtended"))
            {
                newCleanedName += $" {newType.heightMM}";
            }

            CardService.CurrentCardType = newType;
            AnalyticsService?.TrackEvent("Card_Dimension_Change", "OLD " + cleanedName + " NEW " + newCleanedName);
            (int width, int height) = MagSharp.Constants.CardDimension.GetCardDimensions(newType.CardSize);
            editorModule!.InvokeVoidAsync("setCardType", width, height, JsonSerializer.Serialize(newType));
        }

        /// <summary>
        /// Called from JS with a type name and pixel size; a type is selected only when all three
        /// match. With no match every flag ends up false and CardService keeps its previous type.
        /// </summary>
        [JSInvokable]
        public void SetSelectedDimensions(string name, int widthPixels, int heightPixels)
        {
            CardType.AllTypes.ForEach(t => t.selected = t.name == name && t.widthPixels == widthPixels && t.heightPixels == heightPixels);
            var selectedType = CardType.AllTypes.FirstOrDefault(t => t.selected);
            if (selectedType != null)
            {
                CardService.CurrentCardType = selectedType;
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Scales the card's pixel size by 0.03 and floors it for a preview swatch; a width of 1000
        /// pixels gives "width: 30px;".
        /// </summary>
        private string GetCardTypeCSS(CardType type)
        {
            string widthCss = $"width: {Math.Floor(type.widthPixels * 0.03f)}px;";
            string heightCss = $"height: {Math.Floor(type.heightPixels * 0.03f)}px;";
            string colourCss = "background-color: white;";

            return widthCss + heightCss + colourCss;
        }

        /// <summary>
        /// Persists the choice in settings, then hides the warning in the editor without awaiting
        /// the JS call.
        /// </summary>
        public void DontShowJPEGWarning()
        {
            var currentSettings = SettingsManager.Current;
            currentSettings.ShowJPEGWarning = false;
            SettingsManager.SaveSettings(currentSettings);
            editorModule!.InvokeVoidAsync("hideJPEGWarning");
        }

        public void DontShowXtended140Warning()
        {
            var currentSettings = SettingsManager.Current;
            currentSettings.ShowXtended140Warning = false;
            SettingsManager.SaveSettings(currentSettings);
            editorModule!.InvokeVoidAsync("hideXtended140Warning");
        }

        /// <summary>
        /// Prefers the in-app support page for the first set-up printer that supports Xtended
        /// cards, with the printer id and an encoded query; without such a printer an external
        /// browser opens instead, and that call is not awaited.
        /// </summary>
        private void OpenXtendedCardSupport()
        {
            PrinterInfo? supportedPrinter = PrinterService.AllPrinters.Find(p => p.Setup && p.ModelInfo.SupportsXtended);
            if (supportedPrinter is not null)
            {
                string encodedQuery = Utilities.EncodeStringForURL("Xtended card");
                string queryParams = $"?PrinterId={supportedPrinter.Id}&TroubleshootingQuery={encodedQuery}";
                NavManager.NavigateTo($"/support/printer{queryParams}");
            }
            else
            {
                Browser.Default.OpenAsync("https://support.cardprinter.example/guides/e-plus/");
            }
        }

        /// <summary>
        /// Fills a resource string with the width of the first card type that is 140 mm wide, as
        /// {0}, and a localized unit, as {1}. With units set to "in" the width is converted by
        /// MMtoIN and printed without rounding; any other unit setting prints millimetres. Returns
        /// an empty string when no such type exists.
        /// </summary>
        private string FormatXtendedCardString(string resxString)
        {
            var xtended = CardType.AllTypes.FirstOrDefault(t => t.widthMM == 140);
            if (xtended == null)
            {
                return string.Empty;
            }

            if (SettingsManager.Current.UnitsOfMeasurement == "in")
            {
                float inchesExact = CardType.MMtoIN(xtended.widthMM);
                return string.Format(resxString, inchesExact.ToString(), Utilities.GetLocalizedUnitAbbr("in"));
            }
            else
            {
                return string.Format(resxString, xtended.widthMM.ToString(), Utilities.GetLocalizedUnitAbbr("mm"));
            }
        }

        public void TogglePositionCollapsed()
        {
            positionCollapsed = !positionCollapsed;
            this.StateHasChanged();
        }

        public void ToggleTransformCollapsed()
        {
            transformCollapsed = !transformCollapsed;
            this.StateHasChanged();
        }

        /// <summary>
        /// Settings-change handler, async void so it matches the event. Localised strings are
        /// re-sent before the new settings, then the page re-renders.
        /// </summary>
        public async void UpdateSettings()
        {
            await SetCardEditorLocalizations();
            await CallJsFunction("updateHUBSettings", SettingsManager.GetCurrentSettingsJson());
            this.StateHasChanged();
        }

        /// <summary>
        /// Sends localised element and barcode labels to the editor as one JSON object with
        /// camelCase keys.
        /// </summary>
        private async Task SetCardEditorLocalizations()
        {
            await CallJsFunction("setLocalisedStrings", JsonSerializer.Serialize(new
            {
                text = Localizations.Text,
                shape = Localizations.Shape,
                image = Localizations.Image,
                line = Localizations.Line,
                pen = Localizations.Pen,
                qrcode = Localizations.QRCode,
                barcode = Localizations.Barcode,
                polygon = Localizations.Polygon,
                ean8Description = Localizations.EAN8Description,
                ean13Description = Localizations.EAN13Description,
                code11Description = Localizations.Code11Description,
                code3993Description = Localizations.Code39_93Description,
                code128Description = Localizations.Code128Description,
                codabarDescription = Localizations.CodabarDescription,
                upload = Localizations.Upload,
                front = Localizations.Front,
                backside = Localizations.BackSide,
                notLinked = Localizations.NotLinked
            }));
        }

        /// <summary>
        /// Returns input attribute values as strings. Any unit setting other than "in" gets the
        /// millimetre values, and an unlisted ValueType gets "1.0"; for example PositionMax is "10"
        /// in inches and "250" otherwise.
        /// </summary>
        public static string GetUnitDependentValue(ValueType valueType)
        {
            return valueType switch
            {
                ValueType.Increment => SettingsManager.Current.UnitsOfMeasurement == "in" ? "0.1" : "1.0",
                ValueType.Minimum => SettingsManager.Current.UnitsOfMeasurement == "in" ? "0.05" : "1.0",
                ValueType.PositionMin => SettingsManager.Current.UnitsOfMeasurement == "in" ? "-10" : "-250",
                ValueType.PositionMax => SettingsManager.Current.UnitsOfMeasurement == "in" ? "10" : "250",
                _ => "1.0"
            };
        }

        /// <summary>
        /// Ignores an unknown identifier or a blank colour, leaving the picker as it is.
        /// </summary>
        [JSInvokable]
        public void SetInitialColorForPicker(string identifier, string color)
        {
            var picker = colorPickers.FirstOrDefault(p => p.Identifier == identifier);
            if (picker != null && !String.IsNullOrWhiteSpace(color))
            {
                picker.SetColorFromDesign(color);
            }
        }

        private void ToggleElementsPanel()
        {
            elementsCollapsed = !elementsCollapsed;
            this.StateHasChanged();
        }

        #region Suggested Dye Film

        private List<string> suggestedDyeFilms = [];

        /// <summary>
        /// Colour on either side takes priority over resin, and resin-only picks the white or black
        /// entry by isDark; with no flags the list is emptied. Any true flag lands in one of the
        /// first three branches, so the list is always replaced before the double-sided check. A
        /// double-sided card with colour on exactly one side and resin on the other also gets a
        /// second entry: front colour with back resin gives ["MA300YMCKO", "MA250YMCKOK"].
        /// </summary>
        [JSInvokable]
        public void SetSuggestedDyeFilms(bool isFrontColour, bool isFrontResin, bool isBackColour, bool isBackResin, bool isDoubleSided, bool isDark)
        {
            if (!isFrontColour && !isFrontResin && !isBackColour && !isBackResin)
            {
                suggestedDyeFilms = [];
            }
            else if (isFrontColour || isBackColour)
            {
                suggestedDyeFilms = ["MA300YMCKO"];
            }
            else if (isFrontResin || isBackResin)
            {
                suggestedDyeFilms = isDark ? ["MA1000K-WHITE"] : ["MA1000K-BLACK"];
            }

            if (isDoubleSided)
            {
                if ((isFrontColour && !isBackColour && isBackResin) || (isBackColour && !isFrontColour && isFrontResin))
                {
                    suggestedDyeFilms.Add("MA250YMCKOK");
                }
            }

            // Only a non-empty suggestion list is reported to analytics, as a space-separated
            // string.
            if (suggestedDyeFilms.Any())
            {
                string eventContent = string.Join(" ", suggestedDyeFilms);
                AnalyticsService?.TrackEvent("Suggested_Dye_Films", eventContent);
            }

            this.StateHasChanged();
        }
        #endregion

        #region Spreadsheet Methods
        /// <summary>
        /// Filled in OnInitialized with the name prefixes of card types that connected printers
        /// support.
        /// </summary>
        private List<string> compatibleCardTypes = [];
        private void OnRecentSpreadsheetsUpdated() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Any change of selection drops the encoding data and the existing column buttons before
        /// the new spreadsheet, or none, is processed; the card is then marked dirty.
        /// </summary>
        private async Task SpreadsheetSelectionChanged()
        {
            encodingData = null;
            await CallJsFunction("removeColumnButtons");
            await ProcessSelectedSpreadsheet();
            AnalyticsService.TrackEvent("Spreadsheet_Selection_Dropdown_Menu", string.Empty);
            SetDirty(true);
        }
        #endregion

        /// <summary>
        /// Does nothing when the card has no stored layout. An existing file is added to the recent
        /// list if absent, selected and compared with the stored structure. A missing file clears
        /// the selection and shows an error, after which ProcessSelectedSpreadsheet clears the
        /// layout.
        /// </summary>
        private async Task ProcessSpreadsheetLayout()
        {
            if (spreadsheetLayout == null)
            {
                return;
            }

            if (File.Exists(spreadsheetLayout.Path))
            {
                if (!SpreadsheetService.RecentSpreadsheets.Any(s => s.Path == spreadsheetLayout.Path))
                {
                    SpreadsheetService.AddRecentSpreadsheet(spreadsheetLayout.Path);
                }

                selectedSpreadsheet = spreadsheetLayout.Path;
                await CompareSpreadsheets();
            }
            else
            {
                selectedSpreadsheet = string.Empty;
                await DialogManager.Instance.ShowMessageDialog(
                    MessageType.Error,
                    Localizations.SpreadsheetNotFound,
                    string.Format(Localizations.CouldNotFindSpreadsheetFile, spreadsheetLayout.Path),
                    Localizations.Continue);
            }
        }

        /// <summary>
        /// The layout is rebuilt from the file each time, replacing the one read from the card's
        /// JSON, and the editor receives a column button per column in the new layout.
        /// </summary>
        private async Task ProcessSelectedSpreadsheet()
        {
            if (string.IsNullOrWhiteSpace(selectedSpreadsheet))
            {
                spreadsheetLayout = null;
                await CallJsFunction("removeColumnButtons");
            }
            else
            {
                Spreadsheet spreadsheet = new Spreadsheet(selectedSpreadsheet);
                spreadsheetLayout = spreadsheet.GetLayout();
                await CallJsFunction("createColumnButtons", spreadsheetLayout.ToJson());
            }
        }

        /// <summary>
        /// Links the spreadsheet passed in the query; the card is marked dirty because the link is
        /// not yet in its saved file.
        /// </summary>
        private async Task ProcessPassedSpreadsheet()
        {
            selectedSpreadsheet = OpenSpreadsheetPath;
            Spreadsheet spreadsheet = new Spreadsheet(selectedSpreadsheet);
            spreadsheetLayout = spreadsheet.GetLayout();
            await CallJsFunction("createColumnButtons", spreadsheetLayout.ToJson());
            await CallJsFunction("onDataClicked");
            StateHasChanged();
            SetDirty(true);
        }

        /// <summary>
        /// Called only after ProcessSpreadsheetLayout has checked that spreadsheetLayout is set and
        /// its file exists. When the structure differs, the changed columns are unlinked in the
        /// editor and the card is marked dirty before the user is asked whether to relink.
        /// </summary>
        private async Task CompareSpreadsheets()
        {
            Spreadsheet spreadsheet = new Spreadsheet(spreadsheetLayout.Path);
            SpreadsheetLayout currentLayout = spreadsheet.GetLayout();
            if (spreadsheetLayout.Equals(currentLayout))
            {
                return;
            }

            List<string> changedColumns = spreadsheetLayout.GetChangedColumns(currentLayout);
            // The card takes the new structure, so a save stores it and a relink sends it.
            spreadsheetLayout = currentLayout;
            await CallJsFunction("unlinkColumns", changedColumns);
            SetDirty(true);

            ConfirmationResult result = await DialogManager.Instance.ShowConfirmationDialog(
                Localizations.DataSourceModified,
                Localizations.SpreadsheetStructureModifiedUpdateQuestion,
                false,
                true,
                null);
            if (result == ConfirmationResult.Yes)
            {
                await ShowRelinkDialog();
            }
        }

        /// <summary>
        /// Gathers the elements of both sides (true for front, false for back) and the
        /// spreadsheet's data model for the relink dialog. A null result means the dialog was
        /// dismissed and nothing changes; otherwise the returned element-to-column map is applied
        /// in the editor together with the current layout.
        /// </summary>
        private async Task ShowRelinkDialog()
        {
            List<CardElement> frontElements = await editorModule.InvokeAsync<List<CardElement>>("getCardElements", true);
            List<CardElement> backElements = await editorModule.InvokeAsync<List<CardElement>>("getCardElements", false);
            SpreadsheetDataModel dataModel = new Spreadsheet(spreadsheetLayout.Path).GetDataModel();

            Dictionary<Guid, string> relinkedColumns = await DialogManager.Instance.ShowRelinkSpreadsheetDialog(dataModel, frontElements, backElements);
            if (relinkedColumns == null)
            {
                return;
            }

            await CallJsFunction("relinkSpreadsheetColumns", relinkedColumns, spreadsheetLayout.ToJson());
            await DialogManager.Instance.ShowMessageDialog(
                MessageType.Success,
                Localizations.Success,
                Localizations.CardElementsRelinkedSuccessfully,
                Localizations.Continue);
            AnalyticsService.TrackEvent("Spreadsheet_Linking_Modal_Opened", string.Empty, null);
            SetDirty(true);
        }

        /// <summary>
        /// Does nothing until editorModule has been imported, so calls made before the first render
        /// are dropped rather than failing.
        /// </summary>
        private async Task CallJsFunction(string functionName, params object[] args)
        {
            if (editorModule != null)
            {
                await editorModule.InvokeVoidAsync(functionName, args);
            }
        }

        private async Task CallZoomFunction(string functionName, params object[] args)
        {
            if (zoomModule != null)
            {
                await zoomModule.InvokeVoidAsync(functionName, args);
            }
        }

        /// <summary>
        /// Resets every spreadsheet and encoding field, so a newly loaded card starts with no link
        /// and no validation result.
        /// </summary>
        private void ClearCardEditorState()
        {
            selectedSpreadsheet = string.Empty;
            spreadsheetLayout = null;
            encodingData = null;
            encodingValidationSuccess = false;
            encodingValidationErrors.Clear();
            hasEncodingValidationRun = false;
            logger.Debug("CardEditor state cleared for new file load");
        }

        /// <summary>
        /// Only records the flag; no re-render happens here.
        /// </summary>
        [JSInvokable]
        public void SetPanelsVisible(bool visible)
        {
            panelsVisible = visible;
        }

        /// <summary>
        /// True only when the panels are visible and the encoding status is not hidden, which needs
        /// encoding tracks and a validation message.
        /// </summary>
        private bool ShouldAdjustForEncoding()
        {
            return panelsVisible && !GetEncodingStatusClass().Contains("hidden");
        }

        /// <summary>
        /// Passes the current encoding data and the recent-spreadsheet entry for the selected path,
        /// which is null when none is selected or it is not in the recent list. The dialog's result
        /// replaces encodingData and is revalidated, and the card is marked dirty however the
        /// dialog closed.
        /// </summary>
        private async Task ShowEncodingDialog()
        {
            RecentSpreadsheetEntry? selectedEntry = string.IsNullOrWhiteSpace(selectedSpreadsheet)
                ? null
                : SpreadsheetService.RecentSpreadsheets.Find(s => s.Path == selectedSpreadsheet);
            encodingData = await DialogManager.Instance.ShowEncodingDialog(encodingData, selectedEntry);
            await ValidateEncodingDataOnFileOpen();
            SetDirty(true);
            StateHasChanged();
            AnalyticsService?.TrackEvent("Encoding_Modal_Opened", string.Empty, null);
        }

        /// <summary>
        /// Flags are reset first, so null encoding data leaves the state "not run". On success the
        /// error list stays empty and a null ValidationSuccess counts as false; on an exception the
        /// list is replaced with the exception's message and the run still counts as done.
        /// </summary>
        private async Task ValidateEncodingDataOnFileOpen()
        {
            encodingValidationSuccess = false;
            encodingValidationErrors.Clear();
            hasEncodingValidationRun = false;

            if (encodingData == null)
            {
                return;
            }

            try
            {
                await EncodingService.ValidateAndPopulateEncodingDataAsync(encodingData, spreadsheetLayout, SpreadsheetService);
                encodingValidationSuccess = encodingData.ValidationSuccess ?? false;
                hasEncodingValidationRun = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                logger.Error("Error validating encoding data on file open", ex);
                encodingValidationSuccess = false;
                encodingValidationErrors = new List<string> { ex.Message };
                hasEncodingValidationRun = true;
                StateHasChanged();
            }
        }

        private bool HasEncodingTracks()
        {
            return encodingData?.Tracks?.Any() ?? false;
        }

        /// <summary>
        /// When the encoding data has tracks and its own validation message, its ValidationSuccess
        /// decides, with null treated as false; otherwise the page's validation flags decide.
        /// </summary>
        private bool ShowEncodingDataIcon()
        {
            if (HasEncodingTracks() && !string.IsNullOrEmpty(encodingData.ValidationMessage))
            {
                return encodingData.ValidationSuccess ?? false;
            }

            return hasEncodingValidationRun && encodingValidationSuccess;
        }

        /// <summary>
        /// Mirrors ShowEncodingDataIcon, but a null ValidationSuccess shows neither icon in the
        /// first branch.
        /// </summary>
        private bool ShowEncodingDataErrorIcon()
        {
            if (HasEncodingTracks() && !string.IsNullOrEmpty(encodingData.ValidationMessage))
            {
                return encodingData.ValidationSuccess == false;
            }

            return hasEncodingValidationRun && !encodingValidationSuccess;
        }

        /// <summary>
        /// Returns the "hidden" class unless the encoding data has tracks and a non-empty
        /// validation message.
        /// </summary>
        private string GetEncodingStatusClass()
        {
            if (!HasEncodingTracks())
            {
                return "hidden";
            }

            if (string.IsNullOrEmpty(encodingData?.ValidationMessage))
            {
                return "hidden";
            }

            return string.Empty;
        }

        /// <summary>
        /// One line per distinct localised message, so two errors with the same code give a single
        /// line.
        /// </summary>
        private string GetEncodingValidationErrorTooltip()
        {
            if (encodingData?.ValidationErrors == null || encodingData.ValidationErrors.Count <= 0)
            {
                return string.Empty;
            }

            return string.Join("\n", encodingData.ValidationErrors
                .Select(e => EncodingService.GetLocalizedErrorMessage(e.ErrorCode))
                .Distinct());
        }

        /// <summary>
        /// Called from JS; re-renders through the dispatcher so the encoding icons reflect the
        /// data's current validation state.
        /// </summary>
        [JSInvokable]
        public void UpdateEncodingStatus()
        {
            InvokeAsync(StateHasChanged);
        }
    }
}
