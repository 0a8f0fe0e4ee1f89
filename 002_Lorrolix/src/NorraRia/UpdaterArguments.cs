/*
 * Turns command-line arguments into flags and values in one left-to-right pass. Unknown arguments
 * are ignored, and a repeated option keeps its last value.
 */
using System.Windows;
namespace NorraRia;
public sealed class UpdaterArguments
{
	public bool Background { get; private set; }
	public bool Relocated { get; private set; }
	public bool Preview { get; private set; }
	public Point? WindowAt { get; private set; }
	public string InstallDirectory { get; private set; }
	public string TestFeed { get; private set; }
	public string TestPackage { get; private set; }

	public static UpdaterArguments Parse(string[] args)
	{
		var result = new UpdaterArguments();
		for (var index = 0; index < args.Length; index++)
		{
			// Next advances the loop index past the value it returns, so that value is never read
			// as a switch; it returns null when no argument follows.
			string Next() => index + 1 < args.Length ? args[++index] : null;
			switch (args[index])
			{
				case "--background": result.Background = true; break;
				case "--relocated": result.Relocated = true; break;
				case "--preview": result.Preview = true; break;
				case "--window-at":
					if (Next() is { } point)
					{
						// A value such as "120,80" becomes Point(120, 80); any other shape leaves
						// WindowAt null, though the value is still consumed.
						var parts = point.Split(',');
						if (parts.Length == 2
							&& double.TryParse(parts[0],
								out var px) && double.TryParse(parts[1],
								out var py))
						{
							result.WindowAt = new Point(px, py);
						}
					}
					break;
				case "--install-dir": result.InstallDirectory = Next(); break;
				case "--test-feed": result.TestFeed = Next(); break;
				case "--test-package": result.TestPackage = Next(); break;
			}
		}
		return result;
	}
}
