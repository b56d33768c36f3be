namespace ElmeVio.Pages.Spreadsheets
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.JSInterop;
    using ElmeVio;
    using ElmeVio.Components;
    using ElmeVio.Components.Dialogs;
    using ElmeVio.Data.Settings;
    using ElmeVio.Data.Spreadsheets;
    using ElmeVio.Data;
    using ElmeVio.FilePickers;
    using ElmeVio.Resources;
    using ElmeVio.APIServices;
    using BlazorBootstrap;
    using System.Text.Json;
    using System.Drawing;
    
    /// <summary>
    /// Editor page. The table itself lives in the JS module spreadsheet-editor.js. This class keeps
    /// the Spreadsheet that gets saved, the dirty flag, and the prompts to save before leaving. JS
    /// calls back through the JSInvokable methods.
    /// </summary>
    [Route("/spreadsheets/editor")]
    public class SpreadsheetEditor : ComponentBase, IDisposable
    {
        /// <summary>
        /// Null until the spreadsheet has a file, either from the recent list or from a Save As.
        /// The title falls back to the new-spreadsheet name while it is null.
        /// </summary>
        private RecentSpreadsheetEntry? entry;
        /// <summary>
        /// Its JSON is only refreshed from the JS table at save, Save As and import. Between those,
        /// the table in JS holds the newer data.
        /// </summary>
        private Spreadsheet spreadsheet;
        private IJSObjectReference module;
        private DotNetObjectReference<SpreadsheetEditor> dotNetRef;
        /// <summary>
        /// True while the table has changes not written to a file. JS sets it through SetDirty, and
        /// every prompt to save checks it.
        /// </summary>
        private bool dirty;
        private IDisposable? locationChangeHandler;

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        public SpreadsheetService SpreadsheetService { get; set; }

        [Inject]
        public IJSRuntime JS { get; set; }

        [Inject]
        public AnalyticsService AnalyticsService { get; set; }

        /// <summary>
        /// Sequence numbers must stay fixed for each call and ascending, because Blazor matches
        /// them between renders. An added element gets new literal numbers, not computed ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "spreadsheet-editor");
            builder.AddAttribute(2, "b-1g4u7vfk1x");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "panel editor-ribbon");
            builder.AddAttribute(5, "b-1g4u7vfk1x");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ribbon-section");
            builder.AddAttribute(8, "b-1g4u7vfk1x");
            builder.OpenComponent<BlazorBootstrap.Icon>(9);
            builder.AddComponentParameter(10, "Name", IconName.Floppy);
            builder.AddComponentParameter(11, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOrSaveAs));
            builder.AddComponentParameter(13, "title", Localizations.Save);
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\r\n            ");
            builder.OpenComponent<BlazorBootstrap.Icon>(15);
            builder.AddComponentParameter(16, "Name", IconName.Floppy2);
            builder.AddComponentParameter(17, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAs));
            builder.AddComponentParameter(19, "title", Localizations.SaveAs);
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\r\n            ");
            builder.OpenComponent<BlazorBootstrap.Icon>(21);
            builder.AddComponentParameter(22, "Name", IconName.Folder2Open);
            builder.AddComponentParameter(23, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            builder.AddComponentParameter(25, "title", Localizations.Open);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n\r\n        ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "ribbon-section");
            builder.AddAttribute(29, "b-1g4u7vfk1x");
            builder.OpenComponent<BlazorBootstrap.Icon>(30);
            builder.AddComponentParameter(31, "Name", IconName.ArrowCounterclockwise);
            builder.AddComponentParameter(32, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(33, "id", "undo-button");
            // CallJsFunction does nothing until the module has loaded, so clicks made before that
            // are dropped.
            builder.AddComponentParameter(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallJsFunction("undo")));
            builder.AddComponentParameter(35, "title", Localizations.Undo);
            builder.CloseComponent();
            builder.AddMarkupContent(36, "\r\n            ");
            builder.OpenComponent<BlazorBootstrap.Icon>(37);
            builder.AddComponentParameter(38, "Name", IconName.ArrowClockwise);
            builder.AddComponentParameter(39, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(40, "id", "redo-button");
            builder.AddComponentParameter(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallJsFunction("redo")));
            builder.AddComponentParameter(42, "title", Localizations.Redo);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n\r\n        ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "ribbon-section");
            builder.AddAttribute(46, "b-1g4u7vfk1x");
            builder.OpenComponent<BlazorBootstrap.Icon>(47);
            builder.AddComponentParameter(48, "Name", IconName.Image);
            builder.AddComponentParameter(49, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportImage));
            builder.AddComponentParameter(51, "title", Localizations.AddImage);
            builder.CloseComponent();
            builder.AddMarkupContent(52, "\r\n            ");
            builder.OpenComponent<BlazorBootstrap.Icon>(53);
            builder.AddComponentParameter(54, "Name", IconName.Upload);
            builder.AddComponentParameter(55, "Class", "ribbon-icon highlight-on-hover");
            builder.AddComponentParameter(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportData));
            builder.AddComponentParameter(57, "title", Localizations.ImportFile);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n\r\n        ");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "ribbon-section");
            builder.AddAttribute(61, "b-1g4u7vfk1x");
            builder.OpenComponent<BlazorBootstrap.Icon>(62);
            builder.AddComponentParameter(63, "Name", IconName.Search);
            builder.AddComponentParameter(64, "Class", "ribbon-icon");
            builder.AddComponentParameter(65, "Style", "cursor: none");
            builder.CloseComponent();
            builder.AddMarkupContent(66, "\r\n            ");
            builder.OpenElement(67, "input");
            builder.AddAttribute(68, "id", "table-search-bar");
            builder.AddAttribute(69, "type", "text");
            builder.AddAttribute(70, "class", "rounded-input");
            builder.AddAttribute(71, "style", "align-self: center");
            // No text is passed. The module has to find the box through its id, so the id above
            // must stay as the module expects.
            builder.AddAttribute(72, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, () => CallJsFunction("searchTable")));
            builder.AddAttribute(73, "placeholder", Localizations.Search);
            builder.AddAttribute(74, "b-1g4u7vfk1x");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The module draws the table into this element, found by its id.
            builder.AddMarkupContent(75, "\r\n\r\n    <div id=\"table-container\" b-1g4u7vfk1x></div>\r\n\r\n    ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "panel bottom-panel");
            builder.AddAttribute(78, "b-1g4u7vfk1x");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "action-btn print-btn");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDataToCard));
            builder.AddAttribute(82, "b-1g4u7vfk1x");
            builder.AddContent(83, Localizations.AddDataToCard);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// JS interop and the elements above only exist after rendering, so setup runs once, on the
        /// first render. The order is: load the module, initialize it with a callback reference,
        /// send the labels, then load the data.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
            {
                return;
            }

            module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/spreadsheet-editor.js");
            // Kept in dotNetRef so Dispose can release it. JS uses it for StoreImage, SetDirty,
            // Open and SaveOrSaveAs.
            await module.InvokeVoidAsync("initializeEditor", dotNetRef = DotNetObjectReference.Create(this));
            await SetSpreadsheetLocalizations();

            // There are three sources, tried in order: a file named in the query, a spreadsheet
            // handed over through SpreadsheetService.CurrentSpreadsheet, or a fresh default table.
            if (!string.IsNullOrWhiteSpace(SpreadsheetPath))
            {
                // The path is looked up in RecentSpreadsheets, and that entry gives the title its
                // name.
                entry = SpreadsheetService.RecentSpreadsheets.Find(e => e.Path == SpreadsheetPath);
                spreadsheet = new Spreadsheet(entry.Path);
                    await module.InvokeVoidAsync("setData", spreadsheet.GetJson());
                dirty = false;
            }
            else if (SpreadsheetService.CurrentSpreadsheet != null)
            {
                spreadsheet = SpreadsheetService.CurrentSpreadsheet;
                await module.InvokeVoidAsync("setData", spreadsheet.GetJson());
                // Cleared so the handover is used only once. A later visit without a path starts a
                // new spreadsheet instead.
                SpreadsheetService.CurrentSpreadsheet = null;
                // A handed-over spreadsheet has not been written by this editor, so it starts out
                // marked unsaved.
                dirty = true;
            }
            else
            {
                await module.InvokeVoidAsync("setDefaultData");

                // Get the new default header and header row as json and create a new spreadsheet from it.
                string json = await module.InvokeAsync<string>("getData");
                spreadsheet = new Spreadsheet();
                spreadsheet.SetJson(json);
                dirty = true;
                AnalyticsService?.TrackEvent("Spreadsheet_Created");
            }

            // Closing the app goes through AskToSave while the editor is shown. This is cleared
            // again when navigating away.
            MauiProgram.SetCloseFunction(AskToSave);
            // Subscribed only here, after the first render. Dispose removes it regardless, which
            // C# allows even when the handler was never added.
            SettingsManager.OnSettingsUpdated += SettingsUpdated;
            locationChangeHandler = NavigationManager.RegisterLocationChangingHandler(OnLocationChanged);
            UpdateTitle();
        }

        /// <summary>
        /// Any field may still be null if the first render never finished, hence the null checks.
        /// The module's async dispose is started but not awaited, since Dispose is synchronous.
        /// </summary>
        public void Dispose()
        {
            locationChangeHandler?.Dispose();
            entry = null;
            spreadsheet?.Dispose();
            dotNetRef?.Dispose();
            _ = module?.DisposeAsync();
            AnalyticsService?.TrackEvent("Spreadsheet_Closed");
            SettingsManager.OnSettingsUpdated -= SettingsUpdated;
        }

        /// <summary>
        /// Called just before the navigation is about to happen.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async ValueTask OnLocationChanged(LocationChangingContext context)
        {
            // Cancel keeps the user on this page. Yes (saved), No and None all let navigation go
            // on, and the close prompt is removed because the editor is leaving.
            ConfirmationResult result = await AskToSave();
            if (result == ConfirmationResult.Cancel)
            {
                context.PreventNavigation();
            }
            else
            {
                MauiProgram.SetCloseFunction(null);
            }
        }

        /// <summary>
        /// Asks the user if they want to save if dirty. If they click yes and save fails, return Cancel, otherwise return the result they clicked.
        /// </summary>
        /// <returns></returns>
        public async Task<ConfirmationResult> AskToSave()
        {
            // None means nothing was unsaved and no dialog was shown.
            ConfirmationResult result = ConfirmationResult.None;

            if (dirty)
            {
                result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.UnsavedChanges, Localizations.YouHaveUnsavedChanges, true, true, null);

                if (result == ConfirmationResult.Yes)
                {
                    // A failed save includes the user leaving the Save As picker empty. Both cases
                    // become Cancel, so nothing unsaved is left behind by going on.
                    if (!await SaveOrSaveAs())
                    {
                        return ConfirmationResult.Cancel;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Asks the user if they want to save if dirty and keep the working.
        /// </summary>
        /// <returns></returns>
        public async Task<ConfirmationResult> AskToSaveAndContinue()
        {
            // Same flow as AskToSave, but with the SpreadsheetSaveWork text and a SaveAndContinue
            // button. AddDataToCard uses it.
            ConfirmationResult result = ConfirmationResult.None;

            if (dirty)
            {
                result = await DialogManager.Instance.ShowConfirmationDialog(Localizations.UnsavedChanges, Localizations.SpreadsheetSaveWork, true, false, Localizations.SaveAndContinue);

                if (result == ConfirmationResult.Yes)
                {
                    if (!await SaveOrSaveAs())
                    {
                        return ConfirmationResult.Cancel;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This is async void because it is an event handler, and the raiser cannot await it.
        /// Re-sending the labels lets the table follow Localizations after settings change.
        /// </summary>
        public async void SettingsUpdated()
        {
            await SetSpreadsheetLocalizations();
        }

        /// <summary>
        /// Called by JS to keep an image's base64 in the spreadsheet under the given name.
        /// ImportImage writes to the same store.
        /// </summary>
        [JSInvokable]
        public void StoreImage(string name, string base64)
        {
            spreadsheet.SetImage(name, base64);
        }

        /// <summary>
        /// JS reports edits here, and C# calls it after saves. The title is refreshed every time.
        /// </summary>
        [JSInvokable]
        public void SetDirty(bool isDirty)
        {
            dirty = isDirty;
            UpdateTitle();
        }

        /// <summary>
        /// Opens a recent spreadsheet entry.
        /// </summary>
        [JSInvokable]
        public async Task Open()
        {
            // Ask to save before opening another spreadsheet.
            if (dirty)
            {
                // Cancel, including a failed save, leaves the current spreadsheet open.
                ConfirmationResult result = await AskToSave();

                if (result == ConfirmationResult.Cancel)
                {
                    return;
                }
            }

            RecentSpreadsheetEntry entry = SpreadsheetService.ShowOpenDialog();

            // Null means the dialog was dismissed, and the current spreadsheet stays as it is.
            if (entry == null)
            {
                return;
            }

            // The local entry hides the field, hence this.entry.
            this.entry = entry;
            // The spreadsheet that was open gives up its staging copy.
            spreadsheet?.Dispose();
            spreadsheet = new Spreadsheet(entry.Path);
            AnalyticsService?.TrackEvent("Spreadsheet_Opened");
            // Undo history is cleared before the new data goes in, so undo cannot step back into
            // the previous spreadsheet.
            await module.InvokeVoidAsync("resetUndoRedo");
            await module.InvokeVoidAsync("setData", spreadsheet.GetJson());
            dirty = false;
            UpdateTitle();
        }

        /// <summary>
        /// Saves the current spreadsheet. If it's a new spreadsheet a SaveAs to pick a location is done.
        /// </summary>
        /// <returns></returns>
        [JSInvokable]
        public async Task<bool> SaveOrSaveAs()
        {
            // The table state lives in JS, so it is read back before every save.
            string json = await module.InvokeAsync<string>("getData");
            spreadsheet.SetJson(json);

            if (spreadsheet.IsNew)
            {
                // SaveAs reads the table again. It returns false when the picker is left empty,
                // and then dirty stays as it was.
                return await SaveAs();
            }

            spreadsheet.Save();
            SetDirty(false);
            AnalyticsService?.TrackEvent("Spreadsheet_Saved");
            TrackSpreadsheetAnalytics(json);
            return true;
        }

        /// <summary>
        /// Opens a Save As dialog to save the json to a new file.
        /// </summary>
        private async Task<bool> SaveAs()
        {
            string path = FileSavePicker.Show(".mcss", Localizations.NewSpreadsheet + ".mcss");

            // An empty or whitespace path means the picker was cancelled. Nothing is written and
            // dirty stays set.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string json = await module.InvokeAsync<string>("getData");
            spreadsheet.SetJson(json);
            spreadsheet.SaveAs(path);
            AnalyticsService?.TrackEvent("Spreadsheet_Saved");
            TrackSpreadsheetAnalytics(json);
            // entry is set before SetDirty so that the refreshed title shows the new file's name.
            entry = SpreadsheetService.AddRecentSpreadsheet(path);
            SetDirty(false);
            return true;
        }

        /// <summary>
        /// Image insertion into the cells so it can be shown in the UI.
        /// </summary>
        /// <returns></returns>
        private async Task ImportImage()
        {
            // Starts empty so the error message can still be formatted when the picker itself
            // throws.
            string? path = string.Empty;

            try
            {
                path = FileOpenPicker.Show([ "*.png", "*.jpg", "*.bmp" ]);
                
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Images are keyed by file name alone, so same-named files from different
                    // folders share one key.
                    string name = Path.GetFileName(path);
                    (string base64, string thumb) = ImageUtils.ImagePathToBase64AndThumbnail(path);

                    // Stored before the cell gets its thumbnail, so the spreadsheet already holds
                    // the full image the cell refers to.
                    spreadsheet.SetImage(name, base64);
                    await module.InvokeVoidAsync("insertImageIntoCell", name, thumb);
                }
            }
            catch (Exception)
            {
                // Any failure, whether from the picker, the image reading or JS, ends in this
                // dialog and is not rethrown.
                await DialogManager.Instance.ShowMessageDialog(MessageDialog.MessageType.Error, Localizations.Error, string.Format(Localizations.FailedToImportImage, path), Localizations.Continue);
            }
        }

        /// <summary>
        /// Imports the data and columns
        /// </summary>
        /// <returns></returns>
        private async Task ImportData()
        {
            // Get the current data as a model.
            string json = await module.InvokeAsync<string>("getData");
            // model is nullable and is handed to the dialog as it is.
            SpreadsheetDataModel? model = SpreadsheetDataModel.FromJson(json);
            Spreadsheet? imported = await DialogManager.Instance.ShowImportDataDialog(model);

            // Null leaves both the spreadsheet and the table untouched.
            if (imported != null)
            {
                string importedJson = imported.GetJson();

                // The C# spreadsheet takes the JSON and the images first, then the table is shown
                // the same JSON, so both sides match.
                spreadsheet.SetJson(importedJson);
                spreadsheet.CopyImagesFrom(imported);
                await module.InvokeVoidAsync("setData", importedJson);
                SetDirty(true);

                await DialogManager.Instance.ShowMessageDialog(MessageDialog.MessageType.Success, Localizations.Success, Localizations.DataImportedSuccessfully, Localizations.Continue);
                AnalyticsService?.TrackEvent("Spreadsheet_Imported");
            }
        }

        /// <summary>
        /// Goes to the card editor and picks a card for this spreadsheet to print.
        /// </summary>
        /// <returns></returns>
        private async Task AddDataToCard()
        {
            if (dirty)
            {

                // The card picker is given the saved file path, so unsaved edits are offered for
                // saving first.
                ConfirmationResult result = await AskToSaveAndContinue();

                if (result == ConfirmationResult.Cancel)
                {
                    return;
                }
            }

            // Still new here means No was chosen on a spreadsheet that was never saved. No file
            // exists yet to hand to the picker.
            if (spreadsheet.IsNew)
            {
                return;
            }

            // The picker gets only the path. After a No, it sees the last saved content, not the
            // table's current edits.
            await DialogManager.Instance.ShowCardPickerDialog(spreadsheet.SavePath);
            AnalyticsService?.TrackEvent("Spreadsheet_Add_Data_To_Card");
        }

        /// <summary>
        /// Sets the title depending on if it's a new spreadsheet or not and saved or unsaved.
        /// </summary>
        private void UpdateTitle()
        {
            // The lambda reads entry and dirty each time it is evaluated, so the title always
            // follows them. For example, a recent entry named Staff with edits shows "Staff (",
            // then the Unsaved text, then ")".
            Header.Instance.SetTitle(() =>
            {
                string name = entry?.Name ?? Localizations.NewSpreadsheet;
                string saved = dirty ? Localizations.Unsaved : Localizations.Saved;
                return $"{name} ({saved})";
            });
        }

        /// <summary>
        /// Sets the localizations on the editor itself for table columns, buttons, and search place holder text.
        /// </summary>
        /// <returns></returns>
        private async Task SetSpreadsheetLocalizations()
        {
            // The property names are the keys the module reads. JsonSerializer with default
            // options keeps them exactly as written here, so renaming one breaks that label.
            await CallJsFunction("setLocalizations", JsonSerializer.Serialize(new
            {
                RenameColumn = Localizations.RenameColumn,
                SetColumnType = Localizations.SetColumnType,
                InsertColumnLeft = Localizations.InsertColumnLeft,
                InsertColumnRight = Localizations.InsertColumnRight,
                DeleteColumn = Localizations.DeleteColumn,
                ClearColumn = Localizations.ClearColumn,
                CopyCell = Localizations.CopyCell,
                PasteCell = Localizations.PasteIntoCell,
                ClearCell = Localizations.ClearCell,
                InsertRowAbove = Localizations.InsertRowAbove,
                InsertRowBelow = Localizations.InsertRowBelow,
                DeleteRow = Localizations.DeleteRow,
                ClearRow = Localizations.ClearRow,
                TypeText = Localizations.Text,
                TypeImage = Localizations.Image,
                TypeBarcode = Localizations.Barcode,
                TypeID = Localizations.ID,
                TypeFirstName = Localizations.FirstName,
                TypeLastName = Localizations.LastName,
                TypePhoto = Localizations.Photo,
                ColumnFilter = Localizations.Filter,
                ClearFilter = Localizations.ClearFilter,
                NoFilterValues = Localizations.NoValues,
                ColumnSort = Localizations.Sort,
                SortAZ = Localizations.SortAZ,
                SortZA = Localizations.SortZA
            }));
        }

        /// <summary>
        /// Calls a javascript function on the editor module if the module is loaded.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private async Task CallJsFunction(string functionName, params object?[]? args)
        {
            if (module != null)
            {
                await module.InvokeVoidAsync(functionName, args);
            }
        }

        /// <summary>
        /// Tracks some analytics about the spreadsheet on saves.
        /// </summary>
        /// <param name="json"></param>
        private void TrackSpreadsheetAnalytics(string json)
        {
            // A null model counts as 0 rows, 0 columns and no types. For example, 12 data rows and
            // 4 columns send "12" and "4".
            SpreadsheetDataModel? model = SpreadsheetDataModel.FromJson(json);
            int rowCount = model?.Data.Count ?? 0;
            int columnCount = model?.Columns.Count ?? 0;
            Dictionary<string, string> columnTypes = model?.Columns ?? new Dictionary<string, string>();

            AnalyticsService?.TrackEvent("Spreadsheet_Row_Count", rowCount.ToString());
            AnalyticsService?.TrackEvent("Spreadsheet_Column_Count", columnCount.ToString());
            AnalyticsService?.TrackEvent("Spreadsheet_Column_Type", string.Empty, columnTypes);
        }

        /// <summary>
        /// Empty when the query has no SpreadsheetPath. That selects the handover or
        /// new-spreadsheet branch in OnAfterRenderAsync.
        /// </summary>
        [SupplyParameterFromQuery]
        public string SpreadsheetPath { get; set; } = string.Empty;
    }
}
