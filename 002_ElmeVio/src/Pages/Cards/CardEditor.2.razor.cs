using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data;
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Models;
using ElmeVio.Pages.Templates;
using ElmeVio.Resources;
using ElmeVio.ScriptAssets;
using ElmeVio.Services;
using ElmeVio.Threading;
using ElmeVio.Utilities;
using ElmeVio.Utilities.EventUtilities;
using ElmeVio.Utilities.Extensions;
using ElmeVio.Utilities.FileUtilities;
using ElmeVio.Utilities.LocalizationUtilities;
using MagSharp;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static ElmeVio.Components.Dialogs.MessageDialog;

namespace ElmeVio.Pages.Cards
{
    public partial class CardEditor
    {
        public SpreadsheetService SpreadsheetService { get; set; }

        public AnalyticsService AnalyticsService { get; set; }

        private async Task ProcessSpreadsheetLayout()
        {
            // Only runs when the opened card already carries a linked layout.
            if (spreadsheetLayout == null)
            {
                return;
            }

            if (File.Exists(spreadsheetLayout.Path))
            {
                // The path is compared exactly, so adding it only when absent keeps one recent
                // entry per path.
                if (!SpreadsheetService.RecentSpreadsheets.Any(s => s.Path == spreadsheetLayout.Path))
                {
                    SpreadsheetService.AddRecentSpreadsheet(spreadsheetLayout.Path);
                }

                selectedSpreadsheet = spreadsheetLayout.Path;
                await CompareSpreadsheets();
            }
            else
            {
                // Cleared so the picker does not point at a file that no longer exists. The layout
                // itself is kept.
                selectedSpreadsheet = string.Empty;
                await DialogManager.Instance.ShowMessageDialog(
                    MessageType.Error,
                    Localizations.SpreadsheetNotFound,
                    string.Format(Localizations.CouldNotFindSpreadsheetFile, spreadsheetLayout.Path),
                    Localizations.Continue);
            }
        }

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

        private async Task ProcessPassedSpreadsheet()
        {
            selectedSpreadsheet = OpenSpreadsheetPath;
            Spreadsheet spreadsheet = new Spreadsheet(selectedSpreadsheet);
            // The layout is taken from the passed file, which replaces any layout the card had.
            // That is why the card is then marked dirty.
            spreadsheetLayout = spreadsheet.GetLayout();
            await CallJsFunction("createColumnButtons", spreadsheetLayout.ToJson());
            await CallJsFunction("onDataClicked");
            StateHasChanged();
            SetDirty(true);
        }

        private async Task CompareSpreadsheets()
        {
            Spreadsheet spreadsheet = new Spreadsheet(spreadsheetLayout.Path);
            SpreadsheetLayout currentLayout = spreadsheet.GetLayout();
            // If the structure is unchanged, no columns are unlinked, no dialog is shown and the
            // dirty state is left alone.
            if (spreadsheetLayout.Equals(currentLayout))
            {
                return;
            }

            List<string> changedColumns = spreadsheetLayout.GetChangedColumns(currentLayout);
            // Changed columns are unlinked and the card is marked dirty before the user answers.
            // Declining the relink still leaves those elements unlinked.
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

        private async Task ShowRelinkDialog()
        {
            List<CardElement> frontElements = await editorModule.InvokeAsync<List<CardElement>>("getCardElements", true);
            List<CardElement> backElements = await editorModule.InvokeAsync<List<CardElement>>("getCardElements", false);
            SpreadsheetDataModel dataModel = new Spreadsheet(spreadsheetLayout.Path).GetDataModel();

            Dictionary<Guid, string> relinkedColumns = await DialogManager.Instance.ShowRelinkSpreadsheetDialog(dataModel, frontElements, backElements);
            // A null result means the dialog was dismissed. Nothing is relinked and the dirty flag
            // is not set.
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

        private async Task CallJsFunction(string functionName, params object[] args)
        {
            // Calls made before the JS module has loaded are silently skipped.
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

        private void ClearCardEditorState()
        {
            selectedSpreadsheet = string.Empty;
            spreadsheetLayout = null;
            // Clearing encoding data and validation flags together keeps the status icons hidden
            // until the new file is validated.
            encodingData = null;
            encodingValidationSuccess = false;
            encodingValidationErrors.Clear();
            hasEncodingValidationRun = false;
            logger.Debug("CardEditor state cleared for new file load");
        }

        [JSInvokable]
        public void SetPanelsVisible(bool visible)
        {
            panelsVisible = visible;
        }

        private bool ShouldAdjustForEncoding()
        {
            // This relies on GetEncodingStatusClass returning a string that contains "hidden"
            // whenever the encoding status bar is not shown. Changing that class name changes the
            // result here.
            return panelsVisible && !GetEncodingStatusClass().Contains("hidden");
        }

        private async Task ShowEncodingDialog()
        {
            // The entry stays null when no spreadsheet is selected or the path is not among the
            // recent spreadsheets.
            RecentSpreadsheetEntry? selectedEntry = string.IsNullOrWhiteSpace(selectedSpreadsheet)
                ? null
                : SpreadsheetService.RecentSpreadsheets.Find(s => s.Path == selectedSpreadsheet);
            encodingData = await DialogManager.Instance.ShowEncodingDialog(encodingData, selectedEntry);
            // The dialog's returned data is revalidated at once, so the status icons reflect the
            // edits.
            await ValidateEncodingDataOnFileOpen();
            SetDirty(true);
            StateHasChanged();
            AnalyticsService?.TrackEvent("Encoding_Modal_Opened", string.Empty, null);
        }

        private async Task ValidateEncodingDataOnFileOpen()
        {
            // The previous status is reset before the null check. A file without encoding data
            // then shows no stale icons from the last file.
            encodingValidationSuccess = false;
            encodingValidationErrors.Clear();
            hasEncodingValidationRun = false;

            if (encodingData == null)
            {
                return;
            }

            try
            {
                // The current spreadsheetLayout is passed in and may be null when no data source
                // is linked.
                await EncodingService.ValidateAndPopulateEncodingDataAsync(encodingData, spreadsheetLayout, SpreadsheetService);
                hasEncodingValidationRun = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                logger.Error("Error validating encoding data on file open", ex);
                encodingValidationSuccess = false;
                // This assigns a new list rather than adding to the cleared one. The list then
                // holds only the exception message.
                encodingValidationErrors = new List<string> { ex.Message };
                hasEncodingValidationRun = true;
                StateHasChanged();
            }
        }

        private bool HasEncodingTracks()
        {
            return encodingData?.Tracks?.Any() ?? false;
        }

        private bool ShowEncodingDataIcon()
        {
            if (HasEncodingTracks() && !string.IsNullOrEmpty(encodingData.ValidationMessage))
            {
                // When tracks exist and a stored validation message is present, the stored result
                // overrides this session's run. A null ValidationSuccess shows neither icon,
                // because it maps to false here and "null == false" is also false in the error
                // check.
                return encodingData.ValidationSuccess ?? false;
            }

            return hasEncodingValidationRun && encodingValidationSuccess;
        }

        private bool ShowEncodingDataErrorIcon()
        {
            if (HasEncodingTracks() && !string.IsNullOrEmpty(encodingData.ValidationMessage))
            {
                // Mirrors ShowEncodingDataIcon. Exactly one of the two icons is true only when
                // ValidationSuccess has a value.
                return encodingData.ValidationSuccess == false;
            }

            return hasEncodingValidationRun && !encodingValidationSuccess;
        }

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

        private string GetEncodingValidationErrorTooltip()
        {
            if (encodingData?.ValidationErrors == null || encodingData.ValidationErrors.Count <= 0)
            {
                return string.Empty;
            }

            // Several errors can share an ErrorCode. Distinct keeps each localized message once,
            // so the tooltip has one line per distinct message.
            return string.Join("\n", encodingData.ValidationErrors
                .Select(e => EncodingService.GetLocalizedErrorMessage(e.ErrorCode))
                .Distinct());
        }

        [JSInvokable]
        public void UpdateEncodingStatus()
        {
            // JS can call this from outside the renderer's synchronization context, so the
            // re-render is marshalled through InvokeAsync. The returned task is not awaited, so JS
            // does not wait for the render.
            InvokeAsync(StateHasChanged);
        }
    }
}
