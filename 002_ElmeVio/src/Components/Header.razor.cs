/*
 * Draws the app header by hand: back and forward buttons, the page title, a printer status bubble,
 * a printer drop-down, a notification bell and a settings button. Each finished printer scan
 * raises an event whose work runs on a background task. That work asks for an error notification
 * for each set-up printer in error, pairs every printer with its stored notification and sorts the
 * pairs. The first pair sets the summary in the bubble, and the same pass decides whether one
 * printer's error panel replaces that summary. The pairs list, the shown printer and the expanded
 * flag are shared by rendering, the click handlers and the next scan, and the main layout's dark
 * overlay follows that flag.
 */
using BlazorBootstrap;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using MagSharp;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.ObjectModel;
using System.Globalization;
using ElmeVio.Data.Settings;
using ElmeVio.Resources;

namespace ElmeVio.Components
{
    public class Header : ComponentBase
    {
        /// <summary>
        /// Holds the summary progress bar only while rendering draws it. SetPrintStatus therefore
        /// reaches it through a null-conditional call.
        /// </summary>
        private BlazorBootstrap.ProgressBar progress;
        private Modal printerMenu;
        /// <summary>
        /// Status of the first printer in the sorted pairs. It is forced to Ready when there are no
        /// printers or when the first printer is not set up. It drives the bubble text, the
        /// bubble's title color and whether the progress bar shows.
        /// </summary>
        private PrinterStatus _summaryStatus;
        /// <summary>
        /// Source of the bell badge count. It is first loaded unfiltered, and each
        /// UpdateNotificationBadge call then keeps only the notifications not yet dismissed.
        /// </summary>
        private ObservableCollection<INotification> notifications;
        /// <summary>
        /// The progress bar renders only while this is zero or more. A scan sets it to -1 when the
        /// first printer is set up and not printing.
        /// </summary>
        private int _summaryPrintingPercentage;
        private bool _isHeaderErrorExpanded;
        /// <summary>
        /// Kept so RefreshTitle can rebuild the title from the same delegate, for example when the
        /// delegate formats dynamic or localized text.
        /// </summary>
        private Func<string> _setTitleFunction = () => Localizations.NavMenu_Home;
        private string title = Localizations.NavMenu_Home;
        private string printStatus = Localizations.Ready;
        private string _linkString = ElmeVio.Resources.Localizations.ClickHereToTroubleshoot;
        private string BubbleTitleStyle = "";
        /// <summary>
        /// CSS class set for the status bubble. ChangeHeaderBubbleColor swaps it between the
        /// standard panel and the error color set.
        /// </summary>
        private string headerStatusColorSets = "bubble-panel";
        private string ChevronDownStyle = "";
        private string HeaderBubbleStatus = Localizations.Ready;
        /// <summary>
        /// Printers from the latest scan, each paired with its stored error notification, kept in
        /// sorted order. The value is null for printers not in error. The list is replaced whole by
        /// SetDataForExpansion and never edited in place, but the notifications' dismissed flags
        /// are changed through it.
        /// </summary>
        private List<KeyValuePair<PrinterInfo, INotification?>> _printerNotificationDictionary = new();
        /// <summary>
        /// Serial and notification pairs the user cancelled. On a later scan, a pair with the same
        /// serial and the same notification object is deleted again and removed from this list.
        /// </summary>
        private List<KeyValuePair<string, INotification>> _notificationsToClearOut = new();
        private string ActionButtonStyle { get; set; } = "error-button";
        private string PassiveButtonStyle { get; set; } = "error-button";
        /// <summary>
        /// Static handle to the most recently initialized header. The .NET reference handed to
        /// JavaScript is also built from it.
        /// </summary>
        public static Header? Instance { get; private set; }
        private string LinkStaticColor { get; set; }
        /// <summary>
        /// Printer whose error panel replaces the summary; null means the summary is shown.
        /// Handlers, rendering and the next scan match on its Model.Serial to find its pair.
        /// </summary>
        private PrinterInfo? _errorHeaderDisplayedPrinter { get; set; }
        private bool IsPrinterListDisplayed { get; set; } = false;
        /// <summary>
        /// Label of the first error button. ActionToTake compares it with Localizations.Retry and
        /// Localizations.View to choose what to do. UpdateErrorStatus resets it to Retry each time
        /// the panel renders.
        /// </summary>
        private string ActionString { get; set; }
        /// <summary>
        /// True while the error panel or the printer list is open. It drives the main layout's dark
        /// overlay and the chevron color.
        /// </summary>
        private bool IsAnyHeaderContentExpanded { get; set; }

        #region Dependency Injections

        /// <summary>
        /// Read for the bell count, and used to add, pair and delete error notifications during
        /// scans and button actions.
        /// </summary>
        [Inject] private INotificationService<NotificationBase> NotificationService { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private PageHistoryState pageHistory { get; set; }
        [Inject] NavigationManager Navigation { get; set; }
        [Inject] private PageHistoryState pageHistoryState { get; set; }
        [Inject] private ElmeVio.APIServices.AnalyticsService analyticsService { get; set; }
        [Inject] private PrinterService PrinterService { get; set; }

        #endregion

        #region Lifecycle Events

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Set before the .NET reference below is built from it, so JavaScript receives this
            // component.
            Instance = this;
            IsAnyHeaderContentExpanded = false;
            ChevronDownStyle = "blue";
            // From here on, every finished printer scan feeds AddNotificationsAndUpdatePrinters.
            PrinterService.PrinterScanComplete += AddNotificationsAndUpdatePrinters;
            // Waits on the task's Result so the bell count exists for the first render. Unlike
            // UpdateNotificationBadge, this first load does not filter out dismissed
            // notifications.
            notifications = new ObservableCollection<INotification>(NotificationService.GetAllNotifications().Result);
            StateHasChanged();

            // Gives JavaScript a reference to this component so it can call the JSInvokable
            // methods such as CollapseAllHeaderStatusContent. The call is not awaited.
            JS.InvokeVoidAsync("setDotNetRefHeader", DotNetObjectReference.Create(Instance));

            // For Translations
            SettingsManager.OnSettingsUpdated += () =>
            {
                // Settings updates may arrive off the renderer's thread, so the rerender is
                // marshalled through InvokeAsync. Localized strings read during rendering then
                // pick up the change.
                InvokeAsync(StateHasChanged);
            };
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Builds the markup in code. The integer literals are sequence numbers the renderer uses
        /// to match frames between renders. Every Open call needs its matching Close, in order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "header-container");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "header-left");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "header-nav-buttons");
            // Enabled arrows get the hover class, a dark color and a click handler. The disabled
            // branch draws the same chevron in light color with no handler.
            if (pageHistory.CanNavigateBack)
            {
                builder.OpenComponent<Icon>(9);
                builder.AddAttribute(10, "Name", IconName.ChevronLeft);
                builder.AddAttribute(11, "Class", "nav-button highlight-on-hover");
                builder.AddAttribute(12, "Color", IconColor.Dark);
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, pageHistory.NavigateBack));
                builder.AddAttribute(14, "title", Localizations.GoBack);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Icon>(15);
                builder.AddAttribute(16, "Name", IconName.ChevronLeft);
                builder.AddAttribute(17, "Class", "nav-button");
                builder.AddAttribute(18, "Color", IconColor.Light);
                builder.AddAttribute(19, "title", Localizations.GoBack);
                builder.CloseComponent();
            }

            if (pageHistory.CanNavigateForward)
            {
                builder.OpenComponent<Icon>(20);
                builder.AddAttribute(21, "Name", IconName.ChevronRight);
                builder.AddAttribute(22, "Class", "nav-button highlight-on-hover");
                builder.AddAttribute(23, "Color", IconColor.Dark);
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, pageHistory.NavigateForward));
                builder.AddAttribute(25, "title", Localizations.GoForward);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Icon>(26);
                builder.AddAttribute(27, "Name", IconName.ChevronRight);
                builder.AddAttribute(28, "Class", "nav-button");
                builder.AddAttribute(29, "Color", IconColor.Light);
                builder.AddAttribute(30, "title", Localizations.GoForward);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "header-left-column");
            // min-width: 0 lets this flex child shrink below its content width. The full title is
            // also set as the tooltip, so a clipped title can still be read.
            builder.AddAttribute(34, "style", "max-width: 100%; min-width: 0; align-self: center");
            builder.OpenElement(36, "h2");
            builder.AddAttribute(37, "class", "header-title");
            builder.AddAttribute(38, "title", title);
            builder.AddAttribute(39, "id", "card-designer-title");
            builder.AddContent(41, title);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(43, "div");
            // The expanded class is added to the container and the bubble only while an error
            // panel is shown.
            builder.AddAttribute(44, "class", "header-print-status-container " + (_errorHeaderDisplayedPrinter != null ? "expanded" : ""));

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "header-print-status " + (_errorHeaderDisplayedPrinter != null ? "expanded" : "") + " " + headerStatusColorSets);
            // With no shown printer, the bubble holds the one-line summary and an optional
            // progress bar. Otherwise the whole error panel for _errorHeaderDisplayedPrinter takes
            // its place.
            if (_errorHeaderDisplayedPrinter == null)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "header-print-status-always-shown-content d-block");
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "style", "text-align: center; justify-content: space-between; flex-direction: row");
                builder.OpenElement(55, "p");
                builder.AddAttribute(56, "class", BubbleTitleStyle + " text-truncate");
                builder.AddContent(58, GetSummaryStatusText());
                builder.CloseElement();
                builder.CloseElement();

                // The bar needs both a Printing summary and a non-negative percentage. A scan's -1
                // hides it even if printing later resumes, until the percentage is zero or more
                // again.
                if (_summaryStatus == PrinterStatus.Printing && _summaryPrintingPercentage >= 0)
                {
                    builder.OpenComponent<Progress>(59);
                    builder.AddAttribute(60, "Height", 6d);
                    builder.AddAttribute(61, "ChildContent", (RenderFragment)(progressBuilder =>
                    {
                        progressBuilder.OpenComponent<BlazorBootstrap.ProgressBar>(62);
                        progressBuilder.AddAttribute(63, "Type", ProgressType.StripedAndAnimated);
                        progressBuilder.AddAttribute(64, "Width", (double)_summaryPrintingPercentage);
                        // Captures the bar instance for SetPrintStatus each time this fragment
                        // renders.
                        progressBuilder.AddComponentReferenceCapture(65, r => progress = (BlazorBootstrap.ProgressBar)r);
                        progressBuilder.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "align-items-top popup-overlay d-block");
                builder.AddAttribute(67, "style", "display:none; width: 90%;");
                builder.OpenElement(69, "div");

                builder.OpenElement(71, "div");
                // Runs during rendering. Besides returning the id, it resets the link text, link
                // color, button styles and ActionString before the lines below read them.
                builder.AddAttribute(72, "id", UpdateErrorStatus());
                builder.AddAttribute(73, "class", "toast " + (_errorHeaderDisplayedPrinter != null ? "show" : ""));
                builder.AddAttribute(74, "role", "alert");
                builder.AddAttribute(75, "aria-live", "assertive");
                builder.AddAttribute(76, "aria-atomic", "true");

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "notification-state-printer-container");
                builder.AddMarkupContent(81, "<div class=\"notification-icons-container \"><h5><i class=\"bi bi-x-circle\"></i></h5></div>");
                builder.OpenElement(82, "h5");
                builder.AddAttribute(83, "class", "text-truncate");
                builder.AddContent(85, _errorHeaderDisplayedPrinter.Model.DeviceName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "notification-header");
                builder.OpenElement(90, "strong");
                builder.AddContent(92, $"{Localizations.ErrorNotification}{_errorHeaderDisplayedPrinter.Printer.Error.ErrorCode}");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "toast-body");
                builder.OpenElement(97, "p");
                builder.AddContent(99, _errorHeaderDisplayedPrinter.Printer.Error.Message);
                builder.CloseElement();

                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "mt-2 pt-2 toast-notification-button-container " + (_errorHeaderDisplayedPrinter != null ? "expanded" : ""));
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "style", "display: flex; width: 100%; justify-content: center; gap: 5%; margin-top: 3%;");
                // Retry and Cancel appear only when the printer's error allows them. Okay always
                // appears and dismisses the panel through CollapseAllHeaderStatusContent.
                if (_errorHeaderDisplayedPrinter.Printer.Error.CanRetry)
                {
                    builder.OpenElement(107, "button");
                    builder.AddAttribute(108, "class", ActionButtonStyle + " cancel-retry");
                    builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActionToTake));
                    builder.AddContent(111, ActionString);
                    builder.CloseElement();
                }
                if (_errorHeaderDisplayedPrinter.Printer.Error.CanCancel)
                {
                    builder.OpenElement(112, "button");
                    builder.AddAttribute(113, "class", PassiveButtonStyle + " cancel-retry");
                    builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAction));
                    builder.AddContent(116, Localizations.Cancel);
                    builder.CloseElement();
                }
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "class", PassiveButtonStyle + " cancel-retry");
                builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollapseAllHeaderStatusContent()));
                builder.AddContent(121, Localizations.Okay);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(123, "a");
                builder.AddAttribute(124, "id", "toast-body-link");
                builder.AddAttribute(125, "style", "color: " + LinkStaticColor);
                // The lambda reads _errorHeaderDisplayedPrinter when clicked, not when rendered.
                builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToSupportPrinter(_errorHeaderDisplayedPrinter)));
                builder.AddContent(128, _linkString);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "header-print-status-always-shown-content");
            // While the list is closed, a down chevron sits inside the bubble. Once it is open, an
            // up chevron is drawn after the list instead.
            if (!IsPrinterListDisplayed)
            {
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "header-print-status-chevron");
                builder.OpenComponent<Icon>(135);
                builder.AddAttribute(136, "Name", IconName.ChevronDown);
                builder.AddAttribute(137, "Class", "nav-button highlight-on-hover");
                builder.AddAttribute(138, "Style", "font-size: 0.8em; color: " + ChevronDownStyle);
                builder.AddAttribute(139, "title", Localizations.ShowMoreDetails);
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPrinterMenu));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (IsPrinterListDisplayed)
            {
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "id", "printer-dropdown-list");
                builder.OpenElement(144, "ul");
                // Each foreach iteration has its own entry variable, so each row's click lambdas
                // bind to that row's pair.
                foreach (var entry in _printerNotificationDictionary)
                {
                    // The printer whose panel is already open is left out so it is not listed
                    // twice.
                    if (_errorHeaderDisplayedPrinter != null && _errorHeaderDisplayedPrinter.Model.Serial == entry.Key.Model.Serial)
                    {
                        continue;
                    }

                    // The same test the scan uses for an actionable error: status Error and the
                    // printer is set up.
                    var isErrorEntry = entry.Key.PrinterStatus == PrinterStatus.Error && entry.Key.Setup;

                    builder.OpenElement(146, "li");
                    builder.AddAttribute(147, "class", isErrorEntry ? "small-bubble-title-error-color" : "bubble-title-standard-color");
                    builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrinterInfoClickAction(entry)));
                    builder.OpenElement(150, "div");

                    builder.OpenElement(152, "div");
                    builder.AddAttribute(153, "style", "display: grid; grid-template-columns: 60% 40%; column-gap: 6px;");
                    builder.OpenElement(155, "p");
                    builder.AddAttribute(156, "style", "margin-bottom: 0px;");
                    builder.AddAttribute(157, "class", "text-truncate");
                    builder.AddContent(159, $"{entry.Key.Model.Name} - {Utilities.PrinterStatusToString(entry.Key)}");
                    builder.CloseElement();
                    builder.OpenElement(161, "p");
                    builder.AddAttribute(162, "style", "text-align: right; margin-right: 6px; margin-bottom: 0px;");
                    builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToSupportPrinter(entry.Key)));
                    builder.AddContent(165, Localizations.ClickMoreInfo);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (isErrorEntry)
                    {
                        // Error rows get a full-width striped bar as a red marker, not as a
                        // progress value.
                        builder.OpenComponent<Progress>(166);
                        builder.AddAttribute(167, "Height", 6d);
                        builder.AddAttribute(168, "ChildContent", (RenderFragment)(progressBuilder =>
                        {
                            progressBuilder.OpenComponent<BlazorBootstrap.ProgressBar>(169);
                            progressBuilder.AddAttribute(170, "class", "printer-drop-down-progress-bar red");
                            progressBuilder.AddAttribute(171, "Type", ProgressType.StripedAndAnimated);
                            progressBuilder.AddAttribute(172, "Style", "z-index: 999; border-radius: 10px;");
                            progressBuilder.AddAttribute(173, "Width", 100d);
                            progressBuilder.CloseComponent();
                        }));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (IsPrinterListDisplayed)
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "class", "header-print-status-chevron");
                    builder.OpenComponent<Icon>(177);
                    builder.AddAttribute(178, "Name", IconName.ChevronUp);
                    builder.AddAttribute(179, "Class", "nav-button highlight-on-hover");
                    builder.AddAttribute(180, "Style", "font-size: 0.8em; color: " + ChevronDownStyle);
                    builder.AddAttribute(181, "title", Localizations.ShowMoreDetails);
                    builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrinterMenu));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "id", "header-buttons");
            builder.OpenComponent<BlazorBootstrap.Button>(187);
            builder.AddAttribute(188, "Class", "notification-bell-content");
            builder.AddAttribute(189, "Style", "padding:0px;");
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCanvas));
            builder.AddAttribute(191, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenComponent<Icon>(192);
                buttonBuilder.AddAttribute(193, "Name", IconName.Bell);
                buttonBuilder.AddAttribute(194, "Class", "nav-button highlight-on-hover");
                buttonBuilder.AddAttribute(195, "title", Localizations.Notifications);
                buttonBuilder.CloseComponent();

                // The badge is drawn only for a non-zero count, so an empty list shows the bare
                // bell.
                if (notifications.Count > 0)
                {
                    buttonBuilder.OpenComponent<Badge>(196);
                    buttonBuilder.AddAttribute(197, "Position", BlazorBootstrap.Position.Absolute);
                    buttonBuilder.AddAttribute(198, "Placement", BadgePlacement.BottomRight);
                    buttonBuilder.AddAttribute(199, "Color", BadgeColor.Danger);
                    buttonBuilder.AddAttribute(200, "IndicatorType", BadgeIndicatorType.RoundedPill);
                    buttonBuilder.AddAttribute(201, "ChildContent", (RenderFragment)(badgeBuilder =>
                    {
                        badgeBuilder.AddContent(202, notifications.Count);
                    }));
                    buttonBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // The gear toggles the main layout's settings panel through GoToSettings.
            builder.OpenComponent<Icon>(204);
            builder.AddAttribute(205, "Name", IconName.GearFill);
            builder.AddAttribute(206, "Class", "nav-button highlight-on-hover");
            builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToSettings));
            builder.AddAttribute(208, "title", Localizations.Settings);
            builder.AddAttribute(209, "id", "nav-settings-button");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This allows pages to set a delegate for a page title
        /// which in turn allows a page to add dynamic data with
        /// Localizations or a StringFormat() to page titles.
        /// </summary>
        public void SetTitle(Func<string> stringFunc)
        {
            // The delegate is stored for RefreshTitle and evaluated once now. The rerender goes
            // through InvokeAsync, so callers need not be on the renderer's thread.
            _setTitleFunction = stringFunc;
            title = stringFunc.Invoke();
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Used so pages with dynamic titles can refresh the title.
        /// </summary>
        public void RefreshTitle()
        {
            // Re-runs the stored delegate. StateHasChanged is called directly here, so the caller
            // must already be on the renderer's thread.
            title = _setTitleFunction.Invoke();
            StateHasChanged();
        }

        [JSInvokable("TriggerDevTools")]
        public static Task TriggerDevTools()
        {
            // If the app doesn't allow for tests then none of this should occur
            if (!MauiProgram.AllowTestAutomation) return Task.CompletedTask;
            
            // Takes the native view of the first MAUI window. The as-cast gives null unless it is
            // a WinUI window, and then nothing happens.
            var window = Application.Current?
                .Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            
            return window is not null 
                ? MauiProgram.ShowDevTools(window) 
                : Task.CompletedTask;
        }
        
        [JSInvokable]
        public void CollapseAllHeaderStatusContent()
        {
            // Order matters. When the dismissal clears the shown printer, ClosePrinterMenu then
            // sees no shown printer and turns the overlay off.
            HandlePrinterErrorStatusDisplay();
            ClosePrinterMenu();
        }

        [JSInvokable]
        public void HandlePrinterErrorStatusDisplay()
        {
            // Nothing to dismiss while the summary is shown.
            if (_errorHeaderDisplayedPrinter == null)
            {
                return;
            }

            // FirstOrDefault on a list of pairs returns a default pair with null key and value
            // when no serial matches.
            var matchingEntry = _printerNotificationDictionary.FirstOrDefault(kvp => kvp.Key.Model.Serial == _errorHeaderDisplayedPrinter.Model.Serial);

            // Only a pair with a stored notification is dismissed. Without one, the shown printer
            // and the panel stay as they are.
            if (matchingEntry is { Key: not null, Value: not null })
            {
                IsAnyHeaderContentExpanded = false;
                // Dismissed, not deleted. The next scan sorts this pair after undismissed errors
                // and will not reopen it. The flag also carries forward to a new notification
                // while the error message is unchanged.
                matchingEntry.Value.IsDismissed = true;
                _errorHeaderDisplayedPrinter = null;
                // UpdateVisibility already pushes the overlay state, and the explicit call below
                // sends the same false flag.
                UpdateVisibility();

                //Call the MainLayout to update darkOverlay display.
                MainLayout.Instance.UpdateDarkOverlayVisibility(IsAnyHeaderContentExpanded);
                // Routed through InvokeAsync because JavaScript can call this method.
                InvokeAsync(() => { StateHasChanged(); });
            }
        }

        public async Task CancelNotification(string serial)
        {
            // A printer with no stored notification fails the check below, so nothing is deleted
            // and the panel is not collapsed.
            var targetEntry = _printerNotificationDictionary.FirstOrDefault(kvp => kvp.Key.Model.Serial == serial);
            if (targetEntry.Value != null)
            {
                // Recorded before deletion. If the next scan still pairs this serial with the same
                // notification object, that scan deletes it again and logs it as OTHER.
                _notificationsToClearOut.Add(new KeyValuePair<string, INotification>(serial, targetEntry.Value));
                await NotificationService.DeleteNotification<ErrorNotification>(targetEntry.Value);
                // Pauses one second after the deletion, before logging, refreshing the badge and
                // collapsing the panel.
                await Task.Delay(1000);

                if (targetEntry.Value is ErrorNotification errorNotify)
                {
                    // The duration is formatted as days:hours:minutes:seconds. An error 26 hours,
                    // 3 minutes and 4 seconds old gives 1:02:03:04.
                    var durationTimeSpan = DateTime.Now - errorNotify.CreationDateTime;
                    var duration = durationTimeSpan.ToString("d\\:hh\\:mm\\:ss");

                    // The message reads SN <serial> EC <major>:<minor> DUR <duration>, followed by
                    // how the error ended. Here that is CANCEL; Retry uses RETRY and the scan uses
                    // OTHER.
                    string message = "SN " + targetEntry.Key.Model.Serial + " EC " +  errorNotify.Major.ToString() +
                                     ":" + errorNotify.Minor.ToString() + " DUR " + duration + " CANCEL";
                    
                    analyticsService.TrackEvent("Printer_Error_Resolved", message);
                }

                await InvokeAsync(async () =>
                {
                    // Refreshes the badge with a rerender so the cancelled notification drops from
                    // the count at once.
                    await UpdateNotificationBadge(true);
                });
                // The pair in the field still holds the notification object, so
                // HandlePrinterErrorStatusDisplay can mark it dismissed before the list closes.
                await InvokeAsync(CollapseAllHeaderStatusContent);
            }
        }
        
        #endregion

        #region Methods

        private async Task ToggleCanvas()
        {
            // The bell's click handler. It toggles the main layout's off-canvas, so
            // MainLayout.Instance must be set.
            await MainLayout.Instance.OnToggleCanvas();
        }

        private void AddNotificationsAndUpdatePrinters(List<PrinterInfo> printerInfos)
        {
            // Copies the scan's list, so the background work uses a snapshot that later changes to
            // the event's list do not reach.
            var copiedCollection = new List<PrinterInfo>();
            foreach (var printerInfo in printerInfos)
            {
                copiedCollection.Add(printerInfo);
            }

            // Runs off the caller's thread and is not awaited, so the event handler returns at
            // once. Notification creation is requested first; the pairs are then rebuilt from the
            // stored notifications.
            Task.Run(async () =>
            {
                AddNotificationsFromPrinterInfos(copiedCollection);
                await UpdatePrinterListsAndSummaries(copiedCollection);
            });
        }

        /// <summary>
        /// Requests a new ErrorNotification for every set-up printer in error, on every scan.
        /// Whether a repeat for the same printer is stored again is up to NotificationService.
        /// </summary>
        private void AddNotificationsFromPrinterInfos(List<PrinterInfo> updatedPrinterInfos)
        {
            foreach (var printer in updatedPrinterInfos)
            {
                if (printer.PrinterStatus == PrinterStatus.Error && printer.Setup)
                {
                    var currentTime = DateTime.Now;
                    var guid = Guid.NewGuid();

                    // Thread-pool threads may not carry the app's culture. Setting both cultures
                    // to the default makes the localized title prefix resolve in the app's
                    // language.
                    if (CultureInfo.DefaultThreadCurrentCulture != null &&
                        Thread.CurrentThread.CurrentCulture != CultureInfo.DefaultThreadCurrentCulture)
                    {
                        Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;
                    }

                    // The title joins the localized prefix with the error code. DeletionDateTime
                    // is set 30 days after creation.
                    var notification = new ErrorNotification()
                    {
                        Id = guid,
                        CreationDateTime = currentTime,
                        NotificationMessage = printer.Printer.Error.Message,
                        Major = printer.Printer.Error.MajorCode,
                        Minor = printer.Printer.Error.MinorCode,
                        NotificationTitle = Resources.Localizations.ErrorNotification + printer.Printer.Error.ErrorCode,
                        DeletionDateTime = currentTime.AddDays(30),
                        IsTiedToAccount = false,
                        PrinterSerialNumber = printer.Model.Serial,
                        DeviceName = printer.Model.DeviceName,
                    };

                    NotificationService.NewNotificationToAdd(notification);
                }
            }
        }
        

        /// <summary>
        /// This updates both the list and the summary header of the printer info
        /// after the new data has been given from the PrinterThread.
        /// Note: this should run on the task queue, not the UI thread.
        /// </summary>
        /// <param name="updatedPrinterInfos"></param>
        /// <returns></returns>
        private async Task UpdatePrinterListsAndSummaries(List<PrinterInfo> updatedPrinterInfos)
        {
            // Any exception ends the pass silently with no rerender. Fields already changed
            // earlier in the pass keep their new values.
            try
            {
                var tempDict = new Dictionary<PrinterInfo, INotification?>();
                var allNotifications = await NotificationService.GetAllNotifications();

                foreach (var printer in updatedPrinterInfos)
                {
                    // An actionable error is paired with the first stored notification whose
                    // serial matches, or with null if none is stored.
                    if (printer.PrinterStatus == PrinterStatus.Error && printer.Setup)
                    {
                        var matchingNotification = allNotifications.FirstOrDefault(
                            n => n.PrinterSerialNumber == printer.Model.Serial);

                        tempDict.Add(printer, matchingNotification);
                    }
                    else
                    {
                        // Gathers every notification for a printer not in error. They are deleted
                        // and logged as OTHER only while the printer is connected, so a
                        // disconnected printer keeps its notifications.
                        var listNotificationsToDelete = allNotifications
                            .Where(n => n.PrinterSerialNumber == printer.Model.Serial)
                            .ToList();

                        if (printer.IsConnected)
                        {
                            foreach (var notification in listNotificationsToDelete)
                            {
                                await NotificationService.DeleteNotification<ErrorNotification>(notification);

                                if (notification is ErrorNotification errorNotify)
                                {
                                    var durationTimeSpan = DateTime.Now - errorNotify.CreationDateTime;
                                    var duration = durationTimeSpan.ToString("d\\:hh\\:mm\\:ss");

                                    string message = "SN " + errorNotify.PrinterSerialNumber + " EC " +  errorNotify.Major.ToString() +
                                                     ":" + errorNotify.Minor.ToString() + " DUR " + duration + " OTHER";
                                    
                                    analyticsService.TrackEvent("Printer_Error_Resolved", message);
                                }
                            }
                        }

                        // Printers not in error always get a null value, whether or not anything
                        // was deleted.
                        tempDict.Add(printer, null);
                    }
                }

                // Replays user cancellations. A pair matching a recorded serial and notification
                // object is deleted again and removed from the record. Matching uses == on the
                // interface type, which compares references.
                foreach (var kvp in tempDict)
                {
                    var match = _notificationsToClearOut.FirstOrDefault(n => n.Key == kvp.Key.Model.Serial && n.Value == kvp.Value);

                    // A default pair, with null serial and null notification, means nothing
                    // matched.
                    if (!match.Equals(default(KeyValuePair<string, INotification>)))
                    {
                        _notificationsToClearOut.Remove(match);
                        await NotificationService.DeleteNotification<ErrorNotification>(match.Value);
                        
                        if (match.Value is ErrorNotification errorNotify)
                        {
                            var durationTimeSpan = DateTime.Now - errorNotify.CreationDateTime;
                            var duration = durationTimeSpan.ToString("d\\:hh\\:mm\\:ss");

                            string message = "SN " + match.Key + " EC " +  errorNotify.Major.ToString() +
                                             ":" + errorNotify.Minor.ToString() + " DUR " + duration + " OTHER";
                            
                            analyticsService.TrackEvent("Printer_Error_Resolved", message);
                        }
                    }
                }

                // Maps status values 0, 1 and 2 to sort keys 2, 1 and 0, so a higher status value
                // sorts earlier. The map covers only those three values.
                int[] priorityMap = { 2, 1, 0 };

                // Sort order: set-up printers first, then pairs with an undismissed notification,
                // with a null notification counted as dismissed, then the status key. Example: A
                // is set up, in Error, with an undismissed notification; B is set up with no
                // notification. Both tie on set-up, A's false beats B's true, so A comes first and
                // the summary becomes Error.
                var sortedList = tempDict
                    .OrderBy(kvp => !(kvp.Key?.Setup ?? false))
                    .ThenBy(kvp => kvp.Value?.IsDismissed ?? true)
                    .ThenBy(kvp => priorityMap[(int)kvp.Key.PrinterStatus])
                    .ToList();

                var firstPrinterInfo = sortedList.FirstOrDefault();
                // Both lookups match the serial of the printer shown so far. One searches the new
                // pairs; the other searches the previous pass's pairs, which are still in the
                // field.
                var currentErrorHeaderDisplayedPrinter = sortedList.FirstOrDefault(kvp =>
                    kvp.Key.Model.Serial == _errorHeaderDisplayedPrinter?.Model.Serial);
                var previousHeaderDisplayedPrinter = _printerNotificationDictionary.FirstOrDefault(kvp =>
                    kvp.Key.Model.Serial == _errorHeaderDisplayedPrinter?.Model.Serial);
                
                if(firstPrinterInfo.Key != null)
                {
                    // The first pair sets the summary because the sort put the most pressing
                    // set-up printer there.
                    _summaryStatus = firstPrinterInfo.Key.PrinterStatus;
                }
                else
                {
                    // With no printers there is nothing to summarise.
                    _summaryStatus = PrinterStatus.Ready;
                }

                // Hides the progress bar whenever the first set-up printer is not printing,
                // because rendering needs a non-negative percentage.
                if (firstPrinterInfo.Key is { Setup: true } && _summaryStatus != PrinterStatus.Printing)
                {
                    _summaryPrintingPercentage = -1;
                }
                
                // A first printer that is not set up is summarised as Ready, whatever its status.
                if (firstPrinterInfo.Key is { Setup: false })
                {
                    _summaryStatus = PrinterStatus.Ready;
                }
                
                if (sortedList.Count > 0)
                {
                    // Carries the dismissed flag forward. Suppose a previous pair's notification
                    // was dismissed, and the new pair for that serial has a notification with the
                    // same error message. That new notification is marked dismissed too, so a
                    // repeat scan does not reopen the panel.
                    foreach (var notification in _printerNotificationDictionary)
                    {
                        var matchingEntry = sortedList.FirstOrDefault(entry =>
                            entry.Value?.PrinterSerialNumber == notification.Value?.PrinterSerialNumber);

                        if (notification.Value != null && matchingEntry.Value != null)
                        {
                            var isSamePrintJob = notification.Key.Printer.Error.Message == matchingEntry.Key.Printer.Error.Message;
                            var isSamePrinter = notification.Value.PrinterSerialNumber == matchingEntry.Value.PrinterSerialNumber;

                            if (notification.Value.IsDismissed && isSamePrintJob && isSamePrinter)
                            {
                                matchingEntry.Value.IsDismissed = true;
                            }
                        }
                    }
                }

                // A shown printer stays only while its new pair still has a notification and is
                // still in Error. In every other case it is cleared.
                if (_errorHeaderDisplayedPrinter != null)
                {
                    if (currentErrorHeaderDisplayedPrinter.Value != null && currentErrorHeaderDisplayedPrinter.Key != null)
                    {
                        if (currentErrorHeaderDisplayedPrinter.Key.PrinterStatus != PrinterStatus.Error)
                        {
                            _errorHeaderDisplayedPrinter = null;
                        }
                    }
                    else
                    {
                        _errorHeaderDisplayedPrinter = null;
                        
                        // If the printer is still listed and its previous notification belonged to
                        // it, that notification is deleted through MainLayout and the expanded
                        // flag drops.
                        if(previousHeaderDisplayedPrinter.Value != null && currentErrorHeaderDisplayedPrinter.Key != null &&
                           currentErrorHeaderDisplayedPrinter.Key.Model.Serial == previousHeaderDisplayedPrinter.Value.PrinterSerialNumber)
                        {
                            if (MainLayout.Instance != null)
                            {
                                await MainLayout.Instance.DeleteIndividualNotification(previousHeaderDisplayedPrinter.Value);
                            }
                            IsAnyHeaderContentExpanded = false;
                        }
                    }

                }
                else
                {
                    // With nothing shown, the first set-up error with an undismissed stored
                    // notification opens its panel. Because of the sort, it is the highest-ranked
                    // such printer.
                    var highPriorityErrorMatch = sortedList.FirstOrDefault(kvp => 
                        kvp.Value != null && kvp.Key.PrinterStatus == PrinterStatus.Error && kvp.Key.Setup && !kvp.Value.IsDismissed
                        );
                    
                    if (highPriorityErrorMatch.Key != null && highPriorityErrorMatch.Value != null)
                    {
                        _errorHeaderDisplayedPrinter = highPriorityErrorMatch.Key;
                        _isHeaderErrorExpanded = true;
                        // Opening the panel closes the main layout's off-canvas and settings
                        // panels if either is open.
                        await HandleLayoutState();
                    }
                    else if(currentErrorHeaderDisplayedPrinter.Key != null && previousHeaderDisplayedPrinter.Value != null && currentErrorHeaderDisplayedPrinter.Value == null &&
                            currentErrorHeaderDisplayedPrinter.Key.Model.Serial == previousHeaderDisplayedPrinter.Value.PrinterSerialNumber)
                    {
                            // Covers a listed printer whose previous notification belonged to it
                            // but whose new pair has none. That old notification is deleted and
                            // the layout panels are closed.
                            await MainLayout.Instance.DeleteIndividualNotification(previousHeaderDisplayedPrinter.Value);
                            _isHeaderErrorExpanded = false;
                            await HandleLayoutState();
                    }
                }
                
                // Publishes the new pairs. The rerender goes through InvokeAsync because this pass
                // runs on a background task.
                await SetDataForExpansion(sortedList, _errorHeaderDisplayedPrinter);
                await InvokeAsync(() => { StateHasChanged(); });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each panel is toggled only if it is open, so a closed panel stays closed.
        /// </summary>
        private async Task HandleLayoutState()
        {
            if (MainLayout.Instance.IsOffcanvasExpanded)
            {
                await this.ToggleCanvas();
            }
            if (MainLayout.Instance.IsSettingsExpanded)
            {
                await MainLayout.Instance.OnToggleSettings();
            }
        }

        /// <summary>
        /// The shown error printer stays in the list, where the Okay, Retry and Cancel handlers,
        /// the summary and the next scan find its entry; the drop-down skips it when it renders, so
        /// it is not listed twice.
        /// </summary>
        private async Task SetDataForExpansion(List<KeyValuePair<PrinterInfo, INotification>> printerNotifyDict, PrinterInfo expandedPrinterInfo)
        {

            // This method only ever sets the expanded flag to true. It never clears it, so a
            // collapse must come from elsewhere.
            if (expandedPrinterInfo != null)
            {
                var printerMatch =
                    printerNotifyDict.FirstOrDefault(kvp => kvp.Key.Model.Serial == expandedPrinterInfo.Model.Serial);

                if (printerMatch is { Key: not null, Value: not null } && printerMatch.Value.IsDismissed == false)
                {
                    IsAnyHeaderContentExpanded = true;
                }
            }

            // Rendering and the click handlers read this field.
            _printerNotificationDictionary = printerNotifyDict;
            // Refreshes the badge without a separate rerender; the caller rerenders afterwards.
            await UpdateNotificationBadge(false);
            UpdateVisibility();
        }

        /// <summary>
        /// Called from rendering every time the error panel draws. It resets the panel's link and
        /// button state to the Retry layout and returns the element id.
        /// </summary>
        private string UpdateErrorStatus()
        {
            _linkString = Localizations.ClickHereToTroubleshoot;
            LinkStaticColor = "var(--mc-darkest-grey)";
            ActionButtonStyle = "error-button";
            PassiveButtonStyle = "error-button";
            ActionString = Localizations.Retry;
            
            return "error-notification";
        }

        /// <summary>
        /// Recomputes the color classes and pushes the expanded flag to the main layout's overlay,
        /// so MainLayout.Instance must be set. When collapsed, the bubble title color follows the
        /// summary: the error color for Error, standard otherwise. This overrides what
        /// ChangeHeaderBubbleColor just set.
        /// </summary>
        private void UpdateVisibility()
        {
            ChangeHeaderBubbleColor();

            //Call the MainLayout to update darkOverlay display.
            MainLayout.Instance.UpdateDarkOverlayVisibility(IsAnyHeaderContentExpanded);
            
            if (IsAnyHeaderContentExpanded)
            {
                ChevronDownStyle = "white";
            }
            else
            {
                ChevronDownStyle = "var(--mc-darkest-blue)";
                
                //If only one printer is frontloaded then just adjust color based on summary Header.
                if (_summaryStatus == PrinterStatus.Error)
                {
                    BubbleTitleStyle = "header-small-bubble-title-error-color";
                }
                else
                {
                    BubbleTitleStyle = "header-small-bubble-standard-color";
                }
            }
        }

        private string GetSummaryStatusText()
        {
            // In Error, the summary names the first listed printer, which the sort places first.
            if (_summaryStatus == PrinterStatus.Error)
            {
                return Localizations.Error + " - " + _printerNotificationDictionary.FirstOrDefault().Key.Model.Name;
            }

            // With no pairs yet the text is empty. If the first listed printer is not connected,
            // the no-printers message is shown instead of its status.
            var printer = _printerNotificationDictionary?.FirstOrDefault().Key;
            if(printer is null)
            { return string.Empty; }
            if (!printer.IsConnected)
            {
                return Localizations.NoPrintersConnected;
            }

            return Utilities.PrinterStatusToString(printer);
        }

        /// <summary>
        /// Opens the list and turns the overlay on. Calling it while the list is already open only
        /// refreshes the colors and rerenders.
        /// </summary>
        private void ShowPrinterMenu()
        {
            if (!IsPrinterListDisplayed)
            {
                IsPrinterListDisplayed = true;
                IsAnyHeaderContentExpanded = IsPrinterListDisplayed;
                MainLayout.Instance.UpdateDarkOverlayVisibility(true);
            }

            UpdateVisibility();
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// The overlay and expanded flag are left as they are while an error panel is still shown,
        /// since the panel also needs them.
        /// </summary>
        private void ClosePrinterMenu()
        {
            if (IsPrinterListDisplayed)
            {
                IsPrinterListDisplayed = false;
            }

            if (_errorHeaderDisplayedPrinter == null)
            {
                IsAnyHeaderContentExpanded = IsPrinterListDisplayed;
                MainLayout.Instance.UpdateDarkOverlayVisibility(IsPrinterListDisplayed);
            }

            UpdateVisibility();
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Reloads all notifications and keeps only undismissed ones for the badge. The flag lets
        /// callers that rerender afterwards skip a second render.
        /// </summary>
        private async Task UpdateNotificationBadge(bool callStateHasChanged)
        {
            var tempNotifications = await NotificationService.GetAllNotifications();
            notifications = new ObservableCollection<INotification>(tempNotifications.Where(n => !n.IsDismissed));

            if (callStateHasChanged)
            {
                await InvokeAsync(() => { StateHasChanged(); });
            }
        }

        /// <summary>
        /// The two checks cover both states of the shown printer, so exactly one pair of classes is
        /// applied.
        /// </summary>
        private void ChangeHeaderBubbleColor()
        {
            if (_errorHeaderDisplayedPrinter != null)
            {
                BubbleTitleStyle = "bubble-title-error-color";
                headerStatusColorSets = "header-print-status-error-color-set";
            }

            if (_errorHeaderDisplayedPrinter == null)
            {
                BubbleTitleStyle = "header-small-bubble-standard-color";
                headerStatusColorSets = "bubble-panel";
            }
        }

        /// <summary>
        /// Only error entries open the panel. Reopening clears the dismissed flag so the scan sort
        /// shows the error again. An error whose notification is not stored yet has none to clear.
        /// </summary>
        private void PrinterInfoClickAction(KeyValuePair<PrinterInfo, INotification?> entry)
        {
            if (entry.Key.PrinterStatus == PrinterStatus.Error && entry.Key.Setup)
            {
                IsAnyHeaderContentExpanded = true;
                // Looks the pair up again in the field by serial, so the panel shows the
                // PrinterInfo object held in the pairs list.
                var matchForCurrentPrinter = _printerNotificationDictionary.FirstOrDefault(p => 
                    p.Key.Model.Serial == entry.Key.Model.Serial);
                // A null-conditional assignment: it is skipped when the pair has no notification.
                matchForCurrentPrinter.Value?.IsDismissed = false;

                _errorHeaderDisplayedPrinter = matchForCurrentPrinter.Key;
                UpdateVisibility();
                MainLayout.Instance.UpdateDarkOverlayVisibility(IsAnyHeaderContentExpanded);
                
                InvokeAsync(() => StateHasChanged());
            }
        }

        //Keep this method
        public void SetPrintStatus(int current, int total, string model)
        {
            // Float division: 3 of 12 gives 25. A total of 0 gives Infinity or NaN rather than an
            // exception.
            var percentage = (((float)current / total) * 100);
            progress?.SetWidth(percentage);
            HeaderBubbleStatus = string.Format(Localizations.PrintingOn, model);
            StateHasChanged();
        }

        /// <summary>
        /// On the Retry path, it clears the printer's error with the retry command, deletes the
        /// notification, refreshes the badge and logs RETRY. On the View path, it opens the support
        /// page by serial. Both paths end by collapsing the header. A PrinterConnectionException
        /// skips everything after it, including the collapse.
        /// </summary>
        private async Task ActionToTake()
        {
            try
            {
                if (_errorHeaderDisplayedPrinter == null)
                    return;

                // Resolves the printer from PrinterService.AllPrinters by serial and device name,
                // so the clear command goes through the service's printer object.
                var modalPrinter = PrinterService.AllPrinters.FirstOrDefault(p =>
                    p.Model.Serial == _errorHeaderDisplayedPrinter.Model.Serial
                    && p.Model.DeviceName == _errorHeaderDisplayedPrinter.Model.DeviceName);

                if (modalPrinter != null && ActionString != null && ActionString.Equals(Localizations.Retry))
                {
                    await modalPrinter.Printer.ClearError("retry-current-print-job");
                    var targetEntry = _printerNotificationDictionary.FirstOrDefault(kvp =>
                        kvp.Key.Model.Serial == _errorHeaderDisplayedPrinter.Model.Serial);
                    await NotificationService.DeleteNotification<ErrorNotification>(targetEntry.Value);

                    await InvokeAsync(async () => { await UpdateNotificationBadge(true); });

                    if (targetEntry.Value is ErrorNotification errorNotify)
                    {
                        var durationTimeSpan = DateTime.Now - errorNotify.CreationDateTime;
                        var duration = durationTimeSpan.ToString("d\\:hh\\:mm\\:ss");

                        string message = "SN " + targetEntry.Key.Model.Serial + " EC " +  errorNotify.Major.ToString() +
                                         ":" + errorNotify.Minor.ToString() + " DUR " + duration + " RETRY";
                        
                        analyticsService.TrackEvent("Printer_Error_Resolved", message);
                    }
                }

                if (modalPrinter != null && ActionString.Equals(Localizations.View))
                {
                    Navigation.NavigateTo($"/support/printer?PrinterSerialNumber={modalPrinter.Model.Serial}");
                }

                await InvokeAsync(CollapseAllHeaderStatusContent);
            }
            catch (PrinterConnectionException)
            {
            }
        }

        /// <summary>
        /// Needs a service printer with a device name that matches the shown one; otherwise it
        /// returns before anything is cleared.
        /// </summary>
        private async Task CancelAction()
        {
            try
            {
                var modalPrinter = PrinterService.AllPrinters.FirstOrDefault(p =>
                    p.Model.Serial == _errorHeaderDisplayedPrinter?.Model.Serial
                    && p.Model.DeviceName == _errorHeaderDisplayedPrinter.Model.DeviceName);

                if (modalPrinter?.Model.DeviceName == null)
                    return;

                // The error is cleared on the printer first. CancelNotification then deletes the
                // notification, logs CANCEL and collapses the panel.
                await modalPrinter.Printer.ClearError("cancel-current-print-job");
                await CancelNotification(_errorHeaderDisplayedPrinter?.Model.Serial ?? string.Empty);
            }
            catch (PrinterConnectionException)
            {
            }
        }

        /// <summary>
        /// Opens the support page by the PrinterInfo Id, while the View action uses the serial.
        /// Both then collapse the header content.
        /// </summary>
        async Task NavigateToSupportPrinter(PrinterInfo printerInfo)
        {
            Navigation.NavigateTo($"/support/printer?PrinterId={printerInfo.Id}");
            await InvokeAsync(CollapseAllHeaderStatusContent);
        }

        /// <summary>
        /// Does nothing if MainLayout.Instance is null. The toggle's task is not awaited.
        /// </summary>
        private void GoToSettings()
        {
            MainLayout.Instance?.OnToggleSettings();
        }
        
        #endregion
    }
}
