/*
 * Exercises spreadsheet import, merging, saving and reopening, and the dialogs that work on a
 * sheet, against real files in a per-instance temporary folder. Helpers write CSV, PNG and minimal
 * XLSX files to disk and build SpreadsheetDataModel values with every column typed as text. Every
 * Spreadsheet a test makes goes through Keep, so Dispose can dispose it before the folder is
 * deleted. Dialog tests render DialogManager in a fresh bUnit context and start a Show call
 * without awaiting it. They drive the rendered markup, then await the returned task within a fixed
 * limit.
 */
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Bunit;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Data.Cards;
using ElmeVio.Data.Encoding;
using ElmeVio.Data.Spreadsheets;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Color = System.Drawing.Color;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using ElmeVio.Tests.Shell;

namespace ElmeVio.Tests.Spreadsheets;

/// <summary>
/// The spreadsheet jobs through the app's own classes: import, merge, the .mcss file, and the
/// dialogs that use a sheet (relink, encoding, card picker), rendered with bUnit.
/// </summary>
public class SpreadsheetTests : IDisposable
{
    /// <summary>
    /// Upper bound for awaiting a dialog's result and for WaitForAssertion retries, so a dialog
    /// that never closes fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "elmevio-sheets-" + Guid.NewGuid().ToString("N"));
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly List<Spreadsheet> _sheets = [];

    public SpreadsheetTests()
    {
        Directory.CreateDirectory(_folder);
        // AnalyticsService needs a culture with a region (RegionInfo).
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
    }

    public void Dispose()
    {
        // Sheets are disposed before DeleteFolder, which retries for a while on IOException and
        // then lets it through.
        _sheets.ForEach(s => s.Dispose());
        CultureInfo.CurrentCulture = _culture;
        ShellApp.DeleteFolder(_folder);
    }

    [Fact]
    public void CsvImportTakesTitlesFromTheFirstRowAndEmbedsImagePaths()
    {
        string photo = WritePng("ann smith.png");
        // The third data row is all empty and is expected to be skipped, leaving two rows. Ann's
        // photo cell holds the PNG's absolute path; Bob's is empty.
        string csv = WriteFile("people.csv", $"Name,ID,Photo\nAnn,1001,{photo}\n,,\nBob,1002,\n");
        int progress = 0;

        // The cancel callback always returns false. SyncProgress stores each reported value, so
        // the last one can be checked to be 100.
        var sheet = Keep(SpreadsheetImporter.ImportSpreadsheet(csv, true, true, new SyncProgress(p => progress = p), () => false));

        var model = sheet.GetDataModel();
        Assert.Equal(new Dictionary<string, string> { ["A"] = "Name", ["B"] = "ID", ["C"] = "Photo" }, model.Titles);
        // Column C becomes an image column because its cells held image paths. The cell keeps only
        // the file name, while the image itself is embedded and returned by GetImage.
        Assert.Equal(SpreadsheetImporter.ImageColumnType, model.Columns["C"]);
        Assert.Equal(2, model.Data.Count);
        Assert.Equal(new[] { "Ann", "1001", "ann smith.png" }, model.Data[0].Values);
        Assert.StartsWith("data:image/png;base64,", model.Images["ann smith.png"]);
        Assert.Equal(ImageUtils.ImagePathToBase64AndThumbnail(photo).base64, sheet.GetImage("ann smith.png"));
        Assert.Equal(100, progress);
    }

    [Fact]
    public void XlsxImportReadsTheFirstSheet()
    {
        // IDs are written as numeric cells, yet the import is expected to give them back as the
        // text "1001" and "1002".
        string xlsx = WriteXlsx("people.xlsx", ["Name", "ID"], ["Ann", 1001], ["Bob", 1002]);

        var sheet = Keep(SpreadsheetImporter.ImportSpreadsheet(xlsx, true, false, new SyncProgress(_ => { }), () => false));

        var model = sheet.GetDataModel();
        Assert.Equal(new Dictionary<string, string> { ["A"] = "Name", ["B"] = "ID" }, model.Titles);
        Assert.Equal(new[] { "Ann", "1001" }, model.Data[0].Values);
        Assert.Equal(new[] { "Bob", "1002" }, model.Data[1].Values);
    }

    [Fact]
    public void MergeMapsColumnsSkipsDuplicatesAndKeepsImportedImages()
    {
        var existing = Model(new() { ["A"] = "Name", ["B"] = "ID" }, ["Ann", "1"], ["Bob", "2"]);
        string photo = WritePng("cid photo.png");
        // Ann,1 is already in the sheet. The two Cid rows differ only in Notes, which the mapping
        // drops, so exactly one Cid row is expected to be added.
        string csv = WriteFile("more.csv", $"Full name,Number,Notes,Photo\nAnn,1,note,\nCid,3,x,{photo}\nCid,3,y,{photo}\n");
        // Each CSV title maps to an existing title or to one of the DoNotImport and NewColumn
        // markers. Photo becomes new column C, and the existing rows get an empty cell there.
        var mapping = new Dictionary<string, string>
        {
            ["Full name"] = "Name",
            ["Number"] = "ID",
            ["Notes"] = SpreadsheetImporter.DoNotImport,
            ["Photo"] = SpreadsheetImporter.NewColumn,
        };

        var merged = Keep(SpreadsheetImporter.MergeWithExisting(csv, existing, true, true, true, mapping, new SyncProgress(_ => { }), () => false));

        var model = merged.GetDataModel();
        Assert.Equal(new Dictionary<string, string> { ["A"] = "Name", ["B"] = "ID", ["C"] = "Photo" }, model.Titles);
        Assert.Equal(SpreadsheetImporter.ImageColumnType, model.Columns["C"]);
        Assert.Equal(new[] { new[] { "Ann", "1", "" }, new[] { "Bob", "2", "" }, new[] { "Cid", "3", "cid photo.png" } }, model.Data.Select(r => r.Values.ToArray()));
        Assert.Equal(ImageUtils.ImagePathToBase64AndThumbnail(photo).base64, merged.GetImage("cid photo.png"));
    }

    [Fact]
    public void MergeKeepsColumnsThatShareATitleApart_AndANewColumnBesideAnExistingOneOfItsTitle()
    {
        // The CSV repeats Phone and maps Name to a new column. The first Phone fills existing B,
        // Bob's name goes to new C beside existing A, and the second Phone to new D. Ann's row
        // gets empty C and D; Bob's row gets an empty A.
        var existing = Model(new() { ["A"] = "Name", ["B"] = "Phone" }, ["Ann", "111"]);
        string csv = WriteFile("more.csv", "Name,Phone,Phone\nBob,222,333\n");
        var mapping = new Dictionary<string, string> { ["Name"] = SpreadsheetImporter.NewColumn };

        var merged = Keep(SpreadsheetImporter.MergeWithExisting(csv, existing, false, true, false, mapping, new SyncProgress(_ => { }), () => false));

        var model = merged.GetDataModel();
        Assert.Equal(new Dictionary<string, string> { ["A"] = "Name", ["B"] = "Phone", ["C"] = "Name", ["D"] = "Phone" }, model.Titles);
        Assert.Equal(new[] { new[] { "Ann", "111", "", "" }, new[] { "", "222", "Bob", "333" } }, model.Data.Select(r => r.Values.ToArray()));
    }

    [Fact]
    public void McssFileSavesAndReopensWithItsImages()
    {
        string path = Path.Combine(_folder, "people" + Spreadsheet.FileExtension);
        var (full, thumbnail) = ImageUtils.ImagePathToBase64AndThumbnail(WritePng("ann smith.png"));
        var model = Model(new() { ["A"] = "Name", ["B"] = "Photo" }, ["Ann", "ann smith.png"]);
        model.Columns["B"] = SpreadsheetImporter.ImageColumnType;
        model.Images["ann smith.png"] = thumbnail;

        // SaveAs, then Save after Bob's row is added. The second save must go to the same path.
        // The reopened file must carry the latest JSON and the full image, while the model itself
        // only holds the thumbnail.
        var sheet = Keep(new Spreadsheet());
        sheet.SetJson(model.ToJson());
        sheet.SetImage("ann smith.png", full);
        sheet.SaveAs(path);
        model.Data.Add(new() { ["A"] = "Bob", ["B"] = "" });
        sheet.SetJson(model.ToJson());
        sheet.Save();

        var reopened = Keep(new Spreadsheet(path));
        Assert.False(reopened.IsNew);
        Assert.Equal(model.ToJson(), reopened.GetJson());
        Assert.Equal(full, reopened.GetImage("ann smith.png"));
        Assert.Equal(path, reopened.GetLayout().Path);
    }

    [Fact]
    public async Task RelinkDialogOffersColumnsOfTheElementsTypeAndReturnsTheLinks()
    {
        // Photo has no column yet and B is the only image column, so the Photo select (the second)
        // is expected to offer just the empty choice and B.
        var model = Model(new() { ["A"] = "Name", ["B"] = "Photo", ["C"] = "ID" }, ["Ann", "a.png", "1"]);
        model.Columns["B"] = SpreadsheetImporter.ImageColumnType;
        Guid name = Guid.NewGuid(), photo = Guid.NewGuid(), id = Guid.NewGuid();
        List<CardElement> front =
        [
            new() { Id = name, Name = "Name", Type = "Text", Column = "A" },
            new() { Id = photo, Name = "Photo", Type = "PlaceholderImage", Column = "" },
        ];
        List<CardElement> back = [new() { Id = id, Name = "Number", Type = "Text", Column = "C" }];
        using var context = Context();
        var manager = context.Render<DialogManager>();

        // Not awaited: the task completes only when Continue is clicked.
        var result = manager.InvokeAsync(() => manager.Instance.ShowRelinkSpreadsheetDialog(model, front, back));

        var selects = manager.FindAll("select");
        Assert.Equal(new[] { "", "B" }, selects[1].QuerySelectorAll("option").Select(o => o.GetAttribute("value")));
        // The selects follow the front elements, then the back: Name gets C, Photo gets B and
        // Number is cleared. Number is then absent from the result rather than mapped to an empty
        // string.
        selects[0].Change("C");
        manager.FindAll("select")[1].Change("B");
        manager.FindAll("select")[2].Change("");
        manager.FindAll("button").Single(b => b.TextContent == Localizations.Continue).Click();

        var links = await result.WaitAsync(Wait);
        Assert.Equal(new Dictionary<Guid, string> { [name] = "C", [photo] = "B" }, links);
    }

    [Fact]
    public async Task EncodingDialogBuildsTracksFromColumnsAndTheBadRowIsReported()
    {
        string path = Path.Combine(_folder, "cards" + Spreadsheet.FileExtension);
        // Bob's ID "12A4" is the value expected to fail track 2's format check. It is data row
        // index 1, under column B.
        var model = Model(new() { ["A"] = "Name", ["B"] = "ID", ["C"] = "Photo" }, ["Ann", "1001", "a.png"], ["Bob", "12A4", ""], ["Cid", "1003", ""]);
        model.Columns["C"] = SpreadsheetImporter.ImageColumnType;
        Keep(new Spreadsheet(model)).SaveAs(path);
        var entry = new RecentSpreadsheetEntry { Path = path, Name = "cards" };
        using var context = Context();
        var manager = context.Render<DialogManager>();

        var result = manager.InvokeAsync(() => manager.Instance.ShowEncodingDialog(null!, entry));

        // Waits for the column dropdowns to render. The Photo column, typed as an image, is
        // expected to get none.
        manager.WaitForElement("ul[aria-labelledby='dropdown-Name']");
        Assert.Empty(manager.FindAll("ul[aria-labelledby='dropdown-Photo']"));
        TrackButton(manager, "Name", Localizations.EncodingTrack1).Click();
        TrackButton(manager, "ID", Localizations.EncodingTrack2).Click();
        manager.Find("button.validate-button").Click();
        manager.WaitForAssertion(() =>
        {
            Assert.Single(manager.FindAll(".track-validation-icon.valid"));
            Assert.Contains(Localizations.EncodingValidationFormatError, manager.Find(".track-validation-icon.invalid").TextContent);
        }, Wait);

        // Closing with errors asks first; Exit closes with the tracks as built.
        manager.Find("button.btn-close").Click();
        // Retried until the Exit button of the confirmation has rendered.
        manager.WaitForAssertion(() => manager.FindAll("button").Single(b => b.TextContent == Localizations.Exit).Click(), Wait);
        var encoding = await result.WaitAsync(Wait);
        // Track 1, built from the Name column, yields the template {Name}; track 2 lists the title
        // of the column it was built from.
        Assert.Equal("{Name}", encoding.Tracks["track1"].Template);
        Assert.Equal(new[] { "ID" }, encoding.Tracks["track2"].Titles);

        // The designer validates the stored encoding against every row and reports the row.
        var layout = Keep(new Spreadsheet(path)).GetLayout();
        // Checks the stored encoding against every row of the saved file, which finds the one bad
        // value: row 1, track 2.
        await EncodingService.ValidateAndPopulateEncodingDataAsync(encoding, layout, null);
        var error = Assert.Single(encoding.ValidationErrors);
        Assert.Equal((1, 2, "FormatError"), (error.RowIndex, error.TrackNumber, error.ErrorCode));
        // The JSON maps each failing row's key to its bad columns with a localized message; only
        // row_1 is expected, with column B.
        var rows = JsonDocument.Parse(EncodingService.GetEncodingValidationErrors(encoding, Keep(new Spreadsheet(path)))).RootElement;
        Assert.Equal(new[] { "row_1" }, rows.EnumerateObject().Select(p => p.Name));
        Assert.Equal(Localizations.EncodingFormatError, rows.GetProperty("row_1").GetProperty("cols").GetProperty("B").GetString());
    }

    [Fact]
    public async Task CardPickerOpensANewDesignWithTheSpreadsheetLinked()
    {
        string path = Path.Combine(_folder, "my cards" + Spreadsheet.FileExtension);
        using var context = Context();
        var manager = context.Render<DialogManager>();

        // Awaited before the click, so the call returns once the picker is shown and the choice is
        // made afterwards.
        await manager.InvokeAsync(() => manager.Instance.ShowCardPickerDialog(path));
        manager.FindAll("button").Single(b => b.TextContent.Trim() == Localizations.NewCardDesign).Click();

        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The query carries the path URI-escaped, as the space in "my cards" shows; the new design
        // is expected to use the CR80 card type.
        Assert.EndsWith("carddesign/designer?OpenSpreadsheetPath=" + Uri.EscapeDataString(path), navigation.Uri);
        Assert.Equal("CR80", context.Services.GetRequiredService<CardService>().CurrentCardType.name);
    }

    /// <summary>
    /// Single fails both when the title has no dropdown and when the track label appears more than
    /// once in it.
    /// </summary>
    private static AngleSharp.Dom.IElement TrackButton(IRenderedComponent<DialogManager> manager, string title, string track) =>
        manager.FindAll($"ul[aria-labelledby='dropdown-{title}'] button").Single(b => b.TextContent == track);

    /// <summary>
    /// Each test gets its own context with fresh service singletons, so no state carries over
    /// between tests; the caller disposes it.
    /// </summary>
    private static BunitContext Context()
    {
        var context = new BunitContext();
        context.Services.AddSingleton(new AnalyticsService());
        context.Services.AddSingleton(new CardService());
        context.Services.AddSingleton(new SpreadsheetService());
        return context;
    }

    /// <summary>
    /// Row cells are keyed by the title keys in order, and Zip stops at the shorter side. For
    /// example, titles A, B and the row ["Ann", "1"] give {A: Ann, B: 1}; a shorter row lacks the
    /// remaining keys.
    /// </summary>
    private static SpreadsheetDataModel Model(Dictionary<string, string> titles, params string[][] rows)
    {
        var model = new SpreadsheetDataModel { Titles = titles };
        foreach (var key in titles.Keys)
            model.Columns[key] = SpreadsheetImporter.TextColumnType;
        foreach (var row in rows)
            model.Data.Add(titles.Keys.Zip(row).ToDictionary(p => p.First, p => p.Second));
        return model;
    }

    private Spreadsheet Keep(Spreadsheet sheet)
    {
        _sheets.Add(sheet);
        return sheet;
    }

    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private string WritePng(string name)
    {
        string path = Path.Combine(_folder, name);
        // A 40 by 20 solid teal PNG; the tests only compare its encoded content, so the picture
        // itself does not matter.
        using var image = new Bitmap(40, 20);
        using (var graphics = Graphics.FromImage(image))
            graphics.Clear(Color.Teal);
        image.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// The smallest workbook ExcelDataReader reads: one sheet, text as inline strings, numbers as
    /// values.
    /// </summary>
    private string WriteXlsx(string name, params object[][] rows)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string officeRels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Column letters come from 'A' plus the index, which covers up to 26 columns. Strings
        // become inline-string cells and anything else a plain value. For example, row 2 of
        // ["Ann", 1001] gives an inline "Ann" at A2 and the value 1001 at B2.
        string cells(object[] row, int r) => string.Concat(row.Select((value, c) => value is string text
            ? $"<c r=\"{(char)('A' + c)}{r}\" t=\"inlineStr\"><is><t>{text}</t></is></c>"
            : $"<c r=\"{(char)('A' + c)}{r}\"><v>{value}</v></c>"));
        // The content types, the package's link to the workbook, the workbook's single sheet and
        // its link to sheet1.xml are the chain a reader follows to reach the rows.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"rId1\" Type=\"{officeRels}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{main}\" xmlns:r=\"{officeRels}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{rels}\"><Relationship Id=\"rId1\" Type=\"{officeRels}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{main}\"><sheetData>"
                + string.Concat(rows.Select((row, i) => $"<row r=\"{i + 1}\">{cells(row, i + 1)}</row>")) + "</sheetData></worksheet>",
        };
        string path = Path.Combine(_folder, name);
        // In Create mode only one entry can be open for writing at a time, so each writer is
        // disposed before the next entry is made. The archive is finished when zip is disposed as
        // the method returns.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (partName, xml) in parts)
        {
            using var writer = new StreamWriter(zip.CreateEntry(partName).Open());
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        return path;
    }

    /// <summary>
    /// Reports on the calling thread, so the last value is there when the import returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        /// <summary>
        /// Calls the action directly, unlike Progress&lt;T&gt;, which posts each report through the
        /// captured synchronization context.
        /// </summary>
        public void Report(int value) => report(value);
    }
}
