/*
 * Runs the app's CRM, firmware and analytics service classes against the local web API server that
 * the shared "WebApis" collection fixture starts, so each call makes a real HTTP round trip. The
 * CRM tests chain calls as the support page does: a serial check gives the printer class, and that
 * class's solution ids filter the keyword search results. The firmware test compares version
 * strings through System.Version. The analytics test does not await TrackEvent, so it polls the
 * fixture's log file until the event appears.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ElmeVio.APIServices;

namespace ElmeVio.Tests.Services;

/// <summary>The support, firmware and analytics jobs, through the app's own services against the web API stand-in.</summary>
[Collection("WebApis")]
public class ServicesTests(WebApisFixture fixture)
{
    [Fact]
    public async Task SerialCheckGivesThePrinterClassAndWarranty()
    {
        var record = await new CrmService().SerialCheckRequest("EMU000002");

        Assert.Equal("class-300", record.ClassId);
        Assert.Equal("VALID", record.WarrantyStatus);
        // Only a positive count is checked, not an exact number of registrations.
        Assert.True(record.Registrations > 0);
    }

    [Fact]
    public async Task ErrorCodeRequestGivesTheSolutionOfThePrinterError()
    {
        var record = await new CrmService().ErrorCodeRequest(3, 7, "EMU000002");

        Assert.Equal((3, 7), (record.MajorCode, record.MinorCode));
        Assert.Equal("A card is jammed in the printer.", record.BriefText);
        Assert.StartsWith("<ol><li>Open the lid", record.Solution);
        Assert.True(record.HasRetry && record.HasCancel);
    }

    [Fact]
    public async Task KeywordSearchFilteredByThePrinterClassAsTheSupportPageDoes()
    {
        var crm = new CrmService();
        var classId = (await crm.SerialCheckRequest("EMU000002")).ClassId;
        // Both lists hold record ids. The keyword results below keep a record only if its RecordID
        // is in the matching list, so matches for other printer classes drop out.
        var articleIds = await crm.PrinterClassSolutionsRequest_KBase(classId);
        var errorIds = await crm.PrinterClassSolutionsRequest_PEC(classId);

        var articles = (await crm.KeywordSearchRequest_KBase("card")).Records.Where(r => articleIds.Contains(r.RecordID)).ToArray();
        var errors = (await crm.KeywordSearchRequest_PEC("card")).Records.Where(r => errorIds.Contains(r.RecordID)).ToArray();

        // Where keeps the order of the search results, so this checks the order the server
        // returned as well as the filtering.
        Assert.Equal(["kb-clean-rollers", "kb-white-spots", "kb-holokote"], articles.Select(r => r.RecordID));
        Assert.Equal("HoloKote watermarks explained", articles[2].RecordName);
        Assert.All(articles, r => Assert.Equal(SearchRecordModuleType.KBase, r.Module));
        Assert.Equal(["ec-0105", "ec-0201", "ec-0307"], errors.Select(r => r.RecordID));
        Assert.All(errors, r => Assert.Equal(SearchRecordModuleType.ErrorCode, r.Module));
        // errors[2] is "ec-0307", which carries the same (3, 7) pair as the error code test above.
        Assert.Equal((3, 7), (errors[2].MajorErrorCode, errors[2].MinorErrorCode));
    }

    [Fact]
    public async Task OlderPrinterFirmwareIsBehindTheLatestRelease()
    {
        var latest = await new HKWebAPIService().GetLatestFirmware("Ralrovia 300 (V2)");

        // The comparison FirmwareUpdateNotifier and Quickstart make with the printer's id-version-system.
        Assert.Equal("1.11.0", latest);
        // Version compares each part as a number, so 1.10.2 is behind 1.11.0 because 10 < 11. By
        // the same rule "1.9.0" would also be behind, even though its string sorts after "1.11.0".
        Assert.True(new Version("1.10.2") < new Version(latest));
        // An equal version is not behind, so a printer already on the latest release gets no
        // update.
        Assert.False(new Version("1.11.0") < new Version(latest));
    }

    [Fact]
    public async Task TrackedEventReachesTheCollector()
    {
        // AnalyticsService needs a specific culture (RegionInfo); the run sets LANG=en_GB.UTF-8.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            new AnalyticsService().TrackEvent("Troubleshoot_Guide", "SN EMU000002 03:07 SUCCESS");

            string? line = null;
            // Up to 100 tries 100 ms apart, about ten seconds in all. The Exists check covers a
            // log file that the server has not created yet.
            for (var i = 0; i < 100 && line == null; i++)
            {
                await Task.Delay(100);
                line = File.Exists(fixture.AnalyticsLog) ? File.ReadLines(fixture.AnalyticsLog).FirstOrDefault(l => l.Contains("SN EMU000002 03:07 SUCCESS")) : null;
            }

            // When no line arrived, "{}" still parses, so the assertions below fail on a null
            // value instead of throwing on a null line.
            var sent = JsonNode.Parse(line ?? "{}")!;
            Assert.Equal("Troubleshoot_Guide", (string?)sent["name"]);
            Assert.Equal("SN EMU000002 03:07 SUCCESS", (string?)sent["params"]?["eventLabel"]);
            // The language comes from the en-GB culture set above.
            Assert.Equal("en-GB", (string?)sent["params"]?["language"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
