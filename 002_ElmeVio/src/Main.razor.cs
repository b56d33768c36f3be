using BlazorBootstrap;
using log4net;
using ElmeVio.APIServices;
using ElmeVio.APIServices.Interfaces;
using ElmeVio.Components;
using ElmeVio.Components.Dialogs;
using ElmeVio.Components.HubToasts;
using ElmeVio.Data;
using ElmeVio.Data.Cards;
using ElmeVio.Notifications;
using ElmeVio.Printer;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Diagnostics;

namespace ElmeVio
{
    public class Main : ComponentBase, IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Main));

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private PageHistoryState pageHistoryState { get; set; }
        [Inject]
        private NavigationManager navManager { get; set; }

        [Inject]
        private INotificationService<NotificationBase> notificationService { get; set; }
        [Inject]
        private AnalyticsService analyticsService { get; set; }
        [Inject]
        private CardService CardFileManager { get; set; }
        [Inject]
        private ToastService toastService { get; set; }
        [Inject]
        private IHKWebAPIService hkWebAPIService { get; set; }
        [Inject]
        private ICrmService crmService { get; set; }

        [Inject]
        private PrinterService PrinterService { get; set; }

        private Modal dialog;
        public static Main Instance { get; private set; } = null;
        private PackageUpdater _hubUpdater;
        private FirmwareUpdateNotifier _fwUpdater;
        List<System.Reflection.Assembly> _loadedAssemblies = new();

        IEnumerable<string> _assemblyNames = new List<string>();

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Instance = this;
            Task.Run(() =>
            {
                MauiProgram.HandleAppAction();

            });
            // Subscribe to the event when the class is initialized
            _hubUpdater = new PackageUpdater();
            PackageUpdater.UpdateDetected += ShowToastForHUBUpdate;
            PackageUpdater.AppShutdownRequested += ShutdownApp;
            _hubUpdater.Start(notificationService, analyticsService);
            _fwUpdater = new FirmwareUpdateNotifier();
            FirmwareUpdateNotifier.UpdateDetected += ShowToastForFWUpdate;
            _fwUpdater.Start(notificationService, PrinterService, hkWebAPIService, crmService);
        }

        private async Task ShowToastForHUBUpdate(HubToastMessage notification)
        {
            // Clicking the toast opens the update dialog.
            notification.ClickFunction = async () => await ShowDialogFromToast(notification);
            await InvokeAsync(() =>
            {
                toastService.Notify(notification);
            });
        }

        private async Task ShowToastForFWUpdate(HubToastMessage toastMsg, UpdateNotification updateNotification)
        {
            toastMsg.ClickFunction = async () =>
            {
                FirmwareUpdateNotifier.OpenStartWebsite();
                await notificationService.DeleteNotification<UpdateNotification>(updateNotification);
            };
            await InvokeAsync(() =>
            {
                toastService.Notify(toastMsg);
            });
        }

        private async Task ShowDialogFromToast(HubToastMessage notification)
        {
            var parameters = new Dictionary<string, object>
            {
                { "Title", Localizations.UpdateAvailable },
                { "Message", notification.Message },
                { "OnYesText", Localizations.UpdateNow },
                { "OnCancelText", Localizations.Close },
                { "ShowCancel", true },
                { "ShowNo", false }
            };
            try
            {
                var result = ConfirmationResult.None;
                parameters.TryAdd("OnYes", EventCallback.Factory.Create(this, () =>
                {
                    result = ConfirmationResult.Yes;
                }));
                parameters.TryAdd("OnCancel", EventCallback.Factory.Create(this, () =>
                {
                    result = ConfirmationResult.Cancel;
                }));

                await dialog.ShowAsync<DismissibleConfirmDialog>(parameters: parameters);
                while (result == ConfirmationResult.None)
                {
                    await Task.Delay(25);
                }
                await dialog.HideAsync();
                if (result == ConfirmationResult.Yes)
                {
                    PackageUpdater.TriggerWindowClose();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error shutting down the app", e);
            }
        }

        public async Task<ConfirmationResult> ShutdownApp()
        {
            var parameters = new Dictionary<string, object>
            {
                { "Title", Localizations.Update_PreparingTitle },
                { "Message", Localizations.Update_PreparingMessage },
                { "OnYesText", Localizations.Update_ShutDownButton },
                { "ShowCancel", false },
                { "ShowNo", false }
            };
            var result = ConfirmationResult.None;
            try
            {
                parameters.TryAdd("OnYes", EventCallback.Factory.Create(this, () =>
                {
                    result = ConfirmationResult.Yes;
                }));

                await dialog.ShowAsync<DismissibleConfirmDialog>(parameters: parameters);
#if WINDOWS
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                while (result == ConfirmationResult.None && stopWatch.ElapsedMilliseconds < 4000)
                {
                    await Task.Delay(100);
                }
                PackageUpdater.RunUpdate();
#endif
                await dialog.HideAsync();
            }
            catch (Exception e)
            {
                _logger.Error("Error shutting down the app", e);
            }

            return result;
        }
        public async Task<ConfirmationResult> HelpShowDialog(Dictionary<string, object> parameters)
        {
            var result = ConfirmationResult.None;
            parameters.TryAdd("OnYes", EventCallback.Factory.Create(this, () =>
            {
                result = ConfirmationResult.Yes;
            }));
            parameters.TryAdd("OnNo", EventCallback.Factory.Create(this, () =>
            {
                result = ConfirmationResult.No;
            }));
            parameters.TryAdd("OnCancel", EventCallback.Factory.Create(this, () =>
            {
                result = ConfirmationResult.Cancel;
            }));

            await InvokeAsync(async () =>
            {
                await dialog.ShowAsync<DismissibleConfirmDialog>(parameters: parameters);
            });
            while (result == ConfirmationResult.None)
            {
                await Task.Delay(25);
            }
            await dialog.HideAsync();
            return result;
        }
        public void HelpNavigate(string path)
        {
            navManager.NavigateTo(path, false);
        }

        public void Dispose()
        {
            // Unsubscribe from the event when the class instance is disposed
            PackageUpdater.UpdateDetected -= ShowToastForHUBUpdate;
            PackageUpdater.AppShutdownRequested -= ShutdownApp;
            FirmwareUpdateNotifier.UpdateDetected -= ShowToastForFWUpdate;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Router with the main layout, followed by the shared confirmation modal.
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Main).Assembly);
            builder.AddComponentParameter(2, nameof(Router.AdditionalAssemblies), _loadedAssemblies);
            builder.AddAttribute(3, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => found =>
            {
                found.OpenComponent<RouteView>(4);
                found.AddComponentParameter(5, nameof(RouteView.RouteData), routeData);
                found.AddComponentParameter(6, nameof(RouteView.DefaultLayout), typeof(MainLayout));
                found.CloseComponent();
                found.OpenComponent<FocusOnNavigate>(8);
                found.AddComponentParameter(9, nameof(FocusOnNavigate.RouteData), routeData);
                found.AddComponentParameter(10, nameof(FocusOnNavigate.Selector), "h1");
                found.CloseComponent();
            }));
            builder.AddAttribute(11, nameof(Router.NotFound), (RenderFragment)(notFound =>
            {
                notFound.OpenComponent<LayoutView>(12);
                notFound.AddComponentParameter(13, nameof(LayoutView.Layout), typeof(MainLayout));
                notFound.AddAttribute(14, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
                {
                    content.AddMarkupContent(15, "<p role=\"alert\">Sorry, there's nothing at this address.</p>");
                }));
                notFound.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Modal>(17);
            builder.AddComponentParameter(18, "IsVerticallyCentered", true);
            builder.AddComponentParameter(19, "UseStaticBackdrop", true);
            builder.AddComponentParameter(20, "ShowCloseButton", false);
            builder.AddComponentParameter(21, "BodyCssClass", "confirm-dialog-modal");
            builder.AddComponentReferenceCapture(22, value => dialog = (Modal)value);
            builder.CloseComponent();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JS.InvokeVoidAsync("assignBuildGtag", MauiProgram.EnvironmentBuild);
            }
        }
    }
}
