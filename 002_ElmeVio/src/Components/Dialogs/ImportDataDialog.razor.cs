/*
 * Dialog component that imports a CSV or Excel file either as a new spreadsheet or merged into
 * ExistingSpreadsheet, rendering its markup by hand from the current stage. OpenFile records the
 * chosen path, and Continue either imports at once (New mode) or moves to a mapping stage that
 * pre-fills columnMap by case-insensitive header matching, whose button then runs ImportMerge.
 * Both import paths run SpreadsheetImporter on a thread-pool task, push progress into
 * importProgress and re-render, and poll isCancelled, which CloseDialog sets. The result goes out
 * through OnDataImported, and is null whenever the dialog was closed.
 */
using BlazorBootstrap;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.FilePickers;
using ElmeVio.Resources;
using ProgressBar = BlazorBootstrap.ProgressBar;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.IO;

namespace ElmeVio.Components.Dialogs;

public class ImportDataDialog : ComponentBase
{
    /// <summary>
    /// Scope attribute added to every element so the component's scoped CSS matches; the literal
    /// markup strings in BuildRenderTree embed the same name, so both must change together.
    /// </summary>
    private const string ScopeAttribute = "b-wnj3r4o2dz";
    /// <summary>
    /// Sentinel targets stored in columnMap and used as select option values next to the real
    /// column titles; they are handed to MergeWithExisting inside the map.
    /// </summary>
    private const string NewColumnValue = "__NEW_COLUMN__";
    private const string DoNotImportValue = "__DO_NOT_IMPORT__";

    private string filePath = string.Empty;
    /// <summary>
    /// Selects which section BuildRenderTree draws and whether CloseDialog reports null itself or
    /// leaves that to the running import.
    /// </summary>
    private ImportStage stage;
    private ImportMode mode;
    private bool convertFilePathsToImages = true;
    private bool useFirstRowAsHeaders = true;
    /// <summary>
    /// Only passed to the merge import; the New path ignores it even though its switch is shown in
    /// the Configure stage.
    /// </summary>
    private bool skipDuplicateRows = false;
    /// <summary>
    /// Written from the importer's progress reports and used as the progress bar Width at the next
    /// render.
    /// </summary>
    private int importProgress;

    private string[] existingColumns = [];
    private string[] incomingColumns = [];
    /// <summary>
    /// Keyed by incoming header; the value is an existing column title with its own casing, or one
    /// of the two sentinels.
    /// </summary>
    private Dictionary<string, string> columnMap = [];
    /// <summary>
    /// Read through a lambda by the importer on a background thread, so setting it stops an import
    /// that is already running.
    /// </summary>
    private bool isCancelled;

    /// <summary>
    /// Receives the imported or merged sheet, or null on close or cancel.
    /// </summary>
    [Parameter]
    public EventCallback<Spreadsheet> OnDataImported { get; set; }

    /// <summary>
    /// Non-null switches the dialog to merge mode; Continue and ImportMerge dereference it with !
    /// on that assumption.
    /// </summary>
    [Parameter]
    public SpreadsheetDataModel? ExistingSpreadsheet { get; set; }

    [Inject]
    public SpreadsheetService? SpreadsheetService { get; set; }

    /// <summary>
    /// Runs on every parameter update from the parent, not only the first, and each time returns
    /// the dialog to the Configure stage with default switches and empty mappings.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        stage = ImportStage.Configure;
        mode = ImportMode.New;
        filePath = string.Empty;
        skipDuplicateRows = false;
        convertFilePathsToImages = true;
        useFirstRowAsHeaders = true;
        importProgress = 0;
        existingColumns = [];
        incomingColumns = [];
        columnMap = [];
        isCancelled = false;

        // Mode comes only from whether a spreadsheet was supplied; the shown markup has no control
        // to change it.
        if (ExistingSpreadsheet is not null)
        {
            mode = ImportMode.Merge;
        }
    }

    /// <summary>
    /// A cancelled or blank pick keeps the previous path; the Continue button stays disabled while
    /// filePath is empty.
    /// </summary>
    public void OpenFile()
    {
        var path = FileOpenPicker.Show(["*.csv", "*.xlsx", "*.xls"]);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        filePath = path;
    }

    private async Task Continue()
    {
        if (mode is ImportMode.New)
        {
            await ImportNew();
        }
        else if (mode is ImportMode.Merge)
        {
            // The stage is switched and a render requested before the synchronous header read, so
            // incomingColumns is still empty when that render is requested.
            stage = ImportStage.MapFields;

            StateHasChanged();

            // useFirstRowAsHeaders is passed through, so the importer decides what header names to
            // return when the first row is data.
            incomingColumns = SpreadsheetImporter.GetHeadersFromFile(filePath, useFirstRowAsHeaders);

            existingColumns = ExistingSpreadsheet!.GetAllColumnTitles().Values.ToArray();

            foreach (var column in incomingColumns)
            {
                // Case-insensitive first match: incoming "price" maps to an existing "Price",
                // while an unmatched "Sku" falls to NewColumnValue below.
                var firstMatch = existingColumns.FirstOrDefault(c => c.Equals(column, StringComparison.OrdinalIgnoreCase));

                if (firstMatch is not null)
                {
                    // The indexer is used rather than Add, so a repeated incoming header
                    // overwrites its earlier entry instead of throwing.
                    columnMap[column] = firstMatch;
                }
                else
                {
                    columnMap[column] = NewColumnValue;
                }
            }
        }
    }

    private async Task ImportNew()
    {
        // Setting Importing first means a close during the run no longer reports null itself;
        // ImportNew does that once the task ends.
        stage = ImportStage.Importing;

        StateHasChanged();

        var progress = new Progress<int>((value) =>
        {
            importProgress = value;
            // InvokeAsync moves the render onto the component's dispatcher because reports may
            // come from the importer's thread; the returned task is discarded.
            _ = InvokeAsync(StateHasChanged);
        });

        // Task.Run keeps the import off the UI thread; the lambda lets the importer read
        // isCancelled each time it checks.
        var sheet = await Task.Run(() => SpreadsheetImporter.ImportSpreadsheet(filePath, useFirstRowAsHeaders, convertFilePathsToImages, progress, () => isCancelled));

        // A cancelled run reports null even if the importer still returned a sheet.
        await OnDataImported.InvokeAsync(isCancelled ? null : sheet);
    }

    private async Task ImportMerge()
    {
        stage = ImportStage.Importing;

        StateHasChanged();

        var progress = new Progress<int>((value) =>
        {
            importProgress = value;
            _ = InvokeAsync(StateHasChanged);
        });

        // Unlike ImportNew, this also passes the user-edited columnMap and skipDuplicateRows.
        var sheet = await Task.Run(() => SpreadsheetImporter.MergeWithExisting(filePath, ExistingSpreadsheet!, skipDuplicateRows, useFirstRowAsHeaders, convertFilePathsToImages, columnMap, progress, () => isCancelled));

        await OnDataImported.InvokeAsync(isCancelled ? null : sheet);
    }

    /// <summary>
    /// Sets the cancel flag first; outside the Importing stage it reports null at once, otherwise
    /// the running import reports null when it finishes.
    /// </summary>
    private void CloseDialog()
    {
        isCancelled = true;

        if (stage is not ImportStage.Importing)
        {
            OnDataImported.InvokeAsync(null);
        }
    }

    /// <summary>
    /// A header missing from the map yields an empty string, which matches no option value.
    /// </summary>
    private string GetColumnMapping(string column) => columnMap.TryGetValue(column, out var value) ? value : string.Empty;

    private void SetColumnMapping(string column, string target) => columnMap[column] = target;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; loop bodies
    /// reuse the same numbers for every item and set no keys.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "import-dialog");
        // Zero gap only in the mapping stage; other stages get an empty style.
        builder.AddAttribute(2, "style", stage is ImportStage.MapFields ? "gap: 0" : string.Empty);
        builder.AddAttribute(3, ScopeAttribute);

        // The close icon is rendered in every stage, including during an import.
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", IconName.XLg);
        builder.AddComponentParameter(6, "Class", "close-icon highlight-on-hover");
        builder.AddComponentParameter(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.CloseComponent();

        switch (stage)
        {
            case ImportStage.Configure:
                builder.OpenElement(8, "h5");
                builder.AddAttribute(9, ScopeAttribute);
                builder.AddContent(10, Localizations.ImportFile);
                builder.CloseElement();

                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "image-upload-button");
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFile));
                builder.AddAttribute(14, "style", "height: 40px");
                builder.AddAttribute(15, ScopeAttribute);
                builder.OpenComponent<Icon>(16);
                builder.AddComponentParameter(17, "Name", IconName.Upload);
                builder.CloseComponent();
                builder.AddMarkupContent(18, " ");
                // Shows only the file name, not the full path, once a file is chosen.
                builder.AddContent(19, string.IsNullOrEmpty(filePath) ? Localizations.SelectFile : Path.GetFileName(filePath));
                builder.CloseElement();

                builder.AddMarkupContent(20, "<hr style=\"margin: 4px\" b-wnj3r4o2dz>");

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "switches");
                builder.AddAttribute(23, ScopeAttribute);
                // Each switch takes one outer sequence number; BuildSwitch opens a region so its
                // inner numbers restart at 0 without clashing.
                BuildSwitch(builder, 24, "convert-file-path", Localizations.ConvertFilePathsToImages, Localizations.AnyValidImagePaths, convertFilePathsToImages, value => convertFilePathsToImages = value);
                BuildSwitch(builder, 25, "skip-duplicate-rows", Localizations.SkipDuplicateRows, Localizations.AfterMergingAnyRows, skipDuplicateRows, value => skipDuplicateRows = value);
                BuildSwitch(builder, 26, "use-first-rows", Localizations.UseFirstRowAsHeaders, Localizations.TheFirstRowOfTheImported, useFirstRowAsHeaders, value => useFirstRowAsHeaders = value);
                builder.CloseElement();

                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "action-btn continue-btn");
                // A false value leaves the disabled attribute out of the rendered button.
                builder.AddAttribute(29, "disabled", string.IsNullOrEmpty(filePath));
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
                builder.AddAttribute(31, ScopeAttribute);
                builder.AddContent(32, Localizations.Continue);
                builder.CloseElement();
                break;

            case ImportStage.MapFields:
                builder.OpenElement(33, "h4");
                builder.AddAttribute(34, ScopeAttribute);
                builder.AddContent(35, Localizations.MappingFields);
                builder.CloseElement();

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "map-fields-list");
                builder.AddAttribute(38, ScopeAttribute);

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "field-pair");
                builder.AddAttribute(41, ScopeAttribute);
                builder.OpenElement(42, "h5");
                builder.AddAttribute(43, "style", "flex: 1.5");
                builder.AddAttribute(44, ScopeAttribute);
                builder.AddContent(45, Localizations.ImportColumns);
                builder.CloseElement();
                builder.AddMarkupContent(46, "<div style=\"flex: 0.5\" b-wnj3r4o2dz></div>");
                builder.OpenElement(47, "h5");
                builder.AddAttribute(48, "style", "flex: 1");
                builder.AddAttribute(49, ScopeAttribute);
                builder.AddContent(50, Localizations.SpreadsheetColumns);
                builder.CloseElement();
                builder.CloseElement();

                // One row per incoming header, each with a select listing the two sentinels first
                // and then every existing column.
                foreach (var column in incomingColumns)
                {
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "field-pair");
                    builder.AddAttribute(53, ScopeAttribute);

                    builder.OpenElement(54, "p");
                    builder.AddAttribute(55, ScopeAttribute);
                    builder.AddContent(56, column);
                    builder.CloseElement();

                    builder.AddMarkupContent(57, "<hr b-wnj3r4o2dz>");

                    builder.OpenElement(58, "select");
                    builder.AddAttribute(59, "class", "rounded-input");
                    // The select shows the current mapping and writes the chosen value back on
                    // change; a null event value is stored as an empty string.
                    builder.AddAttribute(60, "value", GetColumnMapping(column));
                    // The foreach variable is fresh for each iteration, so each handler updates
                    // its own column.
                    builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColumnMapping(column, e.Value?.ToString() ?? string.Empty)));
                    builder.AddAttribute(62, ScopeAttribute);

                    builder.OpenElement(63, "option");
                    builder.AddAttribute(64, "value", NewColumnValue);
                    builder.AddAttribute(65, ScopeAttribute);
                    builder.AddContent(66, Localizations.NewColumn);
                    builder.CloseElement();

                    builder.OpenElement(67, "option");
                    builder.AddAttribute(68, "value", DoNotImportValue);
                    builder.AddAttribute(69, ScopeAttribute);
                    builder.AddContent(70, Localizations.DoNotImport);
                    builder.CloseElement();

                    foreach (var existing in existingColumns)
                    {
                        builder.OpenElement(71, "option");
                        builder.AddAttribute(72, "value", existing);
                        builder.AddAttribute(73, ScopeAttribute);
                        builder.AddContent(74, existing);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "action-btn continue-btn");
                // In this stage Continue starts the merge with the mappings chosen above.
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportMerge));
                builder.AddAttribute(78, ScopeAttribute);
                builder.AddContent(79, Localizations.Continue);
                builder.CloseElement();
                break;

            case ImportStage.Importing:
                builder.OpenElement(80, "h5");
                builder.AddAttribute(81, ScopeAttribute);
                builder.AddContent(82, Localizations.Importing);
                builder.CloseElement();

                builder.OpenComponent<Progress>(83);
                // The fragment reads importProgress each time it renders; the int is cast to
                // double for the Width parameter.
                builder.AddAttribute(84, "ChildContent", (RenderFragment)(progressBuilder =>
                {
                    progressBuilder.OpenComponent<ProgressBar>(0);
                    progressBuilder.AddComponentParameter(1, "Width", (double)importProgress);
                    progressBuilder.AddComponentParameter(2, "Style", "background-color: #2981C4");
                    progressBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled checkbox switch with an info-icon tooltip, bound two-way: CreateBinder
    /// passes the parsed value to setValue, which in this component assigns one of the option
    /// fields.
    /// </summary>
    private void BuildSwitch(RenderTreeBuilder builder, int sequence, string id, string label, string tooltip, bool value, Action<bool> setValue)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "import-switch");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "for", id);
        builder.AddAttribute(5, ScopeAttribute);
        builder.AddContent(6, label);
        builder.AddMarkupContent(7, " ");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", IconName.InfoCircle);
        builder.AddComponentParameter(10, "title", tooltip);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "switch");
        builder.AddAttribute(13, ScopeAttribute);
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "checkbox");
        builder.AddAttribute(16, "id", id);
        builder.AddAttribute(17, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        // Tells the renderer that onchange updates checked, so a browser-side toggle is treated as
        // already applied rather than being overwritten.
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(19, ScopeAttribute);
        builder.CloseElement();
        builder.AddMarkupContent(20, "<span class=\"slider round\" b-wnj3r4o2dz></span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Stages run Configure, then MapFields in merge mode only, then Importing.
    /// </summary>
    public enum ImportStage
    {
        Configure,
        MapFields,
        Importing,
    }

    /// <summary>
    /// Chosen in OnParametersSet from whether ExistingSpreadsheet is set.
    /// </summary>
    public enum ImportMode
    {
        New,
        Merge,
    }
}
