/*
 * Main reads the command-line flags, answers --version and the webcam self-test without taking the
 * single-instance lock, then either hands the request to an already running instance or starts
 * Avalonia. The lock from SingleInstance is held for the whole GUI run and released in the finally
 * block. AppInfo supplies the version text for the console and the crash log.
 */
using System;
using System.Linq;
using Avalonia;
using JalriTec.Core;

namespace JalriTec;

/// <summary>Bootstrap: single-instance lock, Avalonia, crash logging.</summary>
internal static class Program
{
	public static bool StartHidden { get; private set; }
	public static bool OpenWebcam { get; private set; }

	[STAThread]
	public static int Main(string[] args)
	{
		StartHidden = args.Contains("--tray") || args.Contains("--minimized");
		OpenWebcam = args.Contains("--webcam");
		if (args.Contains("--version"))
		{
			Console.WriteLine("JalriTec " + AppInfo.Version);
			return 0;
		}
		if (args.Contains("--webcam-selftest"))
			return WebcamSelfTest.RunAsync(args).GetAwaiter().GetResult();
		var single = SingleInstance.TryStart();
		try
		{
			// Null means another instance owns the lock; a hidden start without --webcam sends
			// nothing, so the running window stays as it is.
			if (single == null)
			{
				// Another instance is running — bring its window up instead.
				if (OpenWebcam)
					SingleInstance.SignalShow(false, "webcam");
				else if (!StartHidden)
					SingleInstance.SignalShow();
				return 0;
			}
			try
			{
				BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
			}
			catch (Exception e)
			{
				CrashLog.Write(e);
				// Rethrown after logging, so the process still fails as it would without the log.
				throw;
			}
			return 0;
		}
		finally
		{
			// Disposing stops the listener and, on Unix, deletes the socket file, so the next
			// start is not probed against a stale path.
			single?.Dispose();
		}
	}

	/// <summary>Also used by the Avalonia previewer / tests.</summary>
	public static AppBuilder BuildAvaloniaApp()
	{
		return AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
	}
}

internal static class AppInfo
{
	/// <summary>Version with any build metadata (the +sha after it) removed, so
	/// every place shows the same clean number.</summary>
	public static string Version
	{
		get
		{
			var raw = typeof(AppInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
				.OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
				.FirstOrDefault()?.InformationalVersion ?? "0";
			// For example, "1.4.2+abc" gives "1.4.2"; without '+' the raw text is kept, and a
			// missing attribute yields "0".
			var plus = raw.IndexOf('+');
			return plus < 0 ? raw : raw[..plus];
		}
	}
}

internal static class CrashLog
{
	public static void Write(Exception e)
	{
		try
		{
			var dir = AppPaths.ConfigDir;
			System.IO.Directory.CreateDirectory(dir);
			// Any failure here is swallowed, so writing the log never replaces the exception being
			// reported.
			System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"), $"{DateTime.Now:O} {AppInfo.Version}\n{e}\n\n");
		}
		catch { }
	}
}
