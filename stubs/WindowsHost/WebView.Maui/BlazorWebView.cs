// Stands in for Microsoft.AspNetCore.Components.WebView.Maui: BlazorWebView (a MAUI view whose handler
// makes the WebView2 control and raises BlazorWebViewInitialized), its root components, and
// AddMauiBlazorWebView, which registers that handler and records the service collection so that the host
// can hand the registered services to the components it serves.

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView
{
    public class BlazorWebViewInitializedEventArgs(WebView2 webView) : EventArgs
    {
        public WebView2 WebView { get; } = webView;
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        /// <summary>The page (relative to wwwroot's parent) that hosts the root components.</summary>
        public string? HostPage { get; set; }

        public IList<RootComponent> RootComponents { get; } = [];

        internal void OnInitialized(WebView2 webView) => BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(webView));
    }

    public class RootComponent
    {
        /// <summary>The CSS selector of the element the component is rendered into.</summary>
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public class BlazorWebViewHandler() : ViewHandler<BlazorWebView, WebView2>(new PropertyMapper<BlazorWebView, BlazorWebViewHandler>())
    {
        protected override WebView2 CreatePlatformView() => new();

        protected override void ConnectHandler(WebView2 platformView)
        {
            base.ConnectHandler(platformView);
            VirtualView.OnInitialized(platformView);
        }
    }

    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The service collection AddMauiBlazorWebView was called on (the MauiApp's).</summary>
        public static IServiceCollection? Services { get; private set; }

        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            Services = services;
            return services.ConfigureMauiHandlers(handlers => handlers.AddHandler<BlazorWebView, BlazorWebViewHandler>());
        }
    }
}
