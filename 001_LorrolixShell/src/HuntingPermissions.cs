using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorrolix.Shell;

// Hunting asks for permission where the request asks for consent: someone else is about
// to do something with the user's signed-in accounts — on their behalf, or against them —
// and the only thing that should stop it is the person it happens to. The person's own
// navigation needs no leave at all.
internal static class HuntingPermissions
{
	// The actions an assistant can ask through.
	internal static readonly string[] Actions = ["read", "scroll", "click", "open", "type", "submit", "risky", "leave"];

	// The 4 levels the user talks about, cumulative: each trusts a little more than the
	// one before, and nothing new is ever sprung on them.
	internal static readonly string[] Levels = ["navigate", "assist", "delegate", "trust"];

	// Where the browser begins, and what "Default" in the assistant means: looking, moving
	// around and opening links.
	internal const string StartLevel = "navigate";

	/// <summary>
	/// Values follow the order of Actions. Any name that is not one of the three listed, including
	/// "navigate" and "custom", gets the starting set. For example, "assist" asks for submit and
	/// risky but allows leave.
	/// </summary>
	internal static Dictionary<string, string> Preset(string level) => level switch
	{
		"assist" => Make("allow", "allow", "allow", "allow", "allow", "ask", "ask", "allow"),
		"delegate" => Make("allow", "allow", "allow", "allow", "allow", "allow", "ask", "allow"),
		"trust" => Make("allow", "allow", "allow", "allow", "allow", "allow", "allow", "allow"),
		_ => Make("allow", "allow", "allow", "allow", "never", "never", "never", "ask"),
	};

	/// <summary>
	/// Zip pairs by position and stops at the shorter list, so the values must come in Actions
	/// order and there must be one per action.
	/// </summary>
	static Dictionary<string, string> Make(params string[] values) =>
		Actions.Zip(values).ToDictionary(pair => pair.First, pair => pair.Second);

	internal static string LevelOf(IReadOnlyDictionary<string, string> choices)
	{
		// A level matches only if every action equals its preset. A missing key reads as null and
		// never matches, and extra keys are ignored.
		return Levels.FirstOrDefault(level => Preset(level).All(item => choices.GetValueOrDefault(item.Key) == item.Value))
			?? "custom";
	}

	// Permission rows written by something else may name an action this version has never
	// heard of. A row vanishes with its action, so anything that settles a level for the
	// user rewrites them first — keeping everything they recognise, asking about what they
	// did not make up.
	internal static Dictionary<string, string> Clean(IReadOnlyDictionary<string, string> choices)
	{
		var start = Preset(StartLevel);

		// Old apps wrote no "leave" row. A level that matches on everything else decides
		// what leaving gets, so behaviour the user already has does not change.
		var older = choices is null || choices.ContainsKey("leave")
			? null
			: Levels.FirstOrDefault(level => Preset(level).All(item => item.Key == "leave" || choices.GetValueOrDefault(item.Key) == item.Value));

		// A null choices gives the starting preset for every action.
		var clean = Actions
			.ToDictionary(
				action => action,
				action => choices?.GetValueOrDefault(action) is "allow" or "ask" or "never"
					? choices[action]
					// A missing "leave" row follows the level the old rows match; anything
					// else unknown falls back to the starting level.
					: action == "leave" && older is not null
						? Preset(older)["leave"]
						: start[action]);

		// "risky" is allowed only when everything else is; otherwise it asks.
		if (clean["risky"] == "allow" && clean.Any(item => item.Value != "allow"))
			clean["risky"] = "ask";

		return clean;
	}

	/// <summary>
	/// The timeout bounds the cost of a long label, and running out of time counts as risky below.
	/// </summary>
	static readonly Regex Risky = new Regex(
		@"\b(buy|pay|purchase|order now|place order|check ?out|subscribe|donate|bid|book now|transfer|withdraw|send|post|publish|tweet|reply|comment|share|delete|remove|discard|erase|reset|cancel|close account|deactivate|unsubscribe|sign ?out|log ?out|confirm|accept|agree|allow|authori[sz]e|grant|approve|install|download|upload|follow|block|report|kupi|plati|naruči|pošalji|objavi|izbriši|obriši|odjavi|potvrdi|prihvati|kaufen|bezahlen|bestellen|senden|löschen|abmelden|bestätigen|akzeptieren|comprar|pagar|enviar|publicar|eliminar|borrar|confirmar|aceptar)\b",
		RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

	// Whether a control's label names something that commits, pays, publishes or removes.
	internal static bool LooksRisky(string label)
	{
		try
		{
			// A null label makes IsMatch throw, and that exception is not caught here.
			return Risky.IsMatch(label);
		}
		catch (RegexMatchTimeoutException)
		{
			// An undecidable control is the one most worth asking about.
			return true;
		}
	}
}
