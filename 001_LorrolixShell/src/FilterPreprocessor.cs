/*
 * Removes conditional blocks from filter-list text, keeping lines only where every enclosing !#if
 * / !#else branch is active; the directive lines themselves are never output. Conditions are
 * parsed by a small recursive-descent evaluator with three-valued logic. Names in enabled are
 * true, names in disabled are false and any other name is unknown. Bad nesting or syntax throws
 * InvalidDataException.
 */
using System.IO;
using System.Text;

namespace Lorrolix.Shell;

internal static class FilterPreprocessor
{
    /// <summary>
    /// Each stack frame holds the outer active state, the !#if result and whether !#else was seen.
    /// Kept lines are copied untrimmed. A bare '!#if' with no space after it is not a directive and
    /// is treated as an ordinary line.
    /// </summary>
    internal static string Apply(string text, string[] enabled, string[] disabled)
    {
        HashSet<string> yes = new(enabled, StringComparer.Ordinal);
        HashSet<string> no = new(disabled, StringComparer.Ordinal);
        Stack<(bool Active, bool? Condition, bool Else)> frames = [];
        bool active = true;
        StringBuilder output = new(text.Length);
        using StringReader reader = new(text);
        while (reader.ReadLine() is { } line)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("!#if ", StringComparison.Ordinal))
            {
                bool? condition = new Expression(trimmed[5..], yes, no).Evaluate();
                frames.Push((active, condition, false));
                // Only false switches the branch off; true and unknown (null) both keep it.
                active = active && condition is not false;
            }
            else if (trimmed == "!#else")
            {
                if (!frames.TryPop(out var frame) || frame.Else) throw new InvalidDataException("Malformed filter conditional.");
                frames.Push((frame.Active, frame.Condition, true));
                // The else branch is active when the outer state is active and the condition was
                // not true, so an unknown condition keeps both branches; a second !#else in one
                // frame throws.
                active = frame.Active && frame.Condition != true;
            }
            else if (trimmed == "!#endif")
            {
                if (!frames.TryPop(out var frame)) throw new InvalidDataException("Unmatched filter conditional.");
                active = frame.Active;
            }
            else if (active) output.AppendLine(line);
        }
        if (frames.Count != 0) throw new InvalidDataException("Unclosed filter conditional.");
        return output.ToString();
    }

    /// <summary>
    /// Precedence runs ! and parentheses, then &amp;&amp;, then ||. A name in both enabled and
    /// disabled counts as true, because enabled is checked first. Text left after a full parse
    /// makes Evaluate throw.
    /// </summary>
    private sealed class Expression(string expression, HashSet<string> yes, HashSet<string> no)
    {
        private string text = expression;
        private HashSet<string> options = yes;
        private HashSet<string> absent = no;
        private int position;
        internal bool? Evaluate()
        {
            bool? value = Or();
            Skip();
            if (position != text.Length) throw new InvalidDataException("Unsupported filter condition syntax.");
            return value;
        }

        private bool? Or()
        {
            bool? value = And();
            while (Take("||"))
            {
                bool? right = And();
                // For example, true || null is true, false || null stays null, and false || false
                // is false.
                value = value == true || right == true ? true : value == false && right == false ? false : null;
            }
            return value;
        }

        private bool? And()
        {
            bool? value = Atom();
            while (Take("&&"))
            {
                bool? right = Atom();
                value = value == false || right == false ? false : value == true && right == true ? true : null;
            }
            return value;
        }

        private bool? Atom()
        {
            if (Take("!"))
            {
                bool? inner = Atom();
                return inner is null ? null : !inner;
            }
            if (Take("("))
            {
                bool? inner = Or();
                if (!Take(")")) throw new InvalidDataException("Unclosed filter condition.");
                return inner;
            }
            Skip();
            int start = position;
            while (position < text.Length && (char.IsAsciiLetterOrDigit(text[position]) || text[position] == '_')) position++;
            if (position == start) throw new InvalidDataException("Missing filter condition.");
            string variable = text[start..position];
            return options.Contains(variable) ? true : absent.Contains(variable) ? false : null;
        }

        private bool Take(string token)
        {
            Skip();
            if (!text.AsSpan(position).StartsWith(token, StringComparison.Ordinal)) return false;
            position += token.Length;
            return true;
        }

        private void Skip() { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
    }
}
