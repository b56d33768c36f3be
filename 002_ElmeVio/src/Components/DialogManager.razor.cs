/*
 * Hosts a fixed set of BlazorBootstrap modals and opens each one with a chosen dialog component as
 * its body, through one async method per dialog. BuildRenderTree renders every modal once and
 * captures its reference into a field. Each Show method hides the modal in currentOpenDialog
 * without awaiting the hide, shows its own modal, and records that modal as the new current one.
 * Methods that return a value create a TaskCompletionSource, which the dialog's callbacks
 * complete. The static Instance lets other code reach the component, but it is only set after
 * OnInitialized, and the modal fields are only set after the first render.
 */
using BlazorBootstrap;
using ElmeVio.APIServices;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElmeVio.Components;

/// <summary>
/// Renders no markup of its own apart from the modals and one style block, so its only visible
/// output is whichever dialog is shown.
/// </summary>
public class DialogManager : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private AnalyticsService AnalyticsService { get; set; }
    /// <summary>
    /// Set to whichever DialogManager ran OnInitialized most recently; it stays null until then.
    /// </summary>
    public static DialogManager Instance { get; private set; }

    /// <summary>
    /// Modal opened most recently, which the next Show call or HideCurrentDialog hides. Only
    /// ShowConfirmationDialog and HideCurrentDialog set it back to null; the other close paths hide
    /// their modal but leave this field pointing at it.
    /// </summary>
    private Modal currentOpenDialog;

    /// <summary>
    /// Each modal field is assigned by the reference capture in AddDialog, so it is null until the
    /// component has rendered once and a Show call made before then fails with a
    /// NullReferenceException.
    /// </summary>
    private Modal closingDialog;
    private Modal packagesDialog;
    private Modal welcomeDialog;
    private Modal addPrinterDialog;
    private Modal messageDialog;
    private Modal saveDialog;
    private Modal renameCardDialog;
    private Modal renameSpreadsheetDialog;
    private Modal renamePrinterDialog;
    private Modal cleanPrinterDialog;
    private Modal resetSettingsDialog;
    private Modal importDataDialog;
    private Modal encodingDialog;
    private Modal cardPickerDialog;
    private Modal progressDialog;
    private Modal relinkSpreadsheetDialog;

    private EncodingDialog currentEncodingDialog;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Instance = this;
    }

    /// <summary>
    /// Each dialog is placed in its own region with outer sequence numbers 0 to 15, so every
    /// AddDialog call can reuse the same inner sequence numbers 0 to 6 without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        AddDialog(builder, 0, modal => closingDialog = modal);
        // The packages dialog is the only one rendered without the round-corners body class.
        AddDialog(builder, 1, modal => packagesDialog = modal, roundCorners: false);
        AddDialog(builder, 2, modal => welcomeDialog = modal);
        AddDialog(builder, 3, modal => addPrinterDialog = modal);
        AddDialog(builder, 4, modal => messageDialog = modal);
        AddDialog(builder, 5, modal => saveDialog = modal);
        AddDialog(builder, 6, modal => renameCardDialog = modal);
        AddDialog(builder, 7, modal => renameSpreadsheetDialog = modal);
        AddDialog(builder, 8, modal => renamePrinterDialog = modal);
        AddDialog(builder, 9, modal => cleanPrinterDialog = modal);
        AddDialog(builder, 10, modal => resetSettingsDialog = modal);
        // Encoding, import, progress and relink get larger modal sizes; the other dialogs keep the
        // Modal default size because no Size parameter is passed for them.
        AddDialog(builder, 11, modal => encodingDialog = modal, ModalSize.ExtraLarge);
        AddDialog(builder, 12, modal => importDataDialog = modal, ModalSize.Large);
        AddDialog(builder, 13, modal => cardPickerDialog = modal);
        AddDialog(builder, 14, modal => progressDialog = modal, ModalSize.Large);
        AddDialog(builder, 15, modal => relinkSpreadsheetDialog = modal, ModalSize.Large);
        // Defines the round-corners class that AddDialog assigns as BodyCssClass, giving an 8px
        // radius.
        builder.AddMarkupContent(16, "<style>\r\n    .round-corners {\r\n        border-radius: 8px;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// Every modal is vertically centred, uses a static backdrop so a click outside does not close
    /// it, and has no close button. Each dialog must therefore be closed through its own callbacks
    /// or through the methods here.
    /// </summary>
    private static void AddDialog(RenderTreeBuilder builder, int sequence, Action<Modal> capture, ModalSize? size = null, bool roundCorners = true)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "IsVerticallyCentered", true);
        builder.AddComponentParameter(2, "UseStaticBackdrop", true);
        builder.AddComponentParameter(3, "ShowCloseButton", false);
        // Sequence numbers 4 and 5 stay fixed whether or not their parameter is added, because
        // Blazor compares frames by sequence number and these must not shift between renders.
        if (size.HasValue)
        {
            builder.AddComponentParameter(4, "Size", size.Value);
        }
        if (roundCorners)
        {
            builder.AddComponentParameter(5, "BodyCssClass", "round-corners");
        }
        // The capture callback receives the rendered component as object; it is cast to Modal and
        // passed to the lambda that stores it in the matching field.
        builder.AddComponentReferenceCapture(6, value => capture((Modal)value));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    public async Task ShowClosingDialog()
    {
        // The previous modal's hide is not awaited, so it may still be closing while the new one
        // opens.
        currentOpenDialog?.HideAsync();
        // An empty string is passed as the title, so the dialog component supplies all visible
        // content.
        await closingDialog.ShowAsync<ClosingDialog>(string.Empty);

        currentOpenDialog = closingDialog;
    }

    /// <summary>
    /// Completes only after the user presses the button and the modal has been hidden, so callers
    /// can await it and act on the acknowledgement.
    /// </summary>
    public async Task ShowMessageDialog(MessageDialog.MessageType type, string title, string message, string buttonText)
    {
        currentOpenDialog?.HideAsync();
        TaskCompletionSource tcs = new TaskCompletionSource();
        var parameters = new Dictionary<string, object>
        {
            { nameof(MessageDialog.Type), type },
            { nameof(MessageDialog.Title), title },
            { nameof(MessageDialog.Message), message },
            { nameof(MessageDialog.ButtonText), buttonText },
            { nameof(MessageDialog.OnButton), EventCallback.Factory.Create(this, () => tcs.TrySetResult()) }
        };

        await messageDialog.ShowAsync<MessageDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = messageDialog;
        // Only the first press completes the task; a second press before the hide is ignored.
        await tcs.Task;

        // Hidden here rather than by the dialog, after the button completes the task.
        await messageDialog.HideAsync();
    }

    /// <summary>
    /// Method to easily show a printer disconnect error dialog and navigate back home if selected
    /// </summary>
    public async Task ShowPrinterDisconnectedError(bool returnToHome = true)
    {
        // Navigation happens only after the message dialog's task finishes, that is after the user
        // presses Continue and the modal is hidden.
        await ShowMessageDialog(
            MessageDialog.MessageType.Error,
            Localizations.PrinterNotConnected,
            Localizations.PrinterNotConnectedTryAgain,
            Localizations.Continue
            );

        if (returnToHome)
        {
            // Return to main page
            Navigation.NavigateTo("/");
        }
    }

    public async Task ShowPackagesDialog()
    {
        currentOpenDialog?.HideAsync();

        // The analytics event is recorded before the modal opens, on every call.
        AnalyticsService.TrackEvent("Opened_Open_Src");

        // OnClose hides the modal without awaiting it and calls StateHasChanged to re-render this
        // component; it does not clear currentOpenDialog.
        var parameters = new Dictionary<string, object>
        {
            { nameof(PackagesDialog.OnClose), EventCallback.Factory.Create(this, () => { packagesDialog.HideAsync(); StateHasChanged();  }) }
        };

        await packagesDialog.ShowAsync<PackagesDialog>(Localizations.OpenSourcePartnersTitle, parameters: parameters);
        currentOpenDialog = packagesDialog;
    }

    public async Task ShowWelcomeDialog()
    {
        currentOpenDialog?.HideAsync();
        await welcomeDialog.ShowAsync<WelcomeDialog>(string.Empty);

        currentOpenDialog = welcomeDialog;
    }

    public async Task ShowAddPrinterDialog()
    {
        currentOpenDialog?.HideAsync();

        var parameters = new Dictionary<string, object>
        {
            { nameof(AddPrinterDialog.OnClose), EventCallback.Factory.Create(this, () => { addPrinterDialog.HideAsync(); StateHasChanged();  }) }
        };

        await addPrinterDialog.ShowAsync<AddPrinterDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = addPrinterDialog;
    }

    /// <summary>
    /// Shows DismissibleConfirmDialog inside the saveDialog modal and returns the button the user
    /// pressed. A null yesText falls back to the localized Yes.
    /// </summary>
    public async Task<ConfirmationResult> ShowConfirmationDialog(string title, string message, bool showCancel = true, bool showNo = true, string yesText = null)
    {
        // Yes, No and Cancel each complete the same task. The first press decides the result, and
        // any further press is ignored.
        var tcs = new TaskCompletionSource<ConfirmationResult>();

        var parameters = new Dictionary<string, object>
        {
            { nameof(DismissibleConfirmDialog.ShowCancel), showCancel },
            { nameof(DismissibleConfirmDialog.ShowNo), showNo },
            { nameof(DismissibleConfirmDialog.Title), title },
            { nameof(DismissibleConfirmDialog.Message), message },
            { nameof(DismissibleConfirmDialog.OnYesText), yesText ?? Localizations.Yes },
            { nameof(DismissibleConfirmDialog.OnNoText), Localizations.No },
            { nameof(DismissibleConfirmDialog.OnCancelText), Localizations.Cancel },
            { nameof(DismissibleConfirmDialog.OnYes), EventCallback.Factory.Create(this, () => { tcs.TrySetResult(ConfirmationResult.Yes); }) },
            { nameof(DismissibleConfirmDialog.OnNo), EventCallback.Factory.Create(this, () => { tcs.TrySetResult(ConfirmationResult.No); }) },
            { nameof(DismissibleConfirmDialog.OnCancel), EventCallback.Factory.Create(this, () => { tcs.TrySetResult(ConfirmationResult.Cancel); }) },
        };

        // In this method the previous modal is hidden only after the parameters are built, just
        // before the new one is shown.
        currentOpenDialog?.HideAsync();
        await saveDialog.ShowAsync<DismissibleConfirmDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = saveDialog;

        ConfirmationResult result = await tcs.Task;
        await saveDialog.HideAsync();

        // Cleared because this method has already hidden its own modal.
        currentOpenDialog = null;
        return result;
    }

    public async Task ShowRenameCardDialog(CardFile file)
    {
        currentOpenDialog?.HideAsync();

        var parameters = new Dictionary<string, object>
        {
            { nameof(RenameCardDialog.Card), file },
            { nameof(RenameCardDialog.OnPressed), EventCallback.Factory.Create(this, () => { renameCardDialog.HideAsync(); StateHasChanged();  }) }
        };

        await renameCardDialog.ShowAsync<RenameCardDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = renameCardDialog;
    }

    public async Task ShowRenameSpreadsheetDialog(RecentSpreadsheetEntry file)
    {
        currentOpenDialog?.HideAsync();

        var parameters = new Dictionary<string, object>
        {
            { nameof(RenameSpreadsheetDialog.Spreadsheet), file },
            { nameof(RenameSpreadsheetDialog.OnPressed), EventCallback.Factory.Create(this, () => { renameSpreadsheetDialog.HideAsync(); StateHasChanged();  }) }
        };

        await renameSpreadsheetDialog.ShowAsync<RenameSpreadsheetDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = renameSpreadsheetDialog;
    }

    public async Task ShowRenamePrinterDialog(PrinterInfo printer)
    {
        currentOpenDialog?.HideAsync();

        // CurrentName is read from printer.Model.Name, so both printer and printer.Model must be
        // non-null.
        var parameters = new Dictionary<string, object>
        {
            { nameof(RenamePrinterDialog.CurrentName), printer.Model.Name },
            { nameof(RenamePrinterDialog.SelectedPrinter), printer.Model },
            { nameof(RenamePrinterDialog.OnClose), EventCallback.Factory.Create(this, () => { renamePrinterDialog.HideAsync(); StateHasChanged();  }) }
        };

        await renamePrinterDialog.ShowAsync<RenamePrinterDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = renamePrinterDialog;
    }

    public async Task ShowCleanPrinterDialog(PrinterInfo printer)
    {
        currentOpenDialog?.HideAsync();

        // This method starts no cleaning; StartCleanRollers is passed to the dialog, which decides
        // when to invoke it. OnPressed hides the modal directly through the HideAsync method
        // group.
        var parameters = new Dictionary<string, object>
        {
            { nameof(CleanPrinterDialog.OnPressed), EventCallback.Factory.Create(this, cleanPrinterDialog.HideAsync) },
            { nameof(CleanPrinterDialog.CleanPrinterTask), EventCallback.Factory.Create(this, printer.Printer.StartCleanRollers) }
        };

        await cleanPrinterDialog.ShowAsync<CleanPrinterDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = cleanPrinterDialog;
    }

    /// <summary>
    /// Both reset delegates are forwarded unchanged as dialog callbacks; this method runs neither
    /// of them.
    /// </summary>
    public async Task ShowResetSettingsDialog(Func<Task> ResetSettings, Func<Task> ResetNetworkSettings)
    {
        currentOpenDialog?.HideAsync();

        var parameters = new Dictionary<string, object>
        {
            { nameof(ResetSettingsDialog.OnPressed), EventCallback.Factory.Create(this, resetSettingsDialog.HideAsync) },
            { nameof(ResetSettingsDialog.OnResetSettings), EventCallback.Factory.Create(this, ResetSettings) },
            { nameof(ResetSettingsDialog.OnNetworkReset), EventCallback.Factory.Create(this, ResetNetworkSettings) },
        };

        await resetSettingsDialog.ShowAsync<ResetSettingsDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = resetSettingsDialog;
    }

    /// <summary>
    /// Resolves with the EncodingData that the dialog passes to OnClose; the caller receives
    /// whatever value the dialog hands back.
    /// </summary>
    public async Task<EncodingData> ShowEncodingDialog(EncodingData encodingData, RecentSpreadsheetEntry entry)
    {
        currentOpenDialog?.HideAsync();
        var tcs = new TaskCompletionSource<EncodingData>();

        var parameters = new Dictionary<string, object>
        {
            { nameof(EncodingDialog.ExistingEncodingData), encodingData },
            { nameof(EncodingDialog.SpreadsheetEntry), entry },
            { nameof(EncodingDialog.OnClose), EventCallback.Factory.Create<EncodingData>(this, (EncodingData data) => {
                // The result is set before the hide starts, so the awaiting caller resumes even
                // though the hide is not awaited. A second OnClose is ignored.
                tcs.TrySetResult(data);
                encodingDialog.HideAsync();
                StateHasChanged();
            }) }
        };

        await encodingDialog.ShowAsync<EncodingDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = encodingDialog;

        return await tcs.Task;
    }

    /// <summary>
    /// existing defaults to null and is passed through as ExistingSpreadsheet. The returned
    /// Spreadsheet is the first one reported through OnDataImported.
    /// </summary>
    public async Task<Spreadsheet> ShowImportDataDialog(SpreadsheetDataModel existing = null)
    {
        currentOpenDialog?.HideAsync();
        var tcs = new TaskCompletionSource<Spreadsheet>();

        var parameters = new Dictionary<string, object>
        {
            { nameof(ImportDataDialog.OnDataImported), EventCallback.Factory.Create<Spreadsheet>(this, spreadsheet => tcs.TrySetResult(spreadsheet)) },
            { nameof(ImportDataDialog.ExistingSpreadsheet), existing },
        };

        await importDataDialog.ShowAsync<ImportDataDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = importDataDialog;

        // The modal is hidden and that hide awaited before the imported spreadsheet is returned.
        var importData = await tcs.Task;
        await importDataDialog.HideAsync();

        return importData;
    }

    public async Task ShowCardPickerDialog(string spreadsheetPath)
    {
        currentOpenDialog?.HideAsync();

        var parameters = new Dictionary<string, object>
        {
            { nameof(CardPickerDialog.SpreadsheetPath), spreadsheetPath },
            { nameof(CardPickerDialog.OnClose), EventCallback.Factory.Create(this, () => { cardPickerDialog.HideAsync(); StateHasChanged();  }) }
        };

        await cardPickerDialog.ShowAsync<CardPickerDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = cardPickerDialog;
    }

    /// <summary>
    /// Opens the progress modal and waits for the dialog to report itself through OnReady, then
    /// gives the caller the dialog's progress sink, which takes an int and string pair, and its
    /// cancellation token. The modal stays open; this method does not hide it.
    /// </summary>
    public async Task<(IProgress<(int, string)>, CancellationToken)> ShowProgressDialog(bool encoding)
    {
        currentOpenDialog?.HideAsync();

        var tcs = new TaskCompletionSource<ProgressDialog>();

        var parameters = new Dictionary<string, object>
        {
            { nameof(ProgressDialog.IsEncoding), encoding },
            { nameof(ProgressDialog.OnReady), new Action<ProgressDialog>(tcs.SetResult) }
        };

        await progressDialog.ShowAsync<ProgressDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = progressDialog;

        ProgressDialog dialog = await tcs.Task;

        // The token comes from the dialog's own CancellationTokenSource, so cancellation is
        // triggered from inside the dialog.
        return (dialog.Progress, dialog.CancelToken.Token);
    }

    /// <summary>
    /// This function shows the relink spreadsheet dialog.
    /// </summary>
    /// <param name="spreadsheet">The <see cref="SpreadsheetDataModel"/> containing the current spreadsheet data</param>
    /// <param name="frontElements">A list of <see cref="CardElement"/> containing the front card elements</param>
    /// <param name="backElements">A list of <see cref="CardElement"/> containing the back card elements</param>
    public async Task<Dictionary<Guid, string>> ShowRelinkSpreadsheetDialog(
        SpreadsheetDataModel spreadsheet,
        List<CardElement> frontElements,
        List<CardElement> backElements)
    {
        // Resolves with the Guid-to-string mapping from the first OnMappingConfirmed call, and the
        // modal is hidden before the mapping is returned.
        currentOpenDialog?.HideAsync();

        var tcs = new TaskCompletionSource<Dictionary<Guid, string>>();

        var parameters = new Dictionary<string, object>
        {
            { nameof(RelinkSpreadsheetDialog.Spreadsheet), spreadsheet },
            { nameof(RelinkSpreadsheetDialog.CardElementsFront), frontElements },
            { nameof(RelinkSpreadsheetDialog.CardElementsBack), backElements },
            { nameof(RelinkSpreadsheetDialog.OnMappingConfirmed), EventCallback.Factory.Create<Dictionary<Guid, string>>(this, mapping => tcs.TrySetResult(mapping)) },
        };

        await relinkSpreadsheetDialog.ShowAsync<RelinkSpreadsheetDialog>(string.Empty, parameters: parameters);
        currentOpenDialog = relinkSpreadsheetDialog;

        var mappings = await tcs.Task;
        await relinkSpreadsheetDialog.HideAsync();

        return mappings;
    }

    /// <summary>
    /// Does nothing when no modal is recorded. Otherwise it awaits the hide and clears the field,
    /// so a second call is a no-op.
    /// </summary>
    public async Task HideCurrentDialog()
    {
        if (currentOpenDialog != null)
        {
            await currentOpenDialog.HideAsync();
            currentOpenDialog = null;
        }
    }
}
