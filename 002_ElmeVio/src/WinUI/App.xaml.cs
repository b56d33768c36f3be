using System;
using System.Diagnostics;
using System.Linq;
using log4net.Config;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Windows.AppLifecycle;


namespace ElmeVio.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	private static readonly ILog _logger = LogManager.GetLogger(typeof(MauiWinUIApplication));
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{ 
		// Every instance asks for the same key, and only the first to register it is current.
		AppInstance appInstance = AppInstance.FindOrRegisterForKey("HUBAppInstance");
				if (!appInstance.IsCurrent)
		{ 
			// With more than two instances registered, this one exits without forwarding its
			// activation.
			if ( AppInstance.GetInstances().Count > 2) {	 
				Process.GetCurrentProcess().Kill();
				return;
			}
			// Takes the first argument containing ".card", case-insensitively, or empty if none.
			var cardFileActivation = Environment.GetCommandLineArgs()
				.FirstOrDefault(a => a.ToLower().Contains(".card")) ?? string.Empty;
			if (!string.IsNullOrWhiteSpace(cardFileActivation))
			{
				AppInstance.FindOrRegisterForKey(cardFileActivation);
			}

			var instanceCurrent = AppInstance.GetCurrent();
			// Blocks until the activation reaches the current instance, then gives up its key and
			// exits. The redirect runs on the thread pool, so its completion does not wait for this
			// blocked UI thread.
			Task.Run(async () => await appInstance.RedirectActivationToAsync(instanceCurrent.GetActivatedEventArgs())).GetAwaiter().GetResult();
			instanceCurrent.UnregisterKey();
	
			Process.GetCurrentProcess().Kill();
			return;
		}
		// Activations redirected by later launches arrive here.
		appInstance.Activated += OnAppInstanceActivated;
		InitializeComponent();
	}
	private ElmeVio.Printer.PrinterService PrinterService;
	protected override MauiApp CreateMauiApp() =>  MauiProgram.CreateMauiApp();

	protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
	{
		base.OnLaunched(args);
		
	}
	private void OnAppInstanceActivated(object sender, AppActivationArguments e)
	{
		// Passes them to the MAUI lifecycle service so its registered handlers can react.
		Services.GetRequiredService<ILifecycleEventService>().OnAppInstanceActivated(sender, e);
	}
} 
