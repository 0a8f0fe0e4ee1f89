/*
 * Base for profile tool windows that share one scrolling field panel and a status line, and that
 * close as soon as the main window stops allowing profile features. A 200 ms timer polls that
 * permission while the window is open. Closing marks the window retired and stops the timer. Run
 * and the button helpers turn the listed failures into status text instead of letting them escape.
 */
namespace Lorrolix.Shell;

internal abstract class ProfileExperienceWindow : NativeBookmarkWindow
{
	private readonly MainWindow shell;
	private readonly System.Windows.Threading.DispatcherTimer privacyTimer;
	private bool retired;
	protected readonly System.Windows.Controls.StackPanel Fields = new() { Margin = new System.Windows.Thickness(24) };
	protected readonly System.Windows.Controls.TextBlock Status;

	/// <summary>
	/// False after closing or once the shell withdraws permission. Async handlers check it before
	/// starting and again before writing the status.
	/// </summary>
	protected bool HasCurrentContext => !retired && shell.CanUseProfileExperience;

	protected ProfileExperienceWindow(MainWindow owner, string title) : base(owner, title)
	{
		shell = owner; Width = 590; Height = 550; MinWidth = 420; MinHeight = 360;
		Content = new System.Windows.Controls.ScrollViewer { Content = Fields,
			VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
		Status = Label("", false);
		// The polite live setting lets screen readers announce status changes without
		// interrupting.
		System.Windows.Automation.AutomationProperties.SetLiveSetting(Status,
			System.Windows.Automation.AutomationLiveSetting.Polite);
		NativeToolAccessibility.Attach(this, Fields);
		privacyTimer = new System.Windows.Threading.DispatcherTimer
		{ Interval = System.TimeSpan.FromMilliseconds(200) };
		privacyTimer.Tick += delegate { if (!owner.CanUseProfileExperience) Close(); };
		Closed += delegate { retired = true; privacyTimer.Stop(); };
		privacyTimer.Start();
	}

	protected void Run(System.Action action)
	{
		// Only the listed exception types become a status message. Any other exception propagates.
		try { action(); }
		catch (System.Exception exc) when (exc is System.IO.IOException or System.UnauthorizedAccessException
			or System.Text.Json.JsonException or System.ArgumentException
			or System.InvalidOperationException or System.ComponentModel.Win32Exception
			or System.NotSupportedException)
		{ Status.Text = "Could not complete this action. " + exc.Message; }
	}

	protected System.Windows.Controls.Button MakeButton(string text, System.Action action)
	{
		System.Windows.Controls.Button result = ActionButton(text,
			delegate { Run(action); });
		result.Margin = new System.Windows.Thickness(0, 6, 8, 6); result.MinHeight = 34;
		return result;
	}

	protected System.Windows.Controls.Button MakeAsyncButton(
		string text, System.Func<System.Threading.Tasks.Task> action)
	{
		System.Windows.Controls.Button result = new System.Windows.Controls.Button
		{
			Content = text, Style = (System.Windows.Style)FindResource("BookmarkDialogButton"),
			Margin = new System.Windows.Thickness(0, 6, 8, 6), MinHeight = 34
		};
		result.Click += async delegate
		{
			// A click after retirement or after permission is lost does nothing.
			if (!HasCurrentContext) return;
			try { await action(); }
			catch (System.Exception exc) when (exc is System.IO.IOException or System.UnauthorizedAccessException
				or System.Text.Json.JsonException or System.ArgumentException
				or System.InvalidOperationException or System.NotSupportedException)
			{ if (HasCurrentContext) Status.Text = "Could not complete this action. " + exc.Message; }
		};
		return result;
	}
}
