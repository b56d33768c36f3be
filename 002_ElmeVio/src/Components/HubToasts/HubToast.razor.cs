using BlazorBootstrap;
using ProgressBar = BlazorBootstrap.ProgressBar;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElmeVio.Components.HubToasts
{

    /// <summary>
    /// Custom Hub variant of a BlazorBootstrap toast, which is a popup element that shows information 
    /// with an optional parameter to track time-lived via a progress bar instead of its visibility.
    /// </summary>
    public class HubToast : Toast
    {

        /// <summary>
        /// Whether to show the Progress Bar used to track the Time-Lived of a Toast.
        /// </summary>
        private bool _showProgressBar { get; set; } = true;

        /// <summary>
        /// The width of the Progress Bar used to track the Time-Lived of a Toast.
        /// </summary>
        private double _toastProgressBarWidth { get; set; } = 100d;

        /// <summary>
        /// JS Interop reference for this object.
        /// </summary>
        private DotNetObjectReference<HubToast> objRef;

        /// <summary>
        /// The BlazorBootstrap Progress Bar used to track the Time-Lived of a Toast.
        /// </summary>
        private ProgressBar toastProgressBar;

        private bool _progressBarStarted;

        /// <summary>
        /// The timer of the running countdown loop, disposed by StopTimer to end that loop.
        /// </summary>
        private PeriodicTimer? _progressBarTimer;

        protected override void OnInitialized()
        {
            if (objRef == null)
            {
                objRef = DotNetObjectReference.Create(this);
            }

            base.OnInitialized();

            // Recording the element id on the message lets the stack find the message again when
            // this toast reports it has been hidden.
            if (ToastMessage is HubToastMessage hubMessage)
            {
                hubMessage.HubElementId = ElementId;
            }

            StateHasChanged();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Set again after every render, since the id can first be available after the base
            // component has run.
            if (ToastMessage is HubToastMessage hubToastMessage)
            {
                hubToastMessage.HubElementId = ElementId;
            }

            await base.OnAfterRenderAsync(firstRender);

            // The flag makes only one render start the countdown loop; without it each re-render
            // would start another timer and drain the bar faster.
            if (AutoHide && Delay > 0 && _showProgressBar && !_progressBarStarted)
            {
                _progressBarStarted = true;
                // The bar loses this many percent per 100 ms tick, so it reaches zero after Delay
                // milliseconds. Example: Delay 5000 gives 2 per tick, 50 ticks, 5 seconds.
                double progressBarDecrement = 10000d / Delay;
                PeriodicTimer timer = _progressBarTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(100d));
                try
                {
                    while (await timer.WaitForNextTickAsync())
                    {
                        // A Delay under 100 ms gives a step above 100, so the bar never moves and
                        // the loop runs until another path sets the width to zero.
                        if (progressBarDecrement >= 0 && progressBarDecrement <= 100)
                        {
                            if (_toastProgressBarWidth - progressBarDecrement < 0)
                            {
                                _toastProgressBarWidth = 0;
                            }
                            else
                            {
                                _toastProgressBarWidth = _toastProgressBarWidth - progressBarDecrement;
                            }
                            // The tick continues on a timer thread, so the re-render is marshalled
                            // back through InvokeAsync.
                            await InvokeAsync(StateHasChanged);
                        }
                        // Exact zero is reachable because the width is clamped to zero above, and
                        // StopTimer also sets it to zero to end the loop.
                        if (_toastProgressBarWidth == 0)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    timer.Dispose();
                }
            }
        }

        public async Task HideAsync()
        {
            // An empty Guid is passed; the stack matches the hidden toast only by element id.
            await Hidden.InvokeAsync(new ToastEventArgs(Guid.Empty, ElementId ?? string.Empty));
        }


        /// <summary>
        /// Hovering ends any running countdown loop, even one that has not seen the width at zero
        /// before the pointer leaves again, and turns auto-hide off on both the toast and its
        /// message.
        /// </summary>
        private void StopTimer()
        {
            _progressBarTimer?.Dispose();
            _toastProgressBarWidth = 0;
            _showProgressBar = false;
            AutoHide = false;
            ToastMessage.AutoHide = false;

        }

        /// <summary>
        /// Leaving resets the started flag so the next render begins a new full-length countdown.
        /// </summary>
        private void StartTimer()
        {
            _toastProgressBarWidth = 100;
            _progressBarStarted = false;
            _showProgressBar = true;
            AutoHide = true;
            ToastMessage.AutoHide = true;

        }

        private void ExecuteMessageFunction()
        {
            // Hiding is started before the click function runs and is not awaited, so the toast
            // closes even if that function throws.
            InvokeAsync(HideAsync);

            if (ToastMessage is HubToastMessage HubMessage)
            {
                if (HubMessage.ClickFunction != null)
                {
                    // The function's task is not awaited, so its errors are not observed here.
                    HubMessage.ClickFunction();
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", ElementId);
            builder.AddAttribute(2, "class", "hubtoast toast");
            builder.AddAttribute(3, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, StopTimer));
            builder.AddAttribute(4, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, StartTimer));
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteMessageFunction));
            // Captures the element so the base toast's script calls can target it.
            builder.AddElementReferenceCapture(6, value => ElementRef = value);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "toast-header");

            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Name", IconName.InfoCircle);
            builder.AddComponentParameter(11, "Size", IconSize.x4);
            builder.CloseComponent();

            builder.AddMarkupContent(12, "\r\n            ");

            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "toast-title me-auto");
            builder.AddContent(15, ToastMessage.Title);
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n            ");

            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Class", "toast-close-btn");
            builder.AddComponentParameter(19, "Name", IconName.XCircle);
            builder.AddComponentParameter(20, "Size", IconSize.x3);
            builder.AddComponentParameter(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsync));
            // The close click stays on the icon, so it does not also run the toast's click function.
            builder.AddEventStopPropagationAttribute(21, "onclick", true);
            builder.AddComponentParameter(22, "aria-label", ElmeVio.Resources.Localizations.Hide);
            builder.CloseComponent();

            builder.CloseElement();

            builder.AddMarkupContent(23, "\r\n        ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "toast-body");
            builder.AddContent(26, ToastMessage.Message);
            builder.CloseElement();

            if (_showProgressBar)
            {
                builder.OpenComponent<Progress>(27);
                builder.AddComponentParameter(28, "Height", 3d);
                builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(progressBuilder =>
                {
                    progressBuilder.OpenComponent<ProgressBar>(30);
                    progressBuilder.AddComponentParameter(31, "Type", ProgressType.Striped);
                    progressBuilder.AddComponentParameter(32, "Width", _toastProgressBarWidth);
                    progressBuilder.AddComponentParameter(33, "Style", "background-color: #4BA6EA");
                    progressBuilder.AddComponentReferenceCapture(34, value => toastProgressBar = (ProgressBar)value);
                    progressBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                // The placeholder keeps the toast height stable when the progress bar is removed
                // while hovered.
                builder.AddMarkupContent(35, "<div class=\"hubtoast-progressbar-placeholder\"></div>");
            }

            builder.CloseElement();
        }
    }


    /// <summary>
    /// Custom Hub variant of a BlazorBootstrap ToastMessage, which contains information like title, message, etc.
    /// </summary>
    public class HubToastMessage : ToastMessage
    {
        /// <summary>
        /// The delegate to be executed when the corresponding <see cref="HubToast"/> element is clicked.
        /// </summary>
        public Func<Task> ClickFunction { get; set; }

        /// <summary>
        /// The id of the <see cref="HubToast"/> element associated with this <see cref="HubToastMessage"/>. 
        /// </summary>
        public string HubElementId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Custom Hub variant of a BlazorBootstrap toast container, which shows a stack of <see cref="HubToast"/> elements.
    /// </summary>
    public class HubToastStack : Toasts
    {
        public void RemoveAllToasts()
        {
            if (Messages != null)
            {
                Messages.Clear();
                StateHasChanged();
            }
        }

        private void OnHubToastHiddenAsync(ToastEventArgs args)
        {
            if (Messages != null && Messages.Count > 0)
            {
                // Only hub messages with a matching element id are removed; other message kinds
                // stay in the list.
                var hubElement = Messages.OfType<HubToastMessage>().FirstOrDefault(x => x.HubElementId == args.ElementId);
                if (hubElement != null)
                {
                    Messages.Remove(hubElement);
                    InvokeAsync(StateHasChanged);
                }
            }
        }

        private async Task OnHubToastShownAsync(ToastEventArgs args)
        {
            if (Messages == null || !Messages.Any())
                return;

            // Trimming starts only once the count reaches StackLength; below it every toast stays.
            if (Messages.Count < StackLength)
                return;

            // Takes the oldest Count minus StackLength messages, so at exactly StackLength nothing
            // is removed. Example: 7 messages with StackLength 5 removes the first 2.
            var hideMessages = Messages.GetRange(0, Messages.Count - StackLength);

            foreach (var hideMessage in hideMessages)
            {
                if (hideMessage != null)
                    Messages.Remove(hideMessage);

                // Messages are removed before the script hide call, and those without a recorded
                // element id are removed without one.
                if (hideMessage is HubToastMessage message && !string.IsNullOrWhiteSpace(message.HubElementId))
                    await JS.InvokeVoidAsync("window.blazorBootstrap.toasts.hide", message.HubElementId);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", ElementId);
            builder.AddAttribute(2, "class", "toast-container position-fixed bottom-0 end-0 p-3");
            builder.AddElementReferenceCapture(3, value => ElementRef = value);

            if (Messages != null && Messages.Any())
            {
                foreach (var message in Messages)
                {
                    builder.OpenComponent<HubToast>(4);
                    // Each message keeps its own toast, with its progress and hover state, when
                    // others are removed from the list.
                    builder.SetKey(message);
                    // A toast auto-hides if the stack does or the message asks it to, and every
                    // toast shares the stack's Delay.
                    builder.AddComponentParameter(5, "AutoHide", AutoHide || message.AutoHide);
                    builder.AddComponentParameter(6, "Delay", Delay);
                    builder.AddComponentParameter(7, "ShowCloseButton", true);
                    builder.AddComponentParameter(8, "ToastMessage", message);
                    builder.AddComponentParameter(9, "Shown", EventCallback.Factory.Create<ToastEventArgs>(this, OnHubToastShownAsync));
                    builder.AddComponentParameter(10, "Hidden", EventCallback.Factory.Create<ToastEventArgs>(this, OnHubToastHiddenAsync));
                    builder.CloseComponent();
                }
            }

            builder.CloseElement();
        }
    }

}
