/*
 * Starts the installer either with its window or as a silent install, choosing the start screen
 * and language from named arguments. Packaged builds hold a single-instance mutex and go silent on
 * /S. Unpackaged builds also accept intro-at and window-at for timing and placement. The silent
 * path shuts the application down itself with the install's exit code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace QuaraVik
{
  public partial class App : Application
  {
    /// <summary>
    /// Held from startup until OnExit disposes it.
    /// </summary>
    System.Threading.Mutex _single;
    public static double? IntroAt { get; private set; }
    public static string StartScreen { get; private set; } = "welcome";

    protected override void OnStartup( StartupEventArgs e )
    {
      StartupArgs args = new StartupArgs { e = e };
      StartScreen = arg(args, "screen") ?? "welcome";
      Strings.Use( arg(args, "lang") ?? Strings.FromWindows() );
      if ( SetupEngine.IsPackaged )
      {
        /* One installer at a time: a second launch exits at once. */
        _single = new System.Threading.Mutex( true, @"Local\QuaraVikWindow", out bool first );
        // A second launch exits with code 1 before any window exists.
        if ( !first ) { Shutdown(1); return; }
        /* /S means a silent install. */
        if ( args.e.Args.Any( a => string.Equals( a, "/S", StringComparison.OrdinalIgnoreCase ) ) )
        {
          // Returning before base.OnStartup creates no window; RunSilent calls Shutdown itself
          // once its awaits finish.
          RunSilent(args.e.Args);
          return;
        }
      }
      double introAt;
      // Parsed with the invariant culture, so "2.5" gives 2.5 whatever the Windows locale.
      if ( !SetupEngine.IsPackaged && double.TryParse( arg(args, "intro-at"),
          NumberStyles.Float, CultureInfo.InvariantCulture, out introAt ) )
        IntroAt = introAt;
      base.OnStartup(args.e);
      MainWindow = new MainWindow();
      // Expects "left,top" such as "100,200"; any other number of parts leaves the default
      // placement.
      string[] at = SetupEngine.IsPackaged ? null : arg(args, "window-at")?.Split(',');
      if ( at != null && at.Length == 2 &&
          double.TryParse( at[0], out double left ) && double.TryParse( at[1], out double top ) )
      {
        MainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        MainWindow.Left = left;
        MainWindow.Top = top;
      }
      // The window is not activated when IntroAt is set.
      if ( IntroAt != null ) MainWindow.ShowActivated = false;
      MainWindow.Show();
    }

    /* Silent install: the same transaction as the window, without one. */
    private async void RunSilent( string[] args )
    {
      // Starts at 1, so a rejected folder or an exception ends with exit code 1.
      int code = 1;
      try
      {
        using ( var engine = new SetupEngine() )
        {
          var existing = engine.ReadExistingInstall();
          string folder = existing.Item1;
          foreach ( string a in args )
            if ( a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase) && a.Length > 3 )
              folder = a.Substring(3);
          if ( SetupEngine.CheckFolderText( folder, out string checkedFolder ) == null )
          {
            // An update keeps the options of the install it replaces.
            existing = engine.ReadExistingInstall( checkedFolder );
            await engine.PrepareAsync();
            code = ( await engine.InstallAsync( checkedFolder, existing.Item2, existing.Item3 ) ).ExitCode;
          }
        }
      }
      catch ( Exception )
      {
        code = 1;
      }
      Shutdown(code);
    }

    protected override void OnExit( ExitEventArgs e )
    {
      _single?.Dispose();
      base.OnExit(e);
    }

    /* A value supplied as "-name=value" or "/name=value", whichever came last. */
    struct StartupArgs { public StartupEventArgs e; }
    /// <summary>
    /// Splitting at the first '=' only keeps "a=b=c" as name "a" with value "b=c"; arguments
    /// without '=' are skipped.
    /// </summary>
    static string arg( StartupArgs a, string name ) => a.e.Args
      .Select( b => b.Split(new[]{'='}, 2) )
      .Where( p => p.Length == 2 && p[0].TrimStart('-', '/').Equals(name, StringComparison.OrdinalIgnoreCase) )
      .Select( p => p[1] ).LastOrDefault();
  }
}
