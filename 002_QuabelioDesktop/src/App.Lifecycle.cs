using System.IO;
using Avalonia.Controls.ApplicationLifetimes;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using Avalonia.Media.Imaging;


namespace Quabelio.Desktop;

public sealed partial class App : Application
{
	public override void Initialize()
	{
		AvaloniaXamlLoader.Load(this);
		StatZero.Install();
		AccessibleNames.Install();
		Resources.MergedDictionaries.Add(DesignTokenCatalog.CreateResourceDictionary());
	}

	/// <summary>
	/// The error handler and start actions are wired before the window becomes the main window, so
	/// they are in place when it opens.
	/// </summary>
	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			Window main;
			if (Program.ShowGallery)
			{
				main = new TokenGalleryWindow();
			}
			else
			{
				var shell = new ShellWindow();
				Dispatcher.UIThread.UnhandledException += (_, e) =>
				{
					// Repeated failures are left unhandled so the dispatcher's default handling
					// applies instead of reporting the same error in a loop.
					if (shell.Model.FailingOverAndOver()) return;

					e.Handled = true;
					Failures.Report(e.Exception);
				};
				if (Program.ReportPath is { Length: > 0 } report) shell.LoadExcelReport(report);
				// Only one start path runs: an explicit tool and path open once the window is
				// shown, and settings decide the start only when neither that nor a report path
				// was given.
				if (Program.OpenWith is (var tool, var path)) shell.Opened += (_, _) => Failures.Forget(shell.OpenWithAsync(tool, path));
				else if (Program.ReportPath is not { Length: > 0 }) shell.Model.StartWhereSettingsSay();
				main = shell;
			}
			desktop.MainWindow = main;
			if (Program.IsLifecycleVerification)
			{
				main.Opened += async (_, _) =>
				{
					// Captures run only for the workspace window; the gallery, or a run without a
					// capture folder, stays open three seconds and then shuts down.
					if (Program.CaptureFolder is { } folder && main is ShellWindow captureShell) await CaptureAsync(captureShell, folder);
					else await Task.Delay(TimeSpan.FromSeconds(3));
					desktop.Shutdown();
				};
			}
		}

		base.OnFrameworkInitializationCompleted();
	}

	/// <summary>
	/// Press the caption buttons like a user would for each decoration mode, and save
	/// the window after every step so the resulting window states can be inspected.
	/// </summary>
	private static async Task CaptureAsync(ShellWindow shell, string folder)
	{
		Directory.CreateDirectory(folder);
		// Keep the probe above other windows and release it afterwards.
		shell.Topmost = true;
		var lines = new List<string>();
		foreach (var (decoration, name) in new[] { (WindowDecorations.BorderOnly, "border"), (WindowDecorations.Full, "full") })
		{
			shell.WindowDecorations = decoration;
			// The waits let the new decoration mode and each window-state change take effect
			// before the window is described and saved.
			await Task.Delay(TimeSpan.FromSeconds(2.5));
			lines.Add($"{name} opened: {shell.WindowState}; {WindowCapture.Describe(shell)}; saved {WindowCapture.Save(shell, Path.Combine(folder, name + "-1-opened.bmp"))}");
			shell.PressCaptionButton("MaximizeButton");
			await Task.Delay(TimeSpan.FromSeconds(1.5));
			lines.Add($"{name} maximise pressed: {shell.WindowState}; {WindowCapture.Describe(shell)}; saved {WindowCapture.Save(shell, Path.Combine(folder, name + "-2-maximised.bmp"))}");
			// The second press on the same button is expected to restore the maximised window.
			shell.PressCaptionButton("MaximizeButton");
			await Task.Delay(TimeSpan.FromSeconds(1.5));
			lines.Add($"{name} restore pressed: {shell.WindowState}; {WindowCapture.Describe(shell)}; saved {WindowCapture.Save(shell, Path.Combine(folder, name + "-3-restored.bmp"))}");
		}
		await File.WriteAllLinesAsync(Path.Combine(folder, "capture.txt"), lines);
		shell.Topmost = false;
	}
}
