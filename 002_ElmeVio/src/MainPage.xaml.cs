#if WINDOWS
using WinRT.Interop;
#endif
using ElmeVio.Resources;

namespace ElmeVio
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            
            if (!MauiProgram.WebView2Available)
            {
                ShowWebViewWarningContent();
                return;
            }
            InitializeComponent();
        }

        private void DisableZoom(object sender, Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs e)
        {
            e.WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            e.WebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            var userDataFolder = e.WebView.CoreWebView2.Environment.UserDataFolder;

            e.WebView.CoreWebView2.Profile.SetPermissionStateAsync(
                 Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.ClipboardRead,
                 "https://0.0.0.0",Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow);
            // Disable browser accelerator keys
            e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        }

        private bool _foundWindow = false;

        private void ShowWebViewWarningContent()
        {
            Label heading = new()
            {
                Text = Localizations.WebView2MissingTitle,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Parse("#000000")
            };
            Label text = new()
            {
                Text = string.Format(Localizations.WebView2MissingDescription, Localizations.WebView2ComponentName),
                TextColor = Color.Parse("#000000"),
                Margin = new Thickness(20, 10),
                FontSize = 16,
                FontAttributes = FontAttributes.None,
            };
            #region Link
            FormattedString formattedString = new FormattedString();
            Span link = new Span { Text = Localizations.WebView2URL, TextDecorations = TextDecorations.Underline, TextColor = Color.Parse("#0071C1") };
            formattedString.Spans.Add(link);

            Label label = new()
            {
                FormattedText = formattedString,
                Margin = new Thickness(10),
                FontSize = 20,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Parse("#0071C1")
            };
            label.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => Launcher.OpenAsync(new Uri(Localizations.WebView2URL)))
            });
            #endregion
            var layout = new VerticalStackLayout { MaximumWidthRequest = 700, BackgroundColor = Color.Parse("#FFFFFF"), MaximumHeightRequest = 370 };
            layout.Add(heading);
            layout.Add(text);
            layout.Add(label);
            this.Content = layout;
        }

        private void AppWindow_Changed(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
        {
            // Windows recreates the controls for their visual elements after
            // sizing changes.  After this happens, the navbar needs to be a valid
            // size or else these controls will render their borders over top of it.
            // A valid size is defined as one with a comfortably large area.
            if (args.DidPositionChange)
            {
                Window.MinimumWidth = 1280 / Window.DisplayDensity;
                Window.MinimumHeight = 720 / Window.DisplayDensity;
                // Hack to force windows to redraw when the title bar moves
                var prevWidth = Window.Width;
                Window.Width = prevWidth + 1;
                Window.Width = prevWidth;
            }
            if(args.DidSizeChange)
            {
                Window.MinimumWidth = 1280 / Window.DisplayDensity;
                Window.MinimumHeight = 720 / Window.DisplayDensity;
            }

            if(Window.Width < 1200)
            {
                Components.MainLayout.Instance?.NavMenuRef?.Collapse();
            }
        }
    }
}
