/*
 * Renders the settings page as a hand-built render tree and writes every edit straight through to
 * the saved settings. Opened loads the current settings into settingsOnPage and must run before
 * the page first renders, because BuildRenderTree reads that object for every control. Each select
 * or switch is bound to one property through a setter lambda. On change, the helpers store the
 * value and call ApplyAndSaveSettings, which switches the thread cultures, saves and refreshes the
 * header title. The About panel adds outbound links whose clicks go to the analytics service, and
 * a button that packs the log files into a zip the user chooses where to save.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using System.Globalization;
using System.IO.Compression;
using BlazorBootstrap;
using log4net;
using ElmeVio.APIServices;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Settings;
using ElmeVio.FilePickers;
using ElmeVio.Resources;

namespace ElmeVio.Components;

public class SettingsMenu : ComponentBase
{
    /// <summary>
    /// Fixed targets for the About panel links; AddLink uses each one both as the href and as the
    /// detail sent with the analytics event.
    /// </summary>
    private const string RalroviaLink = "https://www.vendor.example/";
    private const string PrivacyPolicyLink = "https://www.vendor.example/privacy-policy/";
    private const string TermsOfServiceLink = "https://www.vendor.example/terms-and-conditions/";
    private const string WarrantyLink = "https://www.vendor.example/warranty/";

    // Attribute that ties the page's elements to its scoped stylesheet.
    private const string ScopeAttribute = "b-d25ad2p8x9";

    /// <summary>
    /// Supplied by dependency injection; used to record the log export and every About link click.
    /// </summary>
    [Inject]
    public AnalyticsService AnalyticsService { get; set; }

    // The settings the user sees and edits while this page is open.
    private HubSettings settingsOnPage;

    // The settings as they were when the page was opened.
    private HubSettings originalSettings;

    /// <summary>
    /// Logger for this class; ExportLogFiles writes to it when an export fails.
    /// </summary>
    private ILog log = LogManager.GetLogger(typeof(SettingsMenu));

    /// <summary>
    /// Version text shown in the About panel; it stays empty until OnInitialized fills it.
    /// </summary>
    private string appVersion = string.Empty;

    /// <summary>
    /// Reads the app version once, at component setup.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        this.appVersion = AppInfo.Current.Version.ToString(3);
    }
    /// <summary>
    /// Must be called before the page renders, because BuildRenderTree and every change handler
    /// dereference settingsOnPage.
    /// </summary>
    public void Opened()
    {
        this.originalSettings = SettingsManager.Current;

        // Start with the current settings.
        this.settingsOnPage = SettingsManager.Current;

        // Opened is called from outside the render cycle, so the component is asked to redraw with
        // the loaded values.
        StateHasChanged();
    }

    #region Update local and saved settings

    /// <summary>
    /// Runs after each single change, so every edit is saved at once. The language is applied first
    /// so the header refresh at the end sees the new culture.
    /// </summary>
    private void ApplyAndSaveSettings()
    {
        // Apply the new language and save the settings.
        CultureInfo newLanguage = new CultureInfo(this.settingsOnPage.Language);

        // Changes the culture of the thread that is running now, which covers resource lookups
        // during the next render.
        Thread.CurrentThread.CurrentCulture = newLanguage;
        Thread.CurrentThread.CurrentUICulture = newLanguage;

        // Sets the default for threads created later, which would otherwise keep the culture the
        // process started with.
        CultureInfo.DefaultThreadCurrentCulture = newLanguage;
        CultureInfo.DefaultThreadCurrentUICulture = newLanguage;

        SettingsManager.SaveSettings(this.settingsOnPage);

        // Called after the save and after the culture change, so the title is rebuilt in the newly
        // selected language.
        Header.Instance.RefreshTitle();
    }
    #endregion

    #region Log link actions

    /// <summary>
    /// Copies the log folder into a temporary folder, adds the printers file, zips the folder and
    /// copies the zip to a path the user picks. Any exception is logged and swallowed, so the user
    /// gets no error message. The finally block removes the temporary folder and zip whatever the
    /// outcome.
    /// </summary>
    private void ExportLogFiles()
    {
        AnalyticsService.TrackEvent("Log_Files_Export");

        DirectoryInfo tempFolder = null;
        string zipFilePath = string.Empty;
        try
        {
            // If the logsFolder property is not set, this gives an empty path, Directory.Exists
            // returns false, and nothing is exported.
            string logFilesPath = GlobalContext.Properties["logsFolder"]?.ToString() ?? string.Empty;
            if (Directory.Exists(logFilesPath))
            {
                // The timestamp goes down to the second, so two exports within the same second
                // produce the same name; the existing zip is deleted because
                // ZipFile.CreateFromDirectory fails if the target already exists.
                var zipFileName = string.Format(Localizations.LogZipFile, Localizations.ElmeVio, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
                var tempDirPath = Path.GetTempPath();
                zipFilePath = Path.Combine(tempDirPath, zipFileName + ".zip");
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                // CreateDirectory returns the existing folder if one with this name is left over;
                // the copies below overwrite any files with the same names.
                tempFolder = Directory.CreateDirectory(Path.Combine(tempDirPath, zipFileName));

                DirectoryInfo folderToZip = new DirectoryInfo(logFilesPath);

                foreach (FileInfo logFile in folderToZip.GetFiles())
                {
                    string destinationFilePath = Path.Combine(tempFolder.FullName, logFile.Name);
                    logFile.CopyTo(destinationFilePath, true);
                }

                // The printers file is included only if it exists, so an export with no printers
                // file still succeeds.
                string printersFile = ElmeVio.Printer.PrinterRepository.PrintersFilePath;
                if (File.Exists(printersFile))
                {
                    File.Copy(printersFile, Path.Combine(tempFolder.FullName, Path.GetFileName(printersFile)), true);
                }

                // The zip is written beside the temporary folder, not inside it, so it does not
                // include itself.
                ZipFile.CreateFromDirectory(tempFolder.FullName, zipFilePath);

                using (FileStream localFileStream = new FileStream(zipFilePath, FileMode.Open))
                {
                    // An empty or whitespace result is taken as a cancelled picker, and nothing is
                    // written.
                    var result = FileSavePicker.Show(".zip", zipFileName + ".zip");
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // File.Create overwrites a file that already exists at the chosen path.
                        using (var fs = File.Create(result))
                        {
                            // Rewinds the stream before copying so the whole zip is written.
                            localFileStream.Seek(0, SeekOrigin.Begin);
                            localFileStream.CopyTo(fs);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this.log.Error("Exception occurred while exporting log files", ex);
        }
        finally
        {
            // Directory.Exists returns false for a null path, so cleanup is skipped when the
            // export stopped before the folder was created.
            if (Directory.Exists(tempFolder?.FullName))
            {
                Directory.Delete(tempFolder.FullName, true);
            }

            // zipFilePath is still empty if no zip name was built; File.Exists returns false for
            // that, so nothing is deleted.
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
            }
        }
    }

    /// <summary>
    /// Runs as the click handler while the browser follows the href, recording which link was
    /// opened.
    /// </summary>
    private void LogLinkAction(string link)
    {
        AnalyticsService.TrackEvent("Link_From_Settings", link);
    }
    #endregion

    #region Default card file location picker

    /// <summary>
    /// Stores whatever path the card service returns, then saves and redraws so the folder
    /// paragraph shows the new value.
    /// </summary>
    private void SelectDefaultFolder()
    {
        var newDefaultFolder = CardService.SelectDefaultFolderLocation();

        this.settingsOnPage.DefaultCardFolder = newDefaultFolder;
        this.ApplyAndSaveSettings();
        StateHasChanged();
    }
    #endregion

    #region Page layout

    /// <summary>
    /// Sequence numbers are fixed per source position. Each helper gets one number and opens its
    /// own region, so it can restart numbering at 0 without colliding with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-page");
        builder.AddAttribute(2, ScopeAttribute);

        // General settings.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "panel settings-panel");
        builder.AddAttribute(12, ScopeAttribute);
        this.AddPanelTitle(builder, 13, Localizations.General);
        // The option values are culture names that ApplyAndSaveSettings passes to CultureInfo. The
        // text shown for each is localized, so the list is redrawn in the new language after a
        // change.
        this.AddSelectSetting(builder, 14, Localizations.Language, "settings-language", this.settingsOnPage.Language,
            value => this.settingsOnPage.Language = value,
            ("en-GB", Localizations.EnglishUK),
            ("en-US", Localizations.EnglishUS),
            ("fr", Localizations.French),
            ("de", Localizations.German),
            ("it", Localizations.Italian),
            ("es", Localizations.Spanish),
            ("pl", Localizations.Polish),
            ("nl", Localizations.Dutch));
        this.AddSwitchSetting(builder, 15, Localizations.ShowWelcomeDialog, "settings-show-welcome-dialog", this.settingsOnPage.ShowWelcomeDialog,
            value => this.settingsOnPage.ShowWelcomeDialog = value);
        this.AddSwitchSetting(builder, 16, Localizations.EnablePrintToFile, "settings-enable-print-to-file", this.settingsOnPage.PrintToFile,
            value => this.settingsOnPage.PrintToFile = value);
        builder.CloseElement();

        // Designer settings.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "panel settings-panel");
        builder.AddAttribute(22, ScopeAttribute);
        this.AddPanelTitle(builder, 23, Localizations.Designer);
        // Only "mm" and "in" can be stored through this control.
        this.AddSelectSetting(builder, 24, Localizations.UnitsOfMeasurement, "settings-units-of-measurement", this.settingsOnPage.UnitsOfMeasurement,
            value => this.settingsOnPage.UnitsOfMeasurement = value,
            ("mm", Localizations.Metric),
            ("in", Localizations.Imperial));
        this.AddSwitchSetting(builder, 25, Localizations.Snapping, "settings-snapping", this.settingsOnPage.Snapping,
            value => this.settingsOnPage.Snapping = value);
        this.AddSwitchSetting(builder, 26, Localizations.ShowJPEGWarning, "settings-show-jpeg-warning", this.settingsOnPage.ShowJPEGWarning,
            value => this.settingsOnPage.ShowJPEGWarning = value);
        this.AddSwitchSetting(builder, 27, Localizations.ShowAllCardSizes, "settings-show-all-card-sizes", this.settingsOnPage.ShowAllCardSizes,
            value => this.settingsOnPage.ShowAllCardSizes = value);
        this.AddDefaultFolderSetting(builder, 28);
        builder.CloseElement();

        // About the application.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "panel settings-panel");
        builder.AddAttribute(32, "style", "gap: 4px; font-size: 11pt;");
        builder.AddAttribute(33, ScopeAttribute);
        this.AddPanelTitle(builder, 34, Localizations.About);
        this.AddParagraph(builder, 35, string.Format(Localizations.VersionInfo, this.appVersion));
        this.AddParagraph(builder, 36, Localizations.Copyright);

        builder.OpenElement(40, "a");
        builder.AddAttribute(41, "class", "nav-small-link");
        // This anchor has no href; a click only opens the packages dialog through the shared
        // DialogManager.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DialogManager.Instance.ShowPackagesDialog));
        builder.AddAttribute(43, ScopeAttribute);
        builder.AddContent(44, Localizations.OpenSourcePartnersTitle);
        builder.CloseElement();

        this.AddLink(builder, 50, PrivacyPolicyLink, Localizations.Links_PrivacyPolicy);
        this.AddLink(builder, 51, TermsOfServiceLink, Localizations.Links_TermsOfUse);
        this.AddLink(builder, 52, WarrantyLink, Localizations.Links_Warranty);
        this.AddLink(builder, 53, RalroviaLink, Localizations.Links_Ralrovia);

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "class", "action-btn mx-auto my-1");
        // Export runs synchronously inside the click handler, including the wait for the save
        // picker.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ExportLogFiles));
        builder.AddAttribute(63, "id", "settings-export-log-files");
        builder.AddAttribute(64, ScopeAttribute);
        builder.AddContent(65, Localizations.ExportLogs);
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Region-wrapped h5 heading, so its inner sequence numbers are local to this call.
    /// </summary>
    private void AddPanelTitle(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h5");
        builder.AddAttribute(1, ScopeAttribute);
        builder.AddContent(2, title);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddParagraph(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "style", "margin: 0px");
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an anchor that navigates through href and also reports the click through
    /// LogLinkAction.
    /// </summary>
    private void AddLink(RenderTreeBuilder builder, int sequence, string link, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "nav-small-link");
        builder.AddAttribute(2, "href", link);
        // The lambda captures this call's link, so each anchor reports its own URL.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.LogLinkAction(link)));
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a label and a select bound to one string setting. The params tuples become option
    /// elements in the order given, and the value attribute selects the option that matches the
    /// current setting.
    /// </summary>
    private void AddSelectSetting(RenderTreeBuilder builder, int sequence, string label, string id, string value, Action<string> setValue, params (string Value, string Text)[] options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "setting");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddContent(5, label);
        builder.CloseElement();

        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "class", "rounded-input");
        builder.AddAttribute(8, "id", id);
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        // CreateBinder converts the browser's new value back to a string and passes the current
        // value as the fallback. The handler stores it through setValue and saves straight away.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, newValue =>
        {
            setValue(newValue);
            this.ApplyAndSaveSettings();
        }, value));
        // Tells the renderer that the browser updates the value attribute itself, which keeps the
        // two-way binding consistent after the user picks an option.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(11, ScopeAttribute);

        // Every option reuses sequence numbers 12 to 15; the loop's elements are told apart by
        // their order.
        foreach (var option in options)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", option.Value);
            builder.AddAttribute(14, ScopeAttribute);
            builder.AddContent(15, option.Text);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a label and a checkbox styled as a switch, bound to one boolean setting. Any toggle
    /// stores the value and saves at once.
    /// </summary>
    private void AddSwitchSetting(RenderTreeBuilder builder, int sequence, string label, string id, bool value, Action<bool> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "setting");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddContent(5, label);
        builder.CloseElement();

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "switch");
        builder.AddAttribute(8, ScopeAttribute);

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "checkbox");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, newValue =>
        {
            setValue(newValue);
            this.ApplyAndSaveSettings();
        }, value));
        // Marks checked as the attribute the browser changes, so the rendered state follows the
        // user's toggle.
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(14, ScopeAttribute);
        builder.CloseElement();

        // The slider span is added as raw markup, so the scope attribute is written directly into
        // the string.
        builder.AddMarkupContent(15, $"<span class=\"slider round\" {ScopeAttribute}></span>");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the stored default card folder and a folder icon button that runs SelectDefaultFolder.
    /// </summary>
    private void AddDefaultFolderSetting(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "setting");
        builder.AddAttribute(2, "style", "flex-direction: column; height: auto");
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "style", "align-self: flex-start");
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddContent(7, Localizations.DefaultCardFolder);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "setting-folder");
        builder.AddAttribute(10, ScopeAttribute);

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, ScopeAttribute);
        builder.AddContent(13, this.settingsOnPage.DefaultCardFolder);
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "icon-button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.SelectDefaultFolder));
        builder.AddAttribute(17, "title", Localizations.ChangeDefaultFolder);
        builder.AddAttribute(18, "id", "settings-default-card-folder");
        builder.AddAttribute(19, ScopeAttribute);
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, "Name", IconName.Folder);
        builder.AddComponentParameter(22, "Size", IconSize.x4);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
    #endregion
}
