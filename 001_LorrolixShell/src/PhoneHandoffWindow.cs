/*
 * Turns one page address into a QR code, lets the user copy the link or save the code as a PNG,
 * and closes itself once the shared page is no longer current. Generation runs off the UI thread
 * and saving writes through a temporary file. Both record an operation revision, so a result that
 * arrives after an uncheck, a close or a newer operation is dropped. The stillCurrent callback is
 * checked before and after each async step. UpdateActions recomputes which buttons are enabled
 * from the generating, saving, confirmation and png state.
 */
namespace Lorrolix.Shell;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

internal sealed class PhoneHandoffWindow : Window
{
	private readonly PhoneHandoffPreview preview;
	/// <summary>
	/// Asked before and after every action. Once it returns false, the window closes instead of
	/// acting on a changed page.
	/// </summary>
	private readonly Func<bool> stillCurrent;
	private readonly TextBlock status;
	private readonly Image qrImage;
	private readonly Button save;
	private readonly Button generate;
	private readonly CheckBox confirmation;
	/// <summary>
	/// Encoded bytes of the latest finished code. It is null until generation succeeds and is
	/// cleared whenever the code is invalidated.
	/// </summary>
	private byte[]? png;
	/// <summary>
	/// Module count derived from the decoded bitmap. Zero means there is nothing to size yet.
	/// </summary>
	private int modules;
	private bool closed;
	private bool generating;
	private bool saving;
	/// <summary>
	/// Bumped by each new generation and by every invalidation (uncheck, close, DisposeCapture).
	/// Async work compares its captured value with this one to know whether its result still
	/// applies.
	/// </summary>
	private long operationRevision;
	/// <summary>
	/// Cancelled on close so pending generation or file writes stop. Its token is passed to each
	/// Task.Run.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

	internal PhoneHandoffWindow(MainWindow owner, PhoneHandoffPreview preview,
		Func<bool> stillCurrent, Func<string, bool> copy, bool isPrivate)
	{
		this.preview = preview;
		this.stillCurrent = stillCurrent;
		Owner = owner;
		Title = "Share page to phone";
		Icon = owner.Icon;
		FontFamily = owner.FontFamily;
		Resources.MergedDictionaries.Add(owner.Resources);
		InstallerToolChrome.Adopt(this, false);
		Width = 470; MinWidth = 400; Height = 650; MinHeight = 420;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		SetResourceReference(BackgroundProperty, "ChromePanel");
		SetResourceReference(ForegroundProperty, "ChromeText");

		StackPanel content = new StackPanel { Margin = new Thickness(20) };
		content.Children.Add(Label("Share page to phone", 21));
		content.Children.Add(Label(
			"Scan with your phone camera. Only this link is sent; accounts and cookies stay on this computer.",
			13));
		if (isPrivate) content.Children.Add(Label(
			"Private link: Lorrolix keeps this code in memory only. Saving the PNG creates a file you control.",
			13));
		TextBox destination = new TextBox { Text = preview.Destination, IsReadOnly = true,
			TextWrapping = TextWrapping.Wrap, MaxHeight = 100,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Style = (Style)FindResource("BookmarkDialogInput"), Margin = new Thickness(0, 0, 0, 12) };
		AutomationProperties.SetName(destination, "Exact destination to share");
		content.Children.Add(destination);
		confirmation = new CheckBox { Content = "I want to share this potentially sensitive link",
			IsChecked = false, Margin = new Thickness(0, 0, 0, 10),
			Visibility = preview.RequiresConfirmation ? Visibility.Visible : Visibility.Collapsed };
		confirmation.SetResourceReference(ForegroundProperty, "ChromeText");
		AutomationProperties.SetName(confirmation, "Confirm sharing a potentially sensitive link");
		if (preview.RequiresConfirmation) content.Children.Add(Label(
			"This address may contain a sign-in token or signed access. Anyone who scans it may gain that access."));
		content.Children.Add(confirmation);
		qrImage = new Image { Stretch = Stretch.Fill,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			UseLayoutRounding = true, SnapsToDevicePixels = true };
		// Nearest-neighbour scaling keeps module edges sharp when UpdateQrSize resizes the image.
		RenderOptions.SetBitmapScalingMode(qrImage, BitmapScalingMode.NearestNeighbor);
		AutomationProperties.SetName(qrImage, "QR code for the displayed website link");
		content.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(8),
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			Margin = new Thickness(0, 0, 0, 10), Child = qrImage });
		status = Label(preview.Error ?? "Preparing local QR code…");
		content.Children.Add(status);

		WrapPanel actions = new WrapPanel();
		generate = Button("Generate QR", async () => await GenerateAsync());
		// For a sensitive link, Generate starts disabled until the box is checked. For other links
		// the button stays hidden because Loaded generates the code automatically.
		generate.IsEnabled = preview.Error is null && !preview.RequiresConfirmation;
		generate.Visibility = preview.RequiresConfirmation ? Visibility.Visible : Visibility.Collapsed;
		actions.Children.Add(generate);
		Button copyButton = Button("Copy link", () =>
		{
			if (!stillCurrent()) { Close(); return Task.CompletedTask; }
			// Copying is refused until a sensitive link is confirmed. A false return from copy
			// leaves the status unchanged.
			if (preview.RequiresConfirmation && confirmation.IsChecked != true)
				status.Text = "Confirm sharing this potentially sensitive link before copying it.";
			else if (copy(preview.Destination))
				status.Text = "Link copied.";
			return Task.CompletedTask;
		});
		copyButton.IsEnabled = preview.CanCopy;
		actions.Children.Add(copyButton);
		save = Button("Save PNG…", SaveAsync);
		save.IsEnabled = false;
		actions.Children.Add(save);
		confirmation.Checked += delegate { UpdateActions(); };
		// Unchecking discards the shown code and bumps the revision, so a generation or save
		// already running cannot publish its result afterwards.
		confirmation.Unchecked += delegate { ++operationRevision; png = null; modules = 0; qrImage.Source = null; UpdateActions(); };
		actions.Children.Add(Button("Close", () => { Close(); return Task.CompletedTask; }));
		content.Children.Add(actions);
		Content = new ScrollViewer { Content = content,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		NativeToolAccessibility.Attach(this, content, qrImage);
		PreviewKeyDown += delegate(object _, KeyEventArgs e)
		{ if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
		DpiChanged += delegate { UpdateQrSize(); };
		SizeChanged += delegate { UpdateQrSize(); };
		// Setting closed makes UpdateActions and IsOperationCurrent stop reacting to this window.
		Closed += delegate
		{ closed = true; ++operationRevision; lifetime.Cancel(); png = null; qrImage.Source = null; };
		Loaded += async delegate
		{ if (preview.Error is null && !preview.RequiresConfirmation) await GenerateAsync(); };
	}

	private async Task GenerateAsync()
	{
		// Only one generation or save runs at a time, so a click while busy does nothing.
		if (generating || saving) return;
		if (closed || !stillCurrent()) { Close(); return; }
		// The confirmation state is read once here and passed to GeneratePng, so the encoder sees
		// its value at click time.
		bool confirmed = confirmation.IsChecked == true;
		if (preview.RequiresConfirmation && !confirmed) return;
		long revision = ++operationRevision;
		generating = true; png = null; modules = 0; qrImage.Source = null; UpdateActions();
		status.Text = "Preparing local QR code…";
		try
		{
			byte[] bytes = await Task.Run(
				() => PhoneHandoffService.GeneratePng(preview, confirmed),
				lifetime.Token);
			// If the user unchecked, closed the window or started a newer generation while the
			// encoder ran, this result is stale and is discarded.
			if (!IsOperationCurrent(revision)) return;
			using MemoryStream stream = new MemoryStream(bytes, writable: false);
			BitmapImage image = new BitmapImage();
			// OnLoad reads the whole stream during EndInit, so the stream can be disposed when the
			// block ends. Freeze makes the image immutable.
			image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = stream; image.EndInit(); image.Freeze();
			// For example, a 132-pixel-wide bitmap gives 132 / 4 = 33 modules.
			png = bytes; modules = image.PixelWidth / 4; qrImage.Source = image;
			UpdateQrSize();
			status.Text = "Scan this code with your phone camera. It works without a Lorrolix account.";
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or QRCoder.Exceptions.DataTooLongException)
		{
			if (IsOperationCurrent(revision)) status.Text = "Could not generate this QR code. Copy the link instead. " + ex.Message;
		}
		finally
		{
			generating = false; UpdateActions();
		}
	}

	/// <summary>
	/// Called when the shared tab's address changes. The code shows one exact page, so once the tab
	/// has moved to another document the window closes rather than show a stale link.
	/// </summary>
	internal void RefreshPreview(string address)
	{
		if (!closed && !stillCurrent()) Close();
	}

	/// <summary>Drops the generated code and stops work still running for it; called once the window has closed.</summary>
	internal void DisposeCapture()
	{
		++operationRevision; png = null; modules = 0; qrImage.Source = null;
		lifetime.Cancel();
	}

	private bool IsOperationCurrent(long revision)
	{
		// An operation counts only if the window is open, nothing has bumped the revision since it
		// started, the page is still current, and any required confirmation is still checked.
		if (closed || revision != operationRevision || !stillCurrent()) return false;
		return !preview.RequiresConfirmation || confirmation.IsChecked == true;
	}

	private void UpdateActions()
	{
		if (closed) return;
		// Both actions are blocked while either one is running or while a required confirmation is
		// unchecked. Save also needs a finished image.
		bool allowed = !generating && !saving && (!preview.RequiresConfirmation || confirmation.IsChecked == true);
		generate.IsEnabled = allowed && preview.Error is null;
		save.IsEnabled = allowed && png is not null;
	}

	private void UpdateQrSize()
	{
		if (modules <= 0) return;
		double deviceScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
		// Example: at 150% scale with ActualWidth 470, the target is min(320, max(180, 400)) = 320
		// units, or 480 device pixels. With 33 modules each gets floor(480 / 33) = 14 pixels, so
		// the side is 33 × 14 / 1.5 = 308 units.
		double device = Math.Min(320, Math.Max(180, ActualWidth - 70)) * deviceScale;
		// The QR bitmap's natural pixels map 1:1 to device pixels. Use only
		// whole device pixels per module; the border provides the quiet zone.
		double deviceModuleSize = Math.Max(1, Math.Floor(device / modules));
		double side = modules * deviceModuleSize / deviceScale;
		qrImage.Width = qrImage.Height = side;
	}

	private async Task SaveAsync()
	{
		// Saves only the image currently shown. The bytes and revision are captured so later
		// checks can tell whether the image was replaced while the dialog or the write was
		// pending.
		if (generating || saving || png is null || !IsOperationCurrent(operationRevision)) return;
		byte[] bytes = png;
		long revision = operationRevision;
		saving = true; UpdateActions();
		string? temporary = null;
		try
		{
			SaveFileDialog dialog = new SaveFileDialog
			{
				Title = "Save page QR code", Filter = "PNG image (*.png)|*.png",
				FileName = "lorrolix-page-qr.png", DefaultExt = ".png", AddExtension = true,
				OverwritePrompt = true
			};
			// The modal dialog can stay open for a while, so the revision, page and image are
			// checked again after it closes.
			if (dialog.ShowDialog(this) != true || !IsOperationCurrent(revision) || !ReferenceEquals(png, bytes)) return;
			string destination = Path.GetFullPath(dialog.FileName);
			// A unique sibling name keeps the temporary file beside the destination. CreateNew
			// refuses to reuse a file that already exists.
			string temporaryPath = destination + ".lorrolix-" + Guid.NewGuid().ToString("N") + ".tmp";
			temporary = temporaryPath;
			await Task.Run(() =>
			{
				using (FileStream output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				{
					output.Write(bytes, 0, bytes.Length);
					// Flush(true) pushes the bytes to disk before the move, so the destination is
					// only replaced by a complete image.
					output.Flush(true);
				}
			}, lifetime.Token);
			if (!IsOperationCurrent(revision) || !ReferenceEquals(png, bytes)) return;
			// Overwriting is allowed because the dialog has already prompted before replacing an
			// existing file.
			File.Move(temporaryPath, destination, overwrite: true);
			status.Text = "QR image saved.";
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			if (IsOperationCurrent(revision)) status.Text = "Could not save the image. " + ex.Message;
		}
		finally
		{
			// After a successful move the temporary path no longer exists. Otherwise a leftover
			// file is removed, and cleanup errors are ignored so the busy flags are still reset.
			try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); }
			catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { }
			saving = false; UpdateActions();
		}
	}

	private TextBlock Label(string text, double size = 13)
	{
		TextBlock result = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 12) };
		result.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
		return result;
	}

	private Button Button(string text, Func<Task> action)
	{
		Button result = new Button { Content = text, Margin = new Thickness(0, 0, 8, 6),
			Style = (Style)FindResource("BookmarkDialogButton") };
		AutomationProperties.SetName(result, text);
		result.Click += async delegate
		{
			// Every button click goes through here. Cancellation is silent, and any other failure
			// is shown in the status while the window is loaded and is written to the crash log.
			try { await action(); }
			catch (OperationCanceledException) { }
			catch (Exception ex) { if (IsLoaded) status.Text = "That action could not finish. " + ex.Message; CrashLog.Write(text + " failed", ex); }
		};
		return result;
	}
}
