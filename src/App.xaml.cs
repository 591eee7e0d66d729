/*
 * Keeps the app to one instance per session. A named mutex decides whether this process becomes
 * the primary instance or forwards its command-line arguments over the "FutureCap" named pipe to
 * the running one and shuts down. The primary instance hooks global exception handlers, loops a
 * pipe server in the background, registers the futurecap URI scheme for the current user and
 * creates the main window. Argument sets from startup and from the pipe both pass through
 * ProcessArgs on the UI dispatcher, where deep links are tried before plain commands. Most
 * failures are written to a log file under the user's application data folder and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FutureCap.Helpers;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
namespace FutureCap;

public partial class App : Application
{
	private enum DpiAwarenessContext
	{
		PerMonitorAwareV2 = 34
	}

	/// <summary>
	/// Every launch uses this same name. Without a Global\ prefix, Windows scopes the mutex to the
	/// current session.
	/// </summary>
	private const string MutexName = "B6361DC3-8B91-43E4-9E1D-55322E39DA01";

	/// <summary>
	/// The static field keeps the mutex referenced for the life of the process, so it stays held
	/// while the primary instance runs.
	/// </summary>
	private static Mutex mutex;

	public App()
	{
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		string[] array = new string[commandLineArgs.Length - 1];
		if (commandLineArgs.Length > 1)
		{
			Array.Copy(commandLineArgs, 1, array, 0, commandLineArgs.Length - 1);
		}
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		// The handlers are attached first so that exceptions in the later startup steps are still
		// reported and logged.
		AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
		TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
		DispatcherUnhandledException += OnDispatcherUnhandledException;
		ConfigureCriticalErrorReporting();
		try
		{
			StartupManager.StartupTargetPath = typeof(App).Assembly.Location;
		}
		catch
		{
		}
		bool createdNew;
		try
		{
			// With initiallyOwned set, createdNew comes back false when another process already
			// holds this name.
			mutex = new Mutex(initiallyOwned: true, MutexName, out createdNew);
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.OnStartup", ex, false);
			WriteErrorLog($"FutureCap.Starter.App.OnStartup: ошибка создания mutex single-instance. Exception: {ex}");
			// If the mutex cannot be created, the process acts as the first instance so that the
			// app still starts.
			createdNew = true;
		}
		if (!createdNew)
		{
			// A second instance only hands its arguments over and exits, without creating a
			// window.
			SendArgsToRunningInstance(e.Args);
			Application.Current.Shutdown();
		}
		else
		{
			base.OnStartup(e);
			StartIpcServer();
			EnsureUriSchemeRegistered();
			ShowOrRestoreWindow(e.Args);
		}
	}

	private void ShowOrRestoreWindow(string[] args)
	{
		try
		{
			this.MainWindow = new MainWindow();
			ProcessArgs(args);
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.ShowOrRestoreWindow", ex, isTerminating: true);
			WriteErrorLog($"FutureCap.Starter.App.ShowOrRestoreWindow: ошибка инициализации MainWindow. Exception: {ex}");
			try
			{
				MessageBox.Show("Не удалось запустить скриншотер.\nПодробности записаны в лог.\n\n" + ex.Message, "FutureCap — ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			catch
			{
			}
			Application.Current.Shutdown();
		}
	}

	private void ProcessArgs(string[] args)
	{
		// Invoke is needed because pipe-delivered calls arrive on a pool thread. It blocks the
		// caller until the UI thread finishes, so the pipe loop handles one request at a time.
		Dispatcher.Invoke(delegate
		{
			try
			{
				MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
				// A futurecap: link anywhere in the arguments takes priority over commands. If
				// there is no MainWindow, nothing runs.
				if (mainWindow != null && !TryHandleDeepLink(mainWindow, args))
				{
					// Examples: no arguments give "" and activate the window, "/S" becomes
					// "capture", and an unknown word falls to default and also activates.
					switch (GetCommand(args))
					{
					case "":
						mainWindow.ForceActivate();
						break;
					case "silent":
						EnsureHiddenLoaded(mainWindow);
						break;
					case "capture":
						EnsureHiddenLoaded(mainWindow);
						mainWindow.CaptureRegion(HotkeyType.All, null);
						break;
					case "exit":
						mainWindow.Exit();
						break;
					case "notify":
						// The notify command reads args[1] and args[2] as text, and args[3] as a
						// BalloonIcon name. A missing or unparsable args[3] gives Info.
						InstanceManager.TryNotifyMainProcess(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "", Enum.TryParse(args.Length > 3 ? args[3] : "", out BalloonIcon icon) ? icon : BalloonIcon.Info);
						break;
					default:
						mainWindow.ForceActivate();
						break;
					}
				}
			}
			catch (Exception ex)
			{
				CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.ProcessArgs", ex, false);
				WriteErrorLog($"FutureCap.Starter.App.ProcessArgs: ошибка обработки входной команды. Exception: {ex}");
			}
		});
	}

	private string NormalizeArg(string arg)
	{
		if (string.IsNullOrWhiteSpace(arg))
		{
			return string.Empty;
		}
		// For example, " --Silent " becomes "silent". Leading dashes and slashes are stripped in
		// any number.
		return arg.Trim().TrimStart('-', '/').ToLowerInvariant();
	}

	private string GetCommand(string[] args)
	{
		if (args == null || args.Length == 0)
		{
			return string.Empty;
		}
		// Only the first non-blank argument chooses the command. Later arguments are ignored here,
		// except by notify.
		string command = NormalizeArg(args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)));
		if (command == "s")
		{
			return "capture";
		}
		return command;
	}

	private bool TryHandleDeepLink(MainWindow mainWindow, string[] args)
	{
		if (args == null || args.Length == 0)
		{
			return false;
		}
		string link = args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a) && a.TrimStart().StartsWith("futurecap:", StringComparison.OrdinalIgnoreCase));
		if (string.IsNullOrEmpty(link))
		{
			return false;
		}
		try
		{
			Uri uri = new Uri(link.Trim());
			string action = uri.Host;
			if (string.IsNullOrEmpty(action))
			{
				action = uri.AbsolutePath.Trim('/');
			}
			action = action.ToLowerInvariant();
			if (action == "capture")
			{
				Dictionary<string, string> parameters = ParseQueryString(uri.Query);
				ScreenshotRequest screenshotRequest = new ScreenshotRequest
				{
					Auth_token = parameters.TryGetValue("auth_token", out var authToken) ? authToken : null,
					Api_base_url = parameters.TryGetValue("api_base_url", out var apiBaseUrl) ? apiBaseUrl : null
				};
				// Card_id is set only when card_id parses as an integer. Otherwise it keeps its
				// default.
				if (parameters.TryGetValue("card_id", out var cardId) && int.TryParse(cardId, out var cardIdNumber))
				{
					screenshotRequest.Card_id = cardIdNumber;
				}
				// The window must be loaded before CaptureRegion can run, even when it stays
				// hidden.
				EnsureHiddenLoaded(mainWindow);
				mainWindow.CaptureRegion(HotkeyType.All, screenshotRequest);
			}
			else
			{
				mainWindow.ForceActivate();
			}
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.TryHandleDeepLink", ex, false);
			// The query is cut off before logging because it can carry auth_token.
			string safeLink = link.Split('?')[0];
			WriteErrorLog($"FutureCap.Starter.App.TryHandleDeepLink: ошибка разбора deep link '{safeLink}'. Exception: {ex}");
		}
		// True is returned even after a parse failure, so a malformed link is never reinterpreted
		// as a plain command.
		return true;
	}

	private static Dictionary<string, string> ParseQueryString(string query)
	{
		Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrEmpty(query))
		{
			return parameters;
		}
		// "?a=1&b&a=2" gives a="2" and b="". Keys are case-insensitive, and later duplicates
		// overwrite earlier ones. Each pair splits at its first '=', so values may contain '='.
		string[] pairs = query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string pair in pairs)
		{
			int separator = pair.IndexOf('=');
			if (separator < 0)
			{
				parameters[Uri.UnescapeDataString(pair)] = string.Empty;
				continue;
			}
			string key = Uri.UnescapeDataString(pair.Substring(0, separator));
			string value = Uri.UnescapeDataString(pair.Substring(separator + 1));
			parameters[key] = value;
		}
		return parameters;
	}

	private static void EnsureUriSchemeRegistered()
	{
		try
		{
			string exePath = null;
			try
			{
				// MainModule can throw or be null. The entry assembly location is the fallback.
				exePath = Process.GetCurrentProcess().MainModule?.FileName;
			}
			catch
			{
			}
			if (string.IsNullOrEmpty(exePath))
			{
				try
				{
					exePath = Assembly.GetEntryAssembly()?.Location;
				}
				catch
				{
				}
			}
			if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
			{
				return;
			}
			// Quoting %1 delivers a link containing spaces as a single argument.
			string command = "\"" + exePath + "\" \"%1\"";
			using RegistryKey schemeKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\futurecap");
			if (schemeKey == null)
			{
				return;
			}
			using RegistryKey commandKey = schemeKey.CreateSubKey("shell\\open\\command");
			// The keys are rewritten only when the stored command differs from this executable's
			// command, for example after the exe has moved.
			if (!string.Equals(commandKey?.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase))
			{
				schemeKey.SetValue(null, "URL:FutureCap Protocol");
				schemeKey.SetValue("URL Protocol", string.Empty);
				commandKey?.SetValue(null, command);
			}
		}
		catch (Exception ex)
		{
			WriteErrorLog($"FutureCap.Starter.App.EnsureUriSchemeRegistered: не удалось зарегистрировать схему futurecap://. Exception: {ex}");
		}
	}

	private void EnsureHiddenLoaded(MainWindow mw)
	{
		if (mw != null && !mw.IsLoaded)
		{
			// Show forces the window to load, and hiding it right after keeps it invisible for
			// silent and capture starts.
			mw.Show();
			mw.Visibility = Visibility.Hidden;
		}
	}

	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		try
		{
			CriticalErrorReporter.ReportCriticalObject("FutureCap.Starter.App.OnUnhandledException", e?.ExceptionObject, e?.IsTerminating ?? false);
			string details = (e?.ExceptionObject as Exception)?.ToString() ?? e?.ExceptionObject?.ToString();
			WriteErrorLog("FutureCap.Starter.App.OnUnhandledException: неперехваченное исключение AppDomain. Exception: " + details);
		}
		catch
		{
		}
	}

	private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		try
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.OnDispatcherUnhandledException", e.Exception, false);
			WriteErrorLog("FutureCap.Starter.App.OnDispatcherUnhandledException: неперехваченное исключение UI-потока. " + $"Exception: {e.Exception}");
		}
		catch
		{
		}
		// Marking the exception handled keeps the application running after a UI-thread exception
		// instead of terminating.
		e.Handled = true;
	}

	private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
	{
		try
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.OnUnobservedTaskException", e.Exception, false);
			WriteErrorLog("FutureCap.Starter.App.OnUnobservedTaskException: ненаблюдаемое исключение фоновой задачи. " + $"Exception: {e.Exception}");
			// Marking the exception observed stops it from being rethrown later.
			e.SetObserved();
		}
		catch
		{
		}
	}

	private static void WriteErrorLog(string message)
	{
		try
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleNix", "Journal");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			// Each entry is one line stamped with local time and appended in the system default
			// encoding.
			File.AppendAllText(Path.Combine(path, "FutureCap.log"), $"{DateTime.Now}: {message}\r\n", Encoding.Default);
		}
		catch
		{
		}
	}

	private async void StartIpcServer()
	{
		try
		{
			await Task.Run(async delegate
			{
				while (true)
				{
					try
					{
						// A new server instance is created on each pass, so one client is served
						// at a time. The protocol is an Int32 count followed by that many
						// length-prefixed strings, matching SendArgsToRunningInstance.
						using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("FutureCap"))
						{
							await pipeServer.WaitForConnectionAsync();
							using BinaryReader reader = new BinaryReader(pipeServer, Encoding.UTF8);
							int length = reader.ReadInt32();
							string[] args = new string[length];
							for (int i = 0; i < length; i++)
							{
								args[i] = reader.ReadString();
							}
							ProcessArgs(args);
						}
					}
					catch (Exception)
					{
					}
					// The pause after each connection or failure keeps a repeatedly failing pipe
					// from spinning the loop.
					await Task.Delay(100);
				}
			});
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.StartIpcServer", ex, false);
			WriteErrorLog("FutureCap.Starter.App.StartIpcServer: фатальная ошибка IPC-сервера именованного канала. " + $"Exception: {ex}");
		}
	}

	private static void ConfigureCriticalErrorReporting()
	{
		try
		{
			CriticalErrorReporter.Configure(Settings.GetSettings("FutureCapSetts.json", true), "FutureCap.Starter");
		}
		catch
		{
		}
	}

	private static void SendArgsToRunningInstance(string[] args)
	{
		try
		{
			using NamedPipeClientStream stream = new NamedPipeClientStream(".", "FutureCap");
			// The client waits up to five seconds for the primary instance. On a timeout the
			// arguments are lost and only logged.
			stream.Connect(5000);
			using BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.UTF8);
			binaryWriter.Write(args.Length);
			foreach (string arg in args)
			{
				binaryWriter.Write(arg);
			}
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.SendArgsToRunningInstance", ex, false);
			WriteErrorLog($"FutureCap.Starter.App.SendArgsToRunningInstance: не удалось передать команду запущенному экземпляру. Exception: {ex}");
		}
	}

	protected override void OnExit(ExitEventArgs e)
	{
		try
		{
			base.OnExit(e);
		}
		catch
		{
		}
		// Clears the static reference to the single-instance mutex.
		mutex = null;
	}
}
