/*
 * Hosts the tray icon and the region capture. CaptureRegion shows a frozen snapshot of all
 * monitors in a full-screen overlay, the user drags a rectangle, and that area, scaled to snapshot
 * pixels, is cropped and passed to Deliver. Escape or a right click cancels. Deliver copies the
 * crop to the clipboard, or, when given a ScreenshotRequest, uploads it as PNG, and reports the
 * outcome in a tray balloon.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FutureCap.Helpers;
using Hardcodet.Wpf.TaskbarNotification;
namespace FutureCap;

public partial class MainWindow : Window
{
	public TaskbarIcon TrayIcon { get; } = new TaskbarIcon
	{
		ToolTipText = "FutureCap",
		Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(16, 16).GetHicon())
	};

	public MainWindow()
	{
		InitializeComponent();
		// Creates the tray icon at once so that balloon tips have somewhere to appear.
		TrayIcon.ForceCreate(false);
	}

	public void ForceActivate()
	{
		Show();
		if (WindowState == WindowState.Minimized)
		{
			WindowState = WindowState.Normal;
		}
		Activate();
		// Turning Topmost on and then off pulls the window in front of others without leaving it
		// always on top.
		Topmost = true;
		Topmost = false;
	}

	public void Exit()
	{
		TrayIcon.Dispose();
		Application.Current.Shutdown();
	}

	protected override void OnClosed(EventArgs e)
	{
		TrayIcon.Dispose();
		base.OnClosed(e);
	}

	private void OnCaptureClick(object sender, RoutedEventArgs e)
	{
		CaptureRegion(HotkeyType.All, null);
	}

	public void CaptureRegion(HotkeyType type, ScreenshotRequest request)
	{
		BitmapSource screen = GrabVirtualScreen();
		Rectangle selection = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 1 };
		Canvas canvas = new Canvas { Background = new ImageBrush(screen), Children = { selection } };
		Window overlay = new Window
		{
			WindowStyle = WindowStyle.None,
			ResizeMode = ResizeMode.NoResize,
			Topmost = true,
			ShowInTaskbar = false,
			Left = SystemParameters.VirtualScreenLeft,
			Top = SystemParameters.VirtualScreenTop,
			Width = SystemParameters.VirtualScreenWidth,
			Height = SystemParameters.VirtualScreenHeight,
			Cursor = Cursors.Cross,
			Content = canvas
		};
		// Corner where the drag started, in canvas units, shared by the mouse handlers.
		Point start = default;
		overlay.KeyDown += delegate(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				overlay.Close();
			}
		};
		overlay.MouseRightButtonDown += delegate
		{
			overlay.Close();
		};
		overlay.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
		{
			start = e.GetPosition(canvas);
			// Mouse capture also serves as the drag-in-progress flag that MouseMove and
			// MouseLeftButtonUp check.
			overlay.CaptureMouse();
		};
		overlay.MouseMove += delegate(object sender, MouseEventArgs e)
		{
			if (overlay.IsMouseCaptured)
			{
				// Rect normalizes the two corners, so dragging up or left still yields a positive
				// width and height.
				Rect rect = new Rect(start, e.GetPosition(canvas));
				Canvas.SetLeft(selection, rect.X);
				Canvas.SetTop(selection, rect.Y);
				selection.Width = rect.Width;
				selection.Height = rect.Height;
			}
		};
		overlay.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
		{
			if (!overlay.IsMouseCaptured)
			{
				return;
			}
			Rect rect = new Rect(start, e.GetPosition(canvas));
			rect.Intersect(new Rect(0, 0, canvas.ActualWidth, canvas.ActualHeight));
			// Canvas size is in device-independent units and the snapshot is in pixels. At 150%
			// scaling, a 2880-pixel-wide snapshot over 1920 units gives 1.5, which maps x 100 to
			// pixel 150.
			double scaleX = screen.PixelWidth / canvas.ActualWidth;
			double scaleY = screen.PixelHeight / canvas.ActualHeight;
			overlay.ReleaseMouseCapture();
			overlay.Close();
			Int32Rect crop = new Int32Rect((int)(rect.X * scaleX), (int)(rect.Y * scaleY), (int)(rect.Width * scaleX), (int)(rect.Height * scaleY));
			// A click without a drag gives a zero-size crop, and nothing is delivered.
			if (crop.Width > 0 && crop.Height > 0)
			{
				Deliver(new CroppedBitmap(screen, crop), request);
			}
		};
		overlay.Show();
		overlay.Activate();
	}

	/// <summary>
	/// Copies all monitors through GDI and hands the result to WPF as an in-memory BMP. OnLoad
	/// decodes it immediately, so the stream can be disposed.
	/// </summary>
	private static BitmapSource GrabVirtualScreen()
	{
		System.Drawing.Rectangle bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
		using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
		using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
		{
			graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
		}
		using MemoryStream stream = new MemoryStream();
		bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
		stream.Position = 0;
		return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
	}

	/// <summary>
	/// Because it is async void, it catches every failure itself and shows it as an error balloon.
	/// </summary>
	private async void Deliver(BitmapSource picture, ScreenshotRequest request)
	{
		try
		{
			if (request == null)
			{
				Clipboard.SetImage(picture);
				TrayIcon.ShowBalloonTip("FutureCap", "Скриншот скопирован в буфер обмена.", BalloonIcon.Info);
				return;
			}
			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(picture));
			using MemoryStream stream = new MemoryStream();
			encoder.Save(stream);
			await ScreenshotUploader.UploadAsync(request, stream.ToArray());
			TrayIcon.ShowBalloonTip("FutureCap", "Скриншот отправлен.", BalloonIcon.Info);
		}
		catch (Exception ex)
		{
			TrayIcon.ShowBalloonTip("FutureCap", "Не удалось передать скриншот: " + ex.Message, BalloonIcon.Error);
		}
	}
}
