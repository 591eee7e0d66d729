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

	private const string MutexName = "B6361DC3-8B91-43E4-9E1D-55322E39DA01";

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
		AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
		TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
		base.DispatcherUnhandledException += OnDispatcherUnhandledException;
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
			mutex = new Mutex(initiallyOwned: true, MutexName, out createdNew);
		}
		catch (Exception ex)
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.OnStartup", ex, false);
			WriteErrorLog($"FutureCap.Starter.App.OnStartup: ошибка создания mutex single-instance. Exception: {ex}");
			createdNew = true;
		}
		if (!createdNew)
		{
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
		Dispatcher.Invoke((Action)delegate
		{
			try
			{
				MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
				if (mainWindow != null && !TryHandleDeepLink(mainWindow, args))
				{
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
						InstanceManager.TryNotifyMainProcess((args.Length <= 1) ? "" : args[1], (args.Length <= 2) ? "" : args[2], (!Enum.TryParse<BalloonIcon>((args.Length <= 3) ? "" : args[3], out var result)) ? BalloonIcon.Info : result);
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
		return arg.Trim().TrimStart('-', '/').ToLowerInvariant();
	}

	private string GetCommand(string[] args)
	{
		if (args == null || args.Length == 0)
		{
			return string.Empty;
		}
		string text = NormalizeArg(args.FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)));
		if (text == "s")
		{
			return "capture";
		}
		return text;
	}

	private bool TryHandleDeepLink(MainWindow mainWindow, string[] args)
	{
		if (args == null || args.Length == 0)
		{
			return false;
		}
		string text = args.FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a) && a.TrimStart(Array.Empty<char>()).StartsWith("futurecap:", StringComparison.OrdinalIgnoreCase));
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		try
		{
			Uri uri = new Uri(text.Trim());
			string text2 = uri.Host;
			if (string.IsNullOrEmpty(text2))
			{
				text2 = uri.AbsolutePath.Trim('/');
			}
			text2 = text2.ToLowerInvariant();
			if (text2 == "capture")
			{
				Dictionary<string, string> dictionary = ParseQueryString(uri.Query);
				ScreenshotRequest screenshotRequest = new ScreenshotRequest
				{
					Auth_token = (dictionary.TryGetValue("auth_token", out var value) ? value : null),
					Api_base_url = (dictionary.TryGetValue("api_base_url", out var value2) ? value2 : null)
				};
				if (dictionary.TryGetValue("card_id", out var value3) && int.TryParse(value3, out var result))
				{
					screenshotRequest.Card_id = result;
				}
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
			string safeLink = text.Split('?')[0];
			WriteErrorLog($"FutureCap.Starter.App.TryHandleDeepLink: ошибка разбора deep link '{safeLink}'. Exception: {ex}");
		}
		return true;
	}

	private static Dictionary<string, string> ParseQueryString(string query)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrEmpty(query))
		{
			return dictionary;
		}
		string[] array = query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string text in array)
		{
			int num = text.IndexOf('=');
			if (num < 0)
			{
				dictionary[Uri.UnescapeDataString(text)] = string.Empty;
				continue;
			}
			string key = Uri.UnescapeDataString(text.Substring(0, num));
			string value = Uri.UnescapeDataString(text.Substring(num + 1));
			dictionary[key] = value;
		}
		return dictionary;
	}

	private static void EnsureUriSchemeRegistered()
	{
		try
		{
			string text = null;
			try
			{
				text = Process.GetCurrentProcess().MainModule?.FileName;
			}
			catch
			{
			}
			if (string.IsNullOrEmpty(text))
			{
				try
				{
					text = Assembly.GetEntryAssembly()?.Location;
				}
				catch
				{
				}
			}
			if (string.IsNullOrEmpty(text) || !File.Exists(text))
			{
				return;
			}
			string text2 = "\"" + text + "\" \"%1\"";
			using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\futurecap");
			if (registryKey == null)
			{
				return;
			}
			using RegistryKey registryKey2 = registryKey.CreateSubKey("shell\\open\\command");
			if (!string.Equals(registryKey2?.GetValue(null) as string, text2, StringComparison.OrdinalIgnoreCase))
			{
				registryKey.SetValue(null, "URL:FutureCap Protocol");
				registryKey.SetValue("URL Protocol", string.Empty);
				registryKey2?.SetValue(null, text2);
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
			mw.Show();
			mw.Visibility = Visibility.Hidden;
		}
	}

	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		try
		{
			CriticalErrorReporter.ReportCriticalObject("FutureCap.Starter.App.OnUnhandledException", e?.ExceptionObject, e?.IsTerminating ?? false);
			string text = ((e?.ExceptionObject as Exception)?.ToString() ?? e?.ExceptionObject?.ToString());
			WriteErrorLog("FutureCap.Starter.App.OnUnhandledException: неперехваченное исключение AppDomain. Exception: " + text);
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
		e.Handled = true;
	}

	private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
	{
		try
		{
			CriticalErrorReporter.ReportCritical("FutureCap.Starter.App.OnUnobservedTaskException", e.Exception, false);
			WriteErrorLog("FutureCap.Starter.App.OnUnobservedTaskException: ненаблюдаемое исключение фоновой задачи. " + $"Exception: {e.Exception}");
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
						using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("FutureCap"))
						{
							await pipeServer.WaitForConnectionAsync();
							using BinaryReader reader = new BinaryReader(pipeServer, Encoding.UTF8);
							int length = reader.ReadInt32();
							string[] array = new string[length];
							for (int i = 0; i < length; i++)
							{
								array[i] = reader.ReadString();
							}
							ProcessArgs(array);
						}
					}
					catch (Exception)
					{
					}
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
			stream.Connect(5000);
			using BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.UTF8);
			binaryWriter.Write(args.Length);
			string[] array = args;
			foreach (string value in array)
			{
				binaryWriter.Write(value);
			}
		}
		catch (Exception)
		{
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
		mutex = null;
	}
}
