/*
 * Renders a support page for one printer, chosen by the PrinterId query value, in three panels:
 * printer status or current error with its actions, a guided resource search, and help links with
 * a clean-printer wizard. The selected printer is resolved from PrinterService.AllPrinters on each
 * parameter pass and again whenever PrinterScanComplete fires. After the first render, CRM
 * requests fetch the record IDs allowed for the printer's class, and both search paths keep only
 * keyword results whose IDs are in those lists. The search moves through the ResourceSearchStep
 * values Start, InitialOptions and SearchResults, and BuildRenderTree draws the panel from that
 * step plus the _executingSearch and _unableToConnect flags. OnExitPage drops the scan
 * subscription and the navigation handler when the user leaves the route.
 */
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using log4net;
using BlazorBootstrap;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using System.Diagnostics;

namespace ElmeVio.Pages.Support
{
    /// <summary>
    /// The page is served at this route, and its two query parameters are read from the query
    /// string on each parameter pass.
    /// </summary>
    [Route("/support/printer")]
    public class SupportPrinter : ComponentBase
    {
        /// <summary>
        /// Matched against PrinterInfo.Id. When it is null or matches no printer,
        /// selectedPrinterInfo stays null: the printer panel shows only its empty containers and
        /// the class-list pull in OnAfterRender is not started.
        /// </summary>
        [SupplyParameterFromQuery]
        public Guid? PrinterId { get; set; }
        /// <summary>
        /// URL-encoded search text. When it decodes to non-blank text, the page opens straight on
        /// the search results and runs that search after a delay.
        /// </summary>
        [SupplyParameterFromQuery]
        public string? TroubleshootingQuery { get; set; }

        private List<PrinterInfo> printerInfos = new();
        /// <summary>
        /// Set once the CRM pull finishes, and true only when both class lists came back empty. The
        /// search panel then shows an offline message and a plain link instead of the wizard.
        /// </summary>
        private bool _unableToConnect;
        private bool pageIsLoaded = false;
        private bool loggedIn = false;
        private PrinterInfo? selectedPrinterInfo = null;
        /// <summary>
        /// Handle for the location-changing registration. It is disposed and replaced on each
        /// parameter pass, and disposed in OnExitPage.
        /// </summary>
        private IDisposable? exitHandler;
        private ILog _logger = LogManager.GetLogger(typeof(SupportPrinter));
        /// <summary>
        /// Once an incoming query has started a search, this stops later parameter passes from
        /// resetting the step to Start.
        /// </summary>
        private bool _haveIncomingWizardQuery = false;
        private string _searchTerm = string.Empty;
        private string _noResultsText = string.Empty;
        /// <summary>
        /// Both GetTopChoices and GetSearchResults poll this flag once a second, up to 15 times,
        /// before filtering by the class lists.
        /// </summary>
        private bool _isInitialPullComplete = false;
        /// <summary>
        /// Holds at most four records, shown as tiles at the InitialOptions step.
        /// </summary>
        private ISearchRecord[] _topResults = Array.Empty<ISearchRecord>();
        /// <summary>
        /// Maps a 1-based page number to up to ten records. An empty dictionary means no results
        /// and makes the no-results text show.
        /// </summary>
        private Dictionary<int, ISearchRecord[]> _pageContents = new();
        private int _resultsCurrentPage = 1;
        /// <summary>
        /// Set to the page count after a search and back to 1 on restart. Pagination is only drawn
        /// when this is greater than 1.
        /// </summary>
        private int _resultsTotalPages = 1;
        private bool _executingSearch = false;
        /// <summary>
        /// Unset holds only until the first OnParametersSet moves the step to Start or
        /// SearchResults.
        /// </summary>
        private ResourceSearchStep _resourceSearchStep = ResourceSearchStep.Unset;
        /// <summary>
        /// IDs of error records allowed for the selected printer's class. Keyword results not in
        /// this list are dropped.
        /// </summary>
        private List<string> _printerClassErrorIds = new List<string>();
        /// <summary>
        /// IDs of knowledge-base records allowed for the selected printer's class. Both search
        /// paths filter knowledge-base results against this list.
        /// </summary>
        private List<string> _printerClassKBaseIds = new List<string>();
        /// <summary>
        /// A knowledge-base record whose name contains any of these terms, ignoring case, is left
        /// out of the top choices. The free-text search does not check these terms.
        /// </summary>
        private string[] _topResultsRestrictedTerms = new string[]
        {
            "linux",
            "macos",
            "mac osx"
        };
        /// <summary>
        /// Knowledge-base records with these IDs are left out of both the top choices and the
        /// free-text search. Error records are not checked against this list.
        /// </summary>
        private string[] _topResultsRestrictedIds = new string[]
        {
            "69f76738-299e-11ef-aa84-0a1c6a9d4f00",
            "b8436c5a-0a15-11ea-860f-066c2def7d44",
            "d73eeab4-0c4d-11ea-8210-06a63d65978a",
            "eedf95f0-0a0f-11ea-a4e0-066c2def7d44",
            "9a3439c6-299e-11ef-925a-069ae9ae4463",
            "447cefb0-a65c-11ea-a806-066c2def7d44",
            "bbd73d94-299e-11ef-a998-06f9654bc8a2",
        };
        /// <summary>
        /// Filled in by the component reference capture in BuildRenderTree, so it is only set once
        /// the page has rendered.
        /// </summary>
        private BlazorBootstrap.Modal cleanPrinterWizard;

        [Inject]
        private ICrmService CrmService { get; set; }
        [Inject]
        private INotificationService<NotificationBase> notificationService { get; set; }
        /// <summary>
        /// May be null. Every tracking call either uses the null-conditional operator or sits
        /// behind a null check, so the page runs without analytics.
        /// </summary>
        [Inject]
        private AnalyticsService? Analytics { get; set; }
        [Inject]
        private NavigationManager navManager { get; set; }
        [Inject]
        private PageHistoryState pageHistoryState { get; set; }
        [Inject]
        private PrinterService PrinterService { get; set; }

        /// <summary>
        /// Runs before each navigation. Only a target that ends exactly in /support/printer keeps
        /// the scan subscription and the handler. Any other target, including this route followed
        /// by a query string, releases both. The completed ValueTask never cancels the navigation.
        /// </summary>
        private ValueTask OnExitPage(LocationChangingContext context)
        {
            if (context.TargetLocation.EndsWith("/support/printer") == false)
            {
                PrinterService.PrinterScanComplete -= SetPrinterInfosAndSelectedPrinterInfo;
                pageIsLoaded = false;
                exitHandler?.Dispose();
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Carries the current PrinterId on to the troubleshooting guide. A null PrinterId gives an
        /// empty query value.
        /// </summary>
        private void NavigateToTroubleshooting()
        {
            navManager?.NavigateTo(
                $"/support/troubleshoot-guide?{nameof(PrinterId)}={PrinterId}",
                forceLoad: false,
                replace: false
                );
        }

        /// <summary>
        /// Reached from the Cancel button, which the error panel draws only when the current error
        /// reports CanCancel.
        /// </summary>
        private async Task CancelError()
        {
            await selectedPrinterInfo.Printer.ClearError("cancel-current-print-job");
        }

        /// <summary>
        /// Reached from the Retry button, which the error panel draws only when the current error
        /// reports CanRetry.
        /// </summary>
        private async Task RetryError()
        {
            await selectedPrinterInfo.Printer.ClearError("retry-current-print-job");
        }

        /// <summary>
        /// Handler for PrinterScanComplete. It swaps in the new list and finds the printer again by
        /// PrinterId, and Find gives null when the printer is no longer listed. InvokeAsync queues
        /// the re-render on the component's dispatcher whichever thread raises the event, and it
        /// runs even when the lookup throws.
        /// </summary>
        private void SetPrinterInfosAndSelectedPrinterInfo(List<PrinterInfo> incomingPrinterInfos)
        {
            try
            {
                printerInfos = incomingPrinterInfos;
                selectedPrinterInfo = printerInfos.Find(p => p.Id == PrinterId);
            }
            catch (Exception exc)
            {
                _logger.Error("An error occurred when setting selected printer and printer collections in SupportPrinter.", exc);
            }
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Opens the modal with a CleanPrinterDialog and hands it two callbacks: OnPressed hides
        /// the modal and CleanPrinterTask starts the roller cleaning. The button that calls this is
        /// disabled unless a connected printer is selected.
        /// </summary>
        private void ShowCleanPrinterWizard()
        {
            Analytics?.TrackEvent("SupportPrinter_Clean_Printer", "SN " + selectedPrinterInfo.Model.Serial);
            cleanPrinterWizard.ShowAsync<CleanPrinterDialog>(
                null,
                null,
                new Dictionary<string, object>()
                {
                    { nameof(CleanPrinterDialog.OnPressed), EventCallback.Factory.Create(this, cleanPrinterWizard.HideAsync) },
                    { nameof(CleanPrinterDialog.CleanPrinterTask), EventCallback.Factory.Create(this, CleanPrinter) }
                }
            );
        }

        private async Task CleanPrinter()
        {
            await selectedPrinterInfo.Printer.StartCleanRollers();
        }

        /// <summary>
        /// Opens the URL in the system browser through Browser.OpenAsync. Any exception thrown
        /// while starting the open is caught and ignored, so the page stays as it is.
        /// </summary>
        private void NavigateToWebpage(string url, string analyticsEventName)
        {
            try
            {
                Analytics?.TrackEvent(analyticsEventName, string.Empty);
                Browser.OpenAsync(url);
            }
            catch { }
        }

        /// <summary>
        /// Runs once per component instance. It clears the incoming-query flag and sets the shared
        /// header title to the localized support label.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            _haveIncomingWizardQuery = false;
            Components.Header.Instance.SetTitle(() => Resources.Localizations.NavMenu_Support);
        }

        /// <summary>
        /// Runs on the first load and again whenever the query parameters change. It sets the
        /// search step, may start a delayed query search, re-registers the exit handler and the
        /// scan subscription, and resolves the selected printer.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Unless a query search has started, every parameter pass puts the wizard back at its
            // Start step.
            if(!_haveIncomingWizardQuery)
                _resourceSearchStep = ResourceSearchStep.Start;
            if (TroubleshootingQuery != null)
            {
                var searchStr = Utilities.DecodeStringFromURL(TroubleshootingQuery.ToString() ?? string.Empty);
                // A query that decodes to blank text leaves the step as set above, and no search
                // starts.
                if (!string.IsNullOrWhiteSpace(searchStr))
                {
                    _resourceSearchStep = ResourceSearchStep.SearchResults;
                    // Set before the delay so the waiting panel shows during the five seconds and
                    // the class-list wait that follow.
                    _executingSearch = true;
                    _searchTerm = searchStr;
                    _haveIncomingWizardQuery = true;
                    InvokeAsync(StateHasChanged);
                    // The search waits five seconds before it starts, and GetSearchResults then
                    // waits up to 15 more seconds for the class lists loaded in OnAfterRender. It
                    // runs on the renderer, as the user's searches do.
                    Task.Delay(5000)
                        .ContinueWith(new Func<Task, Task>((t) => InvokeAsync(GetSearchResults)));
                }
            }
            // Registered on each parameter pass, in place of the previous registration; OnExitPage
            // disposes the registration when the user navigates off this route.
            exitHandler?.Dispose();
            exitHandler = navManager?.RegisterLocationChangingHandler(OnExitPage);
            // Resolves the printer from the service's current list straight away, so it does not
            // wait for the next scan.
            selectedPrinterInfo = PrinterService.AllPrinters.Find(p => p.Id == PrinterId);
            // Later scans replace the list and re-resolve the selected printer through
            // SetPrinterInfosAndSelectedPrinterInfo. Unsubscribing first keeps one subscription
            // however often the parameters are set.
            PrinterService.PrinterScanComplete -= SetPrinterInfosAndSelectedPrinterInfo;
            PrinterService.PrinterScanComplete += SetPrinterInfosAndSelectedPrinterInfo;
            InvokeAsync(StateHasChanged);
            pageIsLoaded = true;
        }

        /// <summary>
        /// Runs the CRM pull at most once per component instance: only on the first render, and
        /// only if a printer was already resolved by then. The three requests run one after
        /// another, since the class ID from the serial lookup feeds both solution requests. The
        /// flags are set and StateHasChanged runs inside the InvokeAsync delegate, on the renderer.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender && selectedPrinterInfo != null)
            {
                InvokeAsync(async() =>
                {
                    Trace.WriteLine("--- STARTED ---");
                    var printerRecord = await CrmService.SerialCheckRequest(selectedPrinterInfo.Model.Serial);
                    _printerClassErrorIds = await CrmService.PrinterClassSolutionsRequest_PEC(printerRecord.ClassId);
                    _printerClassKBaseIds = await CrmService.PrinterClassSolutionsRequest_KBase(printerRecord.ClassId);
                    _isInitialPullComplete = true;
                    // Worked case: both lists with Count 0 makes this true, and the offline
                    // message replaces the wizard. If either list has at least one ID, the wizard
                    // shows.
                    _unableToConnect = (_printerClassErrorIds.Count == 0 && _printerClassKBaseIds.Count == 0);
                    StateHasChanged();
                    Trace.WriteLine("--- FINISHED ---");
                });
            }
        }

        /// <summary>
        /// Builds the label "SN &lt;serial&gt;" and adds " EC major:minor" only when MajorCode is
        /// above 0. For example, serial 123 with error 3/12 gives "SN 123 EC 3:12".
        /// </summary>
        private string FormatAnalyticsLabel()
        {
            var label = "SN " + selectedPrinterInfo?.Model.Serial;
            if (selectedPrinterInfo.Printer.Error.MajorCode > 0)
            {
                label += " EC " + selectedPrinterInfo.Printer.Error.MajorCode + ":" + selectedPrinterInfo.Printer.Error.MinorCode;
            }
            return label;
        }

        /// <summary>
        /// Fills the top choices for one of the two start buttons. It logs the choice and the
        /// printer state, shows the waiting panel, and waits for the class lists. It then searches
        /// the keyword "printer" or "card" and keeps up to four allowed knowledge-base records, in
        /// the order the service returns them. If fewer than four remain, it fills the rest from
        /// error records for the same keyword.
        /// </summary>
        private async Task GetTopChoices(bool printerSearch)
        {
            _resourceSearchStep = ResourceSearchStep.InitialOptions;
            // A null Analytics gives a null resource, which a using statement allows. The events
            // tracked inside the block are grouped under the super event, which is disposed at the
            // end of the block.
            using (Analytics?.StartSuperEvent("Wizard_Start"))
            {
                Analytics?.TrackEvent("Wizard_Initial_Choice", printerSearch ? "Printer" : "Printed Cards");
                Analytics?.TrackEvent("Wizard_PrinterSN", selectedPrinterInfo?.Model?.Serial ?? string.Empty);
                Analytics?.TrackEvent("Wizard_PrinterState", Utilities.PrinterStatusToString(selectedPrinterInfo, true) ?? string.Empty);
                if (selectedPrinterInfo?.Printer?.Error.MajorCode > 0)
                {
                    Analytics?.TrackEvent("Wizard_PrinterEC", selectedPrinterInfo.Printer.Error.MajorCode + ":" + selectedPrinterInfo.Printer.Error.MinorCode);
                }
            }
            _executingSearch = true;
            await InvokeAsync(StateHasChanged);
            // Waits at most about 15 seconds. After that it carries on even if the pull has not
            // finished, and the class lists then still hold their initial empty values, so every
            // record is filtered out.
            for (int i = 0; i < 15; i++)
            {
                if (_isInitialPullComplete) 
                    break;
                await Task.Delay(1000);
            }

            var searchString = printerSearch ? "printer" : "card";
            var kBaseResults = await CrmService.KeywordSearchRequest_KBase(searchString);
            var kBaseForPrinterClass = kBaseResults.Records
                .Where(r => _printerClassKBaseIds.Contains(r.RecordID));
            IEnumerable<SearchRecord> combinedResults = kBaseForPrinterClass;
            var combinedSearchResults = new List<SearchRecord>();
            foreach (var result in combinedResults)
            {
                // A record is kept only if its ID is not restricted and its name contains no
                // restricted term. The loop stops at the fourth kept record.
                if (!_topResultsRestrictedIds.Contains(result.RecordID) &&
                    !_topResultsRestrictedTerms.Any(t => result.RecordName.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    combinedSearchResults.Add(result);
                    if (combinedSearchResults.Count == 4)
                        break;
                }
            }
            combinedResults = combinedSearchResults;
            // Worked case: three knowledge-base records kept gives Take(1), so one error record is
            // appended. Four kept means the error request is not made at all.
            if (combinedResults.Count() < 4)
            {
                var errors = await CrmService.KeywordSearchRequest_PEC(searchString);
                var errorsForPrinterClass = errors.Records
                    .Where(r => _printerClassErrorIds.Contains(r.RecordID))
                    .Take(4 - combinedResults.Count());
                combinedResults = combinedResults.Concat(errorsForPrinterClass);
            }
            _topResults = combinedResults.ToArray();
            _executingSearch = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Runs the free-text search from the search button, the Enter key or a delayed incoming
        /// query. The step and the no-results text are set before the blank check, so a blank
        /// search shows the no-results message with the pages cleared.
        /// </summary>
        private async Task GetSearchResults()
        {
            _resourceSearchStep = ResourceSearchStep.SearchResults;
            _noResultsText = string.Format(Localizations.ResourceSearchGuide_NoResults, _searchTerm);
            if (string.IsNullOrWhiteSpace(_searchTerm))
            {
                _pageContents.Clear();
                return;
            }
            _executingSearch = true;
            await InvokeAsync(StateHasChanged);
            for (int i = 0; i < 15; i++)
            {
                if (_isInitialPullComplete)
                    break;
                await Task.Delay(1000);
            }
            // Clears the shown pages and goes back to page 1 before the requests. The waiting
            // panel covers the panel until the new pages are assigned.
            _pageContents.Clear();
            _resultsCurrentPage = 1;
            // The pages are built apart and then replace the shown ones, so a search that started
            // meanwhile and finishes first cannot collide with this one.
            var pageContents = new Dictionary<int, ISearchRecord[]>();
            // Each space-separated word is searched on its own in both modules, so three words
            // make six requests, made one after another.
            var words = _searchTerm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            List<SearchRecord> kBaseForPrinterClass = new();
            List<SearchRecord> errorsForPrinterClass = new();
            foreach (var word in words)
            {
                var kbaseSearchResponse = await CrmService.KeywordSearchRequest_KBase(word);
                // A record that matches several words is added once per word. The GroupBy below
                // removes these repeats.
                kBaseForPrinterClass.AddRange(kbaseSearchResponse.Records.Where(r => _printerClassKBaseIds.Contains(r.RecordID)));

                var errorsSearchResponse = await CrmService.KeywordSearchRequest_PEC(word);
                errorsForPrinterClass.AddRange(errorsSearchResponse.Records.Where(r => _printerClassErrorIds.Contains(r.RecordID)));
            }

            kBaseForPrinterClass = kBaseForPrinterClass
                .Where(r => _topResultsRestrictedIds.Contains(r.RecordID) == false)
                .ToList();
            var scored = new List<(int score, SearchRecord result)>();
            var allRecords = kBaseForPrinterClass.Concat(errorsForPrinterClass);
            foreach (var record in allRecords)
            {
                // The score is taken against the whole search term, not the single word that found
                // the record.
                var score = CalculateRelevance(record.RecordName, _searchTerm);
                scored.Add((score, record));
            }
            // Sorts by score, highest first, then keeps one record per ID. GroupBy orders groups
            // by where each key first appears, and the repeats of one record share a name and so a
            // score, so the ranking survives. Knowledge-base records come before error records
            // when scores tie, because the sort is stable.
            var deduped = scored
                .OrderByDescending(r => r.score)
                .Select(r => r.result)
                .GroupBy(r => r.RecordID)
                .Select(g => g.First())
                .ToList();
            int pageNum = 1;
            // Cuts the ranked list into pages of ten. For example, 23 records give page 1 with 10,
            // page 2 with 10 and page 3 with 3, and _resultsTotalPages becomes 3.
            while (deduped.Any())
            {
                var ten = deduped.Take(10).ToArray();
                deduped = deduped.Skip(ten.Length).ToList();
                if (ten.Length > 0)
                {
                    pageContents.Add(pageNum, ten);
                    pageNum++;
                }
            }
            _pageContents = pageContents;

            if (Analytics != null)
            {
                using (Analytics.StartSuperEvent("Wizard_Search"))
                {
                    Analytics.TrackEvent("Wizard_Search_Executed", _searchTerm);
                    // The yield is the total number of records across all pages.
                    var searchResults = _pageContents.Sum(p => p.Value.Length);
                    Analytics.TrackEvent("Wizard_Search_Yield", searchResults.ToString());
                }
            }
            _resultsTotalPages = _pageContents.Count;
            _executingSearch = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Counts the words of the record name that occur anywhere in the search text, ignoring
        /// case, as substrings. Example: the name "Card jam error" against "card jam" scores 2. The
        /// name "A card" against "card" also scores 2, because "A" is found inside "card".
        /// </summary>
        private int CalculateRelevance(string result, string search)
        {
            int similarWords = 0;
            var resultWords = result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in resultWords)
            {
                if (search.Contains(w, StringComparison.OrdinalIgnoreCase))
                    similarWords++;
            }
            return similarWords;
        }

        /// <summary>
        /// Pagination reports a 1-based page number. The page number is stored either way, but the
        /// re-render only runs when that page exists.
        /// </summary>
        private async Task OnResultsPageChangedAsync(int newPageNumber)
        {
            _resultsCurrentPage = newPageNumber;
            if (_pageContents.ContainsKey(newPageNumber))
            {
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// A record with a blank permalink is logged and ignored. The tracked click event depends
        /// on the current step. Knowledge-base records open the solution path plus the permalink.
        /// Error records open the errors path with major code, an encoded colon (%3A), minor code,
        /// a hyphen and the permalink, such as 3%3A12-slug.
        /// </summary>
        private void NavigateToResource(ISearchRecord record)
        {
            if (string.IsNullOrWhiteSpace(record.Permalink))
            {
                _logger.Error("Attempted to navigate to a resource with no permalink. Record: " + record.RecordID);
                return;
            }
            using (Analytics?.StartSuperEvent("Wizard_Result_Clicked"))
            {
                if (_resourceSearchStep == ResourceSearchStep.InitialOptions)
                {
                    Analytics?.TrackEvent("Wizard_Top_Choice_Clicked", record.Permalink);
                }
                else if (_resourceSearchStep == ResourceSearchStep.SearchResults)
                {
                    Analytics?.TrackEvent("Wizard_Search_Result_Clicked", record.Permalink);
                }
                Analytics?.TrackEvent("Wizard_Result_Clicked_ID", record.RecordID);
            }
            var url = record.Module == SearchRecordModuleType.KBase
                ? "https://support.ralrovia.example/support-solution/" + record.Permalink
                : "https://support.ralrovia.example/errors/" + record.MajorErrorCode + "%3A" + record.MinorErrorCode + "-" + record.Permalink;
            Browser.OpenAsync(url);
        }

        /// <summary>
        /// Code names the physical key, so both the main Enter key and the keypad Enter key start a
        /// search, and every other key is ignored. _searchTerm is already current, because the
        /// oninput binder writes it on each keystroke.
        /// </summary>
        private async Task SearchIfEnter(KeyboardEventArgs e)
        {
            if (e.Code == "Enter" || e.Code == "NumpadEnter")
            {
                await GetSearchResults();
            }
        }

        /// <summary>
        /// Puts the wizard back at Start and clears the term, the pages, the paging and the top
        /// choices. StateHasChanged redraws the start buttons.
        /// </summary>
        private void RestartResourceSearch()
        {
            Analytics?.TrackEvent("Restart_Wizard", string.Empty);
            _resourceSearchStep = ResourceSearchStep.Start;
            _searchTerm = string.Empty;
            _pageContents.Clear();
            _resultsTotalPages = 1;
            _resultsCurrentPage = 1;
            _topResults = Array.Empty<SearchRecord>();
            StateHasChanged();
        }

        /// <summary>
        /// Draws the three panels inside one section. The modal comes after the section, and its
        /// reference is captured into cleanPrinterWizard for ShowCleanPrinterWizard to use.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "basic-panel support-panel short");
            RenderPrinterPanel(builder);
            RenderResourceSearchPanel(builder);
            RenderMoreHelpPanel(builder);
            builder.CloseElement();

            // The backdrop is static and there is no close button, so the dialog's OnPressed
            // callback is what hides it.
            builder.OpenComponent<BlazorBootstrap.Modal>(2);
            builder.AddComponentParameter(3, "IsVerticallyCentered", true);
            builder.AddComponentParameter(4, "UseStaticBackdrop", true);
            builder.AddComponentParameter(5, "ShowCloseButton", false);
            builder.AddComponentParameter(6, "BodyCssClass", "confirm-dialog-modal");
            builder.AddComponentReferenceCapture(7, value => cleanPrinterWizard = (BlazorBootstrap.Modal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The title is the model name, or empty when no printer is selected. With a printer, it
        /// shows the image, the serial with a copy icon, and one of three status views: connected
        /// with MajorCode 0, connected with an error, or not connected.
        /// </summary>
        private void RenderPrinterPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "support panel d-flex flex-column");
            builder.OpenElement(2, "h1");
            builder.AddAttribute(3, "class", "panel-title text-truncate");
            builder.AddAttribute(4, "style", "max-width: 70% !important; text-align: left; margin-bottom:6px; padding-bottom:4px;");
            builder.AddContent(5, string.Format(selectedPrinterInfo?.Model.Name ?? ""));
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "align-content-center align-items-center h-100");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "support-panel-printers-ind");
            if (selectedPrinterInfo != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "support-printer-wrapper");
                builder.OpenElement(12, "img");
                builder.AddAttribute(13, "src", selectedPrinterInfo.ModelInfo.ImageFile);
                builder.AddAttribute(14, "alt", selectedPrinterInfo.ModelInfo.ModelName);
                builder.AddAttribute(15, "class", "support-printer-image");
                builder.AddAttribute(16, "draggable", "false");
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "d-flex flex-row");
                builder.OpenElement(19, "h1");
                builder.AddAttribute(20, "class", "support-serial-text");
                builder.AddContent(21, string.Format(Localizations.SerialNum, selectedPrinterInfo.Model.Serial));
                builder.CloseElement();
                // The copy icon is drawn only for a non-blank serial. A click puts the serial on
                // the clipboard through Utilities.
                if (!string.IsNullOrWhiteSpace(selectedPrinterInfo.Model.Serial))
                {
                    builder.OpenComponent<Icon>(22);
                    builder.AddComponentParameter(23, "Class", "mx-1 copy-button");
                    builder.AddComponentParameter(24, "Name", IconName.Copy);
                    builder.AddComponentParameter(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Utilities.AddTextToClipboard(selectedPrinterInfo.Model.Serial)));
                    builder.AddComponentParameter(26, "title", Localizations.Copy);
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.CloseElement();

                if (selectedPrinterInfo.IsConnected)
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "support-printer-connected");
                    // MajorCode 0 shows the plain status string. Any other value shows the error
                    // panel with its actions.
                    if (selectedPrinterInfo.Printer.Error.MajorCode == 0)
                    {
                        RenderPrinterStatus(builder, Utilities.PrinterStatusToString(selectedPrinterInfo, false));
                    }
                    else
                    {
                        RenderPrinterError(builder);
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "support-printer-disconnected");
                    RenderPrinterStatus(builder, Localizations.NotConnected);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shared by the connected-without-error view and the disconnected view. Only the text
        /// differs between them.
        /// </summary>
        private void RenderPrinterStatus(RenderTreeBuilder builder, string statusText)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "support-printer-status-noerror");
            builder.OpenElement(2, "h3");
            builder.AddAttribute(3, "class", "support-printer-status-text");
            builder.AddContent(4, statusText);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows "Error &lt;code&gt;" and the error message. The Troubleshoot button is always
        /// drawn, while Cancel and Retry depend on the error's CanCancel and CanRetry flags.
        /// </summary>
        private void RenderPrinterError(RenderTreeBuilder builder)
        {
            var error = selectedPrinterInfo.Printer.Error;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "error-panel");
            builder.OpenElement(2, "h4");
            builder.AddContent(3, Localizations.Error);
            builder.AddContent(4, " ");
            builder.AddContent(5, error.ErrorCode);
            builder.CloseElement();
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "error-description");
            builder.AddContent(8, error.Message);
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "d-flex flex-column align-items-center gap-1");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "error-btn");
            builder.AddAttribute(13, "style", "width: max-content");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToTroubleshooting));
            builder.AddContent(15, Localizations.Troubleshoot);
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex flex-row justify-content-center gap-1");
            if (error.CanCancel)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "error-btn");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelError));
                builder.AddContent(21, Localizations.Cancel);
                builder.CloseElement();
            }
            if (error.CanRetry)
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "error-btn");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryError));
                builder.AddContent(25, Localizations.Retry);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// When _unableToConnect is true, it shows the offline message and a plain link. Otherwise
        /// it draws the content for the current step plus a restart button. At the Unset step only
        /// the empty wrapper and the restart button appear.
        /// </summary>
        private void RenderResourceSearchPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "support panel");
            builder.AddAttribute(2, "style", "grid-row: span 2;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-flex flex-column h-100");
            if (_unableToConnect)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "resource-search-step");
                builder.OpenElement(7, "h1");
                builder.AddContent(8, Localizations.ResourceSearchGuide_Title);
                builder.CloseElement();
                builder.OpenElement(9, "h6");
                builder.AddAttribute(10, "class", "mx-3 mt-3");
                builder.AddAttribute(11, "style", "max-width: 80%; align-self: center;");
                builder.AddContent(12, Localizations.OfflineTroubleshootingWizard);
                builder.CloseElement();
                builder.OpenElement(13, "h6");
                builder.AddAttribute(14, "class", "mx-3 mt-1");
                builder.AddContent(15, Localizations.OfflineTroubleshootingWizardLink);
                builder.CloseElement();
                builder.AddMarkupContent(16, "<a class=\"mx-3 mt-0\" style=\"font-size: 1rem;\" href=\"https://support.ralrovia.example\">support.ralrovia.example</a>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "resource-search-step");
                if (_resourceSearchStep == ResourceSearchStep.Start)
                {
                    builder.OpenElement(19, "h1");
                    builder.AddContent(20, Localizations.ResourceSearchGuide_Title);
                    builder.CloseElement();
                    builder.OpenElement(21, "h2");
                    builder.AddContent(22, Localizations.ResourceSearchGuide_Subtitle);
                    builder.CloseElement();
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "d-flex flex-column ");
                    builder.OpenElement(25, "button");
                    builder.AddAttribute(26, "class", "resource-search-button-large");
                    // The card button searches the keyword "card" and the printer button searches
                    // "printer" in GetTopChoices.
                    builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetTopChoices(false)));
                    builder.AddContent(28, Localizations.ResourceSearchGuide_CardTrouble);
                    builder.CloseElement();
                    builder.OpenElement(29, "button");
                    builder.AddAttribute(30, "class", "resource-search-button-large");
                    builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetTopChoices(true)));
                    builder.AddContent(32, Localizations.ResourceSearchGuide_PrinterTrouble);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (_resourceSearchStep == ResourceSearchStep.InitialOptions)
                {
                    RenderTopChoices(builder);
                }
                else if (_resourceSearchStep == ResourceSearchStep.SearchResults)
                {
                    RenderSearchResults(builder);
                }
                builder.CloseElement();
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "restart-panel");
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "resource-search-restart");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartResourceSearch));
                builder.AddContent(38, Localizations.ResourceSearchGuide_RestartWizard);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the waiting panel while the top choices load, then up to four tiles as buttons. A
        /// free-text search box follows, so the user can move on to a full search.
        /// </summary>
        private void RenderTopChoices(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h1");
            builder.AddContent(1, Localizations.ResourceSearchGuide_TopChoices);
            builder.CloseElement();
            if (_executingSearch)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "style", "height:12em;");
                builder.OpenComponent<WaitingPanel>(4);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "d-grid resource-search-top-choices");
                foreach (var result in _topResults)
                {
                    RenderResultTile(builder, "button", result);
                }
                builder.CloseElement();
            }
            builder.OpenElement(7, "h2");
            builder.AddContent(8, Localizations.ResourceSearchGuide_NotFound);
            builder.CloseElement();
            RenderSearchInput(builder, "resource-search-textbox text-truncate");
        }

        /// <summary>
        /// The search box always sits at the top. Below it comes the waiting panel, the no-results
        /// text, or the current page's tiles as links, with pagination above and below when there
        /// is more than one page. Buttons for a new support case and for contact come last.
        /// </summary>
        private void RenderSearchResults(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h1");
            builder.AddContent(1, Localizations.ResourceSearchGuide_FoundResults);
            builder.CloseElement();
            RenderSearchInput(builder, "resource-search-textbox");
            if (_executingSearch)
            {
                builder.OpenComponent<WaitingPanel>(2);
                builder.CloseComponent();
            }
            else if (_pageContents.Count == 0)
            {
                builder.OpenElement(3, "h5");
                builder.AddAttribute(4, "class", "m-3");
                builder.AddContent(5, _noResultsText);
                builder.CloseElement();
            }
            else
            {
                if (_resultsTotalPages > 1)
                    RenderPagination(builder);
                foreach (var result in _pageContents[_resultsCurrentPage])
                {
                    RenderResultTile(builder, "a", result);
                }
                if (_resultsTotalPages > 1)
                    RenderPagination(builder);
            }
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "m-2 d-flex flex-column h-auto");
            builder.OpenElement(8, "h5");
            builder.AddContent(9, Localizations.ResourceSearchGuide_NotHelpful);
            builder.CloseElement();
            RenderActionButton(builder, "action-btn support-panel-btn-sm w-75 m-auto",
                () => NavigateToWebpage(Localizations.RalroviaWebsite_SupportSignUp, "Wizard_New_Support_Case"),
                IconName.PlusCircle, true, Localizations.Support_NewSupportCase);
            builder.OpenElement(10, "h5");
            builder.AddContent(11, Localizations.ResourceSearchGuide_Or);
            builder.CloseElement();
            RenderActionButton(builder, "action-btn support-panel-btn-sm w-75 m-auto",
                () => NavigateToWebpage(Localizations.RalroviaWebsite_Contact, "Wizard_Contact_Us"),
                IconName.Telephone, false, Localizations.ContactUs);
            builder.CloseElement();
        }

        /// <summary>
        /// Binds the input both ways by hand. The value comes from _searchTerm, oninput writes it
        /// back, and SetUpdatesAttributeName tells the renderer that this event changes value, so
        /// the DOM value and the field stay in step.
        /// </summary>
        private void RenderSearchInput(RenderTreeBuilder builder, string textboxClass)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-row resource-search-input");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", textboxClass);
            builder.AddAttribute(4, "placeholder", Localizations.ResourceSearchGuide_PromptText);
            builder.AddAttribute(5, "type", "search");
            builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchIfEnter));
            builder.AddAttribute(7, "value", BindConverter.FormatValue(_searchTerm));
            builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchTerm = value, _searchTerm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "resource-search-search-btn");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetSearchResults));
            builder.AddContent(12, Localizations.ResourceSearchGuide_Search);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The element is a button for top choices and a link in search results. Knowledge-base
        /// records get a file icon and all others a warning icon, and a click opens the resource.
        /// </summary>
        private void RenderResultTile(RenderTreeBuilder builder, string elementName, ISearchRecord result)
        {
            builder.OpenElement(0, elementName);
            builder.AddAttribute(1, "class", "resource-search-result-tile");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToResource(result)));
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", result.Module == SearchRecordModuleType.KBase ? IconName.FileText : IconName.ExclamationTriangle);
            builder.CloseComponent();
            builder.OpenElement(5, "p");
            builder.AddContent(6, result.RecordName);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows three page links at a time, sized from _resultsTotalPages. Page changes go to
        /// OnResultsPageChangedAsync.
        /// </summary>
        private void RenderPagination(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Pagination>(0);
            builder.AddComponentParameter(1, "DisplayPages", 3);
            builder.AddComponentParameter(2, "Size", PaginationSize.Small);
            builder.AddComponentParameter(3, "TotalPages", _resultsTotalPages);
            builder.AddComponentParameter(4, "ActivePageNumber", _resultsCurrentPage);
            builder.AddComponentParameter(5, "FirstLinkIcon", IconName.ChevronDoubleLeft);
            builder.AddComponentParameter(6, "PreviousLinkIcon", IconName.ChevronLeft);
            builder.AddComponentParameter(7, "NextLinkIcon", IconName.ChevronRight);
            builder.AddComponentParameter(8, "LastLinkIcon", IconName.ChevronDoubleRight);
            builder.AddComponentParameter(9, "PageChanged", EventCallback.Factory.Create<int>(this, OnResultsPageChangedAsync));
            builder.AddComponentParameter(10, "Class", "resource-search-pagination");
            builder.CloseComponent();
        }

        /// <summary>
        /// Four help buttons: three open web pages and log their own analytics names, and one opens
        /// the clean wizard. The clean button is disabled when no printer is selected or it is not
        /// connected.
        /// </summary>
        private void RenderMoreHelpPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "support panel");
            builder.OpenElement(2, "h1");
            builder.AddAttribute(3, "class", "panel-title");
            builder.AddContent(4, Localizations.Support_MoreHelp);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "support-btn-container-small");
            RenderActionButton(builder, "support-panel-btn-sm action-btn",
                () => NavigateToWebpage(Localizations.RalroviaWebsite_SupportHome, "SupportPrinter_Knowledge_Base_Link"),
                IconName.Lightbulb, false, Localizations.KnowledgeBase);
            RenderActionButton(builder, "action-btn support-panel-btn-sm",
                () => NavigateToWebpage(Localizations.RalroviaWebsite_Contact, "SupportPrinter_Contact_Us_Link"),
                IconName.Telephone, false, Localizations.ContactUs);
            RenderActionButton(builder, "action-btn support-panel-btn-sm",
                () => NavigateToWebpage(Localizations.RalroviaWebsite_SupportSignUp, "SupportPrinter_New_Support_Case_Link"),
                IconName.PlusCircle, true, Localizations.Support_NewSupportCase);
            RenderActionButton(builder, "action-btn support-panel-btn-sm",
                ShowCleanPrinterWizard,
                IconName.Droplet, true, Localizations.CleanThisPrinter,
                disabled: selectedPrinterInfo == null || !selectedPrinterInfo.IsConnected);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// With disabled set, the button gets the boolean disabled attribute. The browser then
        /// sends no clicks, even though the onclick handler is still attached. iconNotDraggable
        /// only passes draggable="false" to the icon.
        /// </summary>
        private void RenderActionButton(RenderTreeBuilder builder, string cssClass, Action onClick, IconName icon, bool iconNotDraggable, string text, bool disabled = false)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", cssClass);
            if (disabled)
                builder.AddAttribute(2, "disabled");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", icon);
            builder.AddComponentParameter(6, "Class", "support-panel-icon-sm");
            if (iconNotDraggable)
                builder.AddComponentParameter(7, "draggable", "false");
            builder.CloseComponent();
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "action-btn-lg-text-small");
            builder.AddContent(10, text);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Unset is the initial value. The first parameter pass always replaces it.
        /// </summary>
        private enum ResourceSearchStep
        {
            Unset,
            Start,
            InitialOptions,
            SearchResults
        }
    }
}
