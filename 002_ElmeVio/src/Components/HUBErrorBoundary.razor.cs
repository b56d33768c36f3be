/*
 * Wraps child content in an error boundary that keeps rendering that content and, once a
 * descendant throws, overlays a warning panel with three links. A caught exception goes to
 * OnErrorAsync, which writes it to the log4net log and the analytics service. The links call
 * handlers that clear the error state through Recover, reload the current page, or open the logs
 * folder in Explorer. The panel appears or disappears according to the base class's
 * CurrentException, and its style block is emitted on every render.
 */
using BlazorBootstrap;
using log4net;
using ElmeVio.APIServices;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ElmeVio.Components
{
    public class HUBErrorBoundary : ErrorBoundary
    {
        //  Reference to the Error Message dialog.
        private Modal errorDialog;

        //  Navigation Manager.
        [Inject]
        private NavigationManager navManager {  get; set; }

        //  Analytics Service
        [Inject]
        private AnalyticsService analyticsService { get; set; }

        //  Log File
        private static readonly ILog log = LogManager.GetLogger(typeof(HUBErrorBoundary));

        //  Log Error Async
        protected override Task OnErrorAsync(Exception ex)
        {
            // The base ErrorBoundary calls this when a descendant throws, so each caught exception
            // is logged here before it is reported to analytics.
            log.Error("An unhandled exception occurred: ", ex);
            analyticsService.TrackExceptionWithInfo(ex.Message, ex, true);

            // Nothing is awaited, so an already completed task is returned.
            return Task.CompletedTask;
        }

        //  Dismiss Error
        private void OnDismissClicked()
        {
            analyticsService.TrackEvent("Error_Dismissed", string.Empty, null);
            // Recover clears CurrentException, so the next render omits the warning panel while
            // the child content stays as it is.
            Recover();
        }

        //  Open logs folder
        private void OnViewLogsClicked()
        {
            try
            {
                // The folder path is the application data path combined with the logs constant.
                string logsDir = Path.Combine(MauiProgram.AppDataPath, Data.Constants.LOGS);
                using Process process = new()
                {
                    StartInfo =
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/root, {logsDir}\\"
                    }
                };
                // Any failure while starting Explorer is caught below and only logged, so the
                // panel stays open and nothing is rethrown into the boundary.
                process.Start();
                process.Dispose();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to open the logs directory: ", ex);
            }
        }

        //  Retry Action
        private void OnRetryClicked()
        {
            analyticsService.TrackEvent("Error_Retry", string.Empty, null);
            // The error state is cleared before navigating, so the reloaded page does not render
            // the panel again.
            Recover();
            // forceLoad reloads the same URI from scratch, and replace swaps the history entry, so
            // Back does not return to the failed state.
            navManager.NavigateTo(navManager.Uri, forceLoad: true, replace: true);
        }

        //  Render the child content and, on error, the warning panel
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The child content is added before the check, so the panel is drawn over it rather
            // than replacing it.
            builder.AddContent(0, ChildContent);

            if (CurrentException != null)
            {
                // Sequence numbers are fixed literals because the render tree diff matches
                // elements by source position.
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "exception-panel-wrapper");

                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "alert alert-warning exception-panel d-flex flex-row");
                builder.AddAttribute(5, "role", "alert");

                builder.OpenComponent<Icon>(6);
                builder.AddComponentParameter(7, "Name", IconName.ExclamationTriangleFill);
                builder.AddComponentParameter(8, "Class", "exception-icon");
                builder.AddComponentParameter(9, "Size", IconSize.x1);
                builder.CloseComponent();
                builder.AddMarkupContent(10, "\r\n            ");

                builder.OpenElement(11, "div");

                builder.OpenElement(12, "h6");
                builder.AddAttribute(13, "class", "alert-heading");
                builder.AddContent(14, Localizations.UnhandledException_Message);
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n\r\n                ");

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "d-flex flex-row");

                builder.OpenElement(18, "a");
                builder.AddAttribute(19, "class", "action-link");
                // Passing this as the receiver makes the component re-render after the click
                // handler runs.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnViewLogsClicked));
                builder.AddContent(21, Localizations.ViewLogFiles);
                builder.CloseElement();
                builder.AddMarkupContent(22, "\r\n                    ");

                builder.OpenElement(23, "a");
                builder.AddAttribute(24, "class", "action-link");
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetryClicked));
                builder.AddContent(26, Localizations.Retry);
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n                    ");

                builder.OpenElement(28, "a");
                builder.AddAttribute(29, "class", "action-link");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismissClicked));
                builder.AddContent(31, Localizations.Dismiss);
                builder.CloseElement();

                // These four closes end the link row, the message div, the alert and the wrapper,
                // in the reverse order of opening.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The style sits outside the check, so it renders every time; the absolute bottom
            // position and z-index 999 keep the panel over page content.
            builder.AddMarkupContent(32, "<style>\r\n    .exception-panel-wrapper {\r\n        position: absolute;\r\n        bottom: 0;\r\n        left: 0;\r\n        width: 100%;\r\n        z-index: 999;\r\n    }\r\n\r\n    .exception-panel {\r\n        margin: 0.5rem;\r\n    }\r\n\r\n    .action-link {\r\n        margin-right: 1rem;\r\n        cursor: pointer;\r\n    }\r\n\r\n    .exception-icon {\r\n        color: var(--bs-warning-text-emphasis);\r\n        margin-right: 1rem;\r\n    }\r\n</style>");
        }
    }
}
