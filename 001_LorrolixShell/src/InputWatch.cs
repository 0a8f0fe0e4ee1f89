using System.Runtime.InteropServices;

namespace Lorrolix.Shell;

// Reports keyboard or mouse input, the foreground window changing and top-level windows
// coming, going or restacking. Input is reported only while armed, and only once per arming.
internal static class InputWatch
{
	[StructLayout(LayoutKind.Sequential)]
	struct Msg
	{
		public nint Hwnd;
		public uint Message;
		public nint WParam;
		public nint LParam;
		public uint Time;
		public int X;
		public int Y;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct WndClassEx
	{
		public uint Size;
		public uint Style;
		public WndProc Proc;
		public int ClassExtra;
		public int WindowExtra;
		public nint Instance;
		public nint Icon;
		public nint Cursor;
		public nint Background;
		public string? MenuName;
		public string ClassName;
		public nint SmallIcon;
	}

	struct RawInputDevice
	{
		public ushort UsagePage;
		public ushort Usage;
		public uint Flags;
		public nint Target;
	}

	delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);
	delegate void WinEventProc(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time);

	const uint WmInput = 0x00FF;
	const uint WmListen = 0x8001, WmStopListening = 0x8002;
	const uint RidevRemove = 0x00000001, RidevInputSink = 0x00000100;
	const uint EventSystemForeground = 0x0003, EventSystemMoveSizeEnd = 0x000B;
	const uint EventSystemMinimizeStart = 0x0016, EventSystemMinimizeEnd = 0x0017;
	const uint WinEventOutOfContext = 0x00000000, WinEventSkipOwnThread = 0x0001;
	const uint EventObjectShow = 0x8002, EventObjectHide = 0x8003, EventObjectReorder = 0x8004;
	const uint GaRoot = 2;

	[DllImport("user32.dll")]
	static extern nint GetAncestor(nint hwnd, uint flags);

	[DllImport("user32.dll")]
	static extern nint GetDesktopWindow();

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern ushort RegisterClassEx(ref WndClassEx wc);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern nint CreateWindowEx(uint exStyle, string className, string name, uint style,
		int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

	[DllImport("user32.dll")]
	static extern int GetMessage(out Msg message, nint hwnd, uint min, uint max);

	[DllImport("user32.dll")]
	static extern bool TranslateMessage(ref Msg message);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern nint DispatchMessage(ref Msg message);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

	[DllImport("user32.dll")]
	static extern uint GetRegisteredRawInputDevices([Out] RawInputDevice[]? devices, ref uint count, uint size);

	[DllImport("user32.dll")]
	static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint process, uint thread, uint flags);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	static extern nint GetModuleHandle(string? name);

	static readonly object gate = new();
	static nint window;
	static Thread? thread;
	static volatile bool listening;
	static WndProc? proc;
	static WinEventProc? hook;
	static bool registered;

	// False when another raw input registration in this process keeps the watch from
	// registering its own.
	internal static volatile bool Usable = true;

	internal static event Action? Input;
	internal static event Action<nint>? ForegroundChanged;
	internal static event Action? WindowsChanged;

	// Starts the thread, the window and the hooks once. A failure is logged and the app
	// carries on without the watch.
	internal static void Start()
	{
		lock (gate)
		{
			if (thread is not null)
				return;
			var ready = new ManualResetEventSlim();
			thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Lorrolix input watch" };
			thread.Start();
			// Waits at most 2 seconds for setup. On timeout Start returns anyway, and because
			// thread is already set, later calls do not retry.
			ready.Wait(TimeSpan.FromSeconds(2));
		}
	}

	// Turns reporting on or off without stopping anything; the thread, the window and the
	// hooks stay up.
	internal static void ListenForInput(bool on)
	{
		// Only the flag changes here. The watch thread owns the window and makes the registration
		// change itself. Before the window exists nothing is posted, and Run picks up the flag
		// instead.
		if (listening == on)
			return;
		listening = on;
		var handle = window;
		if (handle != 0)
			PostMessage(handle, on ? WmListen : WmStopListening, 0, 0);
	}

	static void Run(ManualResetEventSlim ready)
	{
		try
		{
			// The static field keeps the delegate alive for as long as the window can call into
			// it. The same goes for hook below.
			proc = WindowProcedure;
			var windowClass = new WndClassEx
			{
				Size = (uint)Marshal.SizeOf<WndClassEx>(),
				Proc = proc,
				Instance = GetModuleHandle(null),
				ClassName = "LorrolixInputWatch",
			};
			RegisterClassEx(ref windowClass);
			// HWND_MESSAGE: a window that belongs to nobody and never appears anywhere.
			window = CreateWindowEx(0, windowClass.ClassName, string.Empty, 0, 0, 0, 0, 0, new nint(-3), 0, windowClass.Instance, 0);

			// Foreground changes and the end of moving or sizing a window.
			hook = WinEvent;
			// SkipOwnThread drops events raised by this thread's own window.
			SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, hook, 0, 0, WinEventOutOfContext | WinEventSkipOwnThread);
			SetWinEventHook(EventSystemMoveSizeEnd, EventSystemMoveSizeEnd, 0, hook, 0, 0, WinEventOutOfContext | WinEventSkipOwnThread);
			// Windows being minimized and restored.
			SetWinEventHook(EventSystemMinimizeStart, EventSystemMinimizeEnd, 0, hook, 0, 0, WinEventOutOfContext | WinEventSkipOwnThread);
			// Any window coming, going, or moving in the stacking order.
			SetWinEventHook(EventObjectShow, EventObjectReorder, 0, hook, 0, 0, WinEventOutOfContext | WinEventSkipOwnThread);

			// Covers arming that happened before the window was created.
			if (listening)
				Register(true);
		}
		catch (Exception ex)
		{
			CrashLog.Write("Input watch unavailable", ex);
		}
		finally
		{
			ready.Set();
		}

		// The pump runs even if setup failed. The out-of-context hook callbacks arrive on this
		// thread only while it pumps.
		while (GetMessage(out var message, 0, 0, 0) > 0)
		{
			TranslateMessage(ref message);
			DispatchMessage(ref message);
		}
	}

	static nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
	{
		switch (message)
		{
			case WmInput:
				// The first report while listening is the user being back; reporting stops
				// until the next arming.
				if (listening)
				{
					// The flag is cleared before anything else, so WM_INPUT messages already
					// queued do not raise Input a second time.
					listening = false;
					Register(false);
					Safe(() => Input?.Invoke());
				}
				else
				{
					// Reports still arriving after listening ended: drop the registration.
					Register(false);
				}
				// WM_INPUT still goes through DefWindowProc.
				break;
			case WmListen:
				// Posted requests can overtake one another, so each acts only if it still agrees
				// with the latest flag.
				if (listening)
					Register(true);
				return 0;
			case WmStopListening:
				if (!listening)
					Register(false);
				return 0;
		}
		return DefWindowProc(hwnd, message, wParam, lParam);
	}

	static void Register(bool on)
	{
		// registered changes only on a successful call, so a failed attempt is tried again on the
		// next arming.
		if (registered == on)
			return;
		// Raw input registration is per process. When something else in this process
		// already holds mouse or keyboard input, the watch stays out of its way.
		if (on && OtherRegistration())
		{
			// Also disarms. A later ListenForInput(true) checks again.
			Usable = false;
			listening = false;
			return;
		}
		Usable = true;
		// Usage page 1, usage 2 is the mouse and usage 6 the keyboard. INPUTSINK reports input
		// even when the app is not in the foreground, and removal requires a zero target.
		var devices = new[]
		{
			new RawInputDevice { UsagePage = 0x01, Usage = 0x02, Flags = on ? RidevInputSink : RidevRemove, Target = on ? window : 0 },
			new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = on ? RidevInputSink : RidevRemove, Target = on ? window : 0 },
		};
		if (RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RawInputDevice>()))
			registered = on;
	}

	static bool OtherRegistration()
	{
		uint count = 0, size = (uint)Marshal.SizeOf<RawInputDevice>();
		// A call with no array only reports the count.
		GetRegisteredRawInputDevices(null, ref count, size);
		if (count == 0)
			return false;
		var devices = new RawInputDevice[count];
		// A failed query counts as taken, so the watch stays out.
		if (GetRegisteredRawInputDevices(devices, ref count, size) == uint.MaxValue)
			return true;
		// Entries aimed at this window are the watch's own.
		return devices.Any(d => d.UsagePage == 0x01 && (d.Usage == 0x02 || d.Usage == 0x06) && d.Target != window);
	}

	/// <summary>
	/// Runs on the watch thread, so subscribers must hand off to the UI thread themselves.
	/// </summary>
	static void WinEvent(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time)
	{
		if (type == EventSystemForeground)
		{
			Safe(() => ForegroundChanged?.Invoke(hwnd));
			return;
		}
		// Only top-level windows showing or hiding count.
		if (type is EventObjectShow or EventObjectHide)
		{
			// idObject 0 is the window itself. Its root ancestor is itself only for a top-level
			// window.
			if (idObject != 0 || hwnd == 0 || GetAncestor(hwnd, GaRoot) != hwnd)
				return;
		}
		// Restacking of top-level windows is reported on the desktop window.
		else if (type == EventObjectReorder)
		{
			if (hwnd != GetDesktopWindow())
				return;
		}
		else if (idObject != 0)
		{
			return;
		}
		Safe(() => WindowsChanged?.Invoke());
	}

	static void Safe(Action action)
	{
		// A throwing handler is logged here instead of escaping into the window procedure or the
		// hook callback.
		try { action(); }
		catch (Exception ex) { CrashLog.Write("Input watch handler failed", ex); }
	}
}
