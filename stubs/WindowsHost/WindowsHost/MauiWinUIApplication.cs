// Stands in for MAUI's Windows-only MauiWinUIApplication (Microsoft.Maui, net*-windows) with the parts of
// WinUI it rests on: the UI thread and its dispatcher queue, and the handlers that give the MAUI
// application and window their WinUI counterparts. The host starts the app as WinUI does: it constructs
// the App and calls Launch, which runs OnLaunched on the UI thread. OnLaunched builds the MauiApp through
// CreateMauiApp, creates the window and raises OnWindowCreated. RaisePlatformMessage and Close raise the
// window's messages and its Closing event, as Application.CloseWindow does; Exited tells the host that the app
// has quit.

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
using System.Collections.Concurrent;

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : IPlatformApplication
    {
        private static readonly UIThreadDispatcher UIThread = new();

        static MauiWinUIApplication()
        {
            DispatcherProvider.SetCurrent(UIThread);
        }

        /// <summary>Raised when the app quits (Application.Quit); the host stops then.</summary>
        public event EventHandler? Exited;

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        /// <summary>The WinUI window OnLaunched created.</summary>
        public Microsoft.UI.Xaml.Window? MainWindow { get; private set; }

        /// <summary>Starts the app as WinUI does: OnLaunched on the UI thread.</summary>
        public void Launch() => UIThread.Invoke(() => OnLaunched(new Microsoft.UI.Xaml.LaunchActivatedEventArgs()));

        /// <summary>Raises OnPlatformMessage for the main window, as a window message does on Windows.</summary>
        public void RaisePlatformMessage(uint messageId) => UIThread.Invoke(() =>
            Services.GetRequiredService<ILifecycleEventService>().InvokeEvents<WindowsLifecycle.OnPlatformMessage>(
                nameof(WindowsLifecycle.OnPlatformMessage), del => del(MainWindow!, new WindowsPlatformMessageEventArgs(messageId))));

        /// <summary>Closes the main window as its close button does; true when no Closing handler cancelled.</summary>
        public bool Close() => UIThread.Invoke(() => MainWindow!.AppWindow.RequestClose());

        protected abstract MauiApp CreateMauiApp();

        protected virtual void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            var mauiContext = new MauiContext(Services);

            Application = Services.GetRequiredService<IApplication>();
            var applicationHandler = new ApplicationHandler(this);
            applicationHandler.SetMauiContext(mauiContext);
            Application.Handler = applicationHandler;

            var window = Application.CreateWindow(new ActivationState(mauiContext));
            var windowHandler = new WindowHandler();
            windowHandler.SetMauiContext(mauiContext);
            window.Handler = windowHandler;
            MainWindow = windowHandler.PlatformView;

            Services.GetRequiredService<ILifecycleEventService>().InvokeEvents<WindowsLifecycle.OnWindowCreated>(
                nameof(WindowsLifecycle.OnWindowCreated), del => del(MainWindow));
        }

        /// <summary>Stands for the WinUI XAML compiler's output for App.xaml, an empty application.</summary>
        protected void InitializeComponent()
        {
        }

        private void Exit() => Exited?.Invoke(this, EventArgs.Empty);

        /// <summary>Gives the MAUI application its platform application; Application.Quit comes here as
        /// the "Terminate" command, and Application.CloseWindow as "CloseWindow", which closes the main window as
        /// its close button does, after the caller has returned.</summary>
        private sealed class ApplicationHandler(MauiWinUIApplication platformApplication)
            : ElementHandler<IApplication, MauiWinUIApplication>(
                new PropertyMapper<IApplication, ApplicationHandler>(),
                new CommandMapper<IApplication, ApplicationHandler>
                {
                    ["Terminate"] = (handler, _, _) => handler.PlatformView.Exit(),
                    ["CloseWindow"] = (handler, _, _) => UIThread.Dispatch(() => handler.PlatformView.MainWindow!.AppWindow.RequestClose()),
                })
        {
            protected override MauiWinUIApplication CreatePlatformElement() => platformApplication;
        }

        /// <summary>
        /// Gives the MAUI window a WinUI window whose content is the page's content, where that content's
        /// handler makes a WinUI element (the BlazorWebView's WebView2).
        /// </summary>
        private sealed class WindowHandler() : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(
            new PropertyMapper<IWindow, WindowHandler> { [nameof(IWindow.Content)] = MapContent })
        {
            protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();

            private static void MapContent(WindowHandler handler, IWindow window)
            {
                var root = new Microsoft.UI.Xaml.Controls.Panel();
                if ((window.Content as IContentView)?.PresentedContent is IView view && MakesWinUIElement(handler.MauiContext!, view))
                {
                    root.Children.Add((Microsoft.UI.Xaml.UIElement)view.ToHandler(handler.MauiContext!).PlatformView!);
                }
                handler.PlatformView.Content = root;
            }

            private static bool MakesWinUIElement(IMauiContext context, IView view)
            {
                for (var type = context.Handlers.GetHandlerType(view.GetType()); type != null; type = type.BaseType)
                {
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ViewHandler<,>))
                    {
                        return typeof(Microsoft.UI.Xaml.UIElement).IsAssignableFrom(type.GetGenericArguments()[1]);
                    }
                }
                return false;
            }
        }
    }

    /// <summary>The WinUI UI thread and its dispatcher queue: one thread running queued work in order.</summary>
    internal sealed class UIThreadDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> queue = [];
        private readonly Thread thread;

        public UIThreadDispatcher()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    action();
                }
            })
            { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The app uses no dispatcher timer.");

        public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

        public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        public T Invoke<T>(Func<T> func)
        {
            if (!IsDispatchRequired)
            {
                return func();
            }
            var result = new TaskCompletionSource<T>();
            Dispatch(() =>
            {
                try
                {
                    result.SetResult(func());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            });
            return result.Task.GetAwaiter().GetResult();
        }
    }
}
