/*
 * Builds a WPF calculator window whose whole layout is assembled in the constructor: mode buttons,
 * an expression box, a result box that shrinks to fit, scientific keys, a four-column keypad and a
 * history list. Keypad and scientific keys edit the expression text through Press, Insert and
 * Wrap. Evaluate passes that text and the angle mode to CalculatorEngine, then shows and records
 * the result. The justEvaluated flag is state shared by these methods: a successful evaluation
 * sets it so the next operator continues from the result, and any edit, click or caret move clears
 * it. Two records follow, for a saved payment card and for an entry in a list of unlock ways.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;

namespace Lorrolix.Shell;

/// <summary>Readable calculator: input length and history are bounded, and results stay nonmodal.</summary>
internal sealed class CalculatorWindow : EverydayToolWindow
{
    readonly TextBox expression;
    readonly TextBox result;
    readonly TextBlock status;
    readonly System.Windows.Controls.WrapPanel science;
    readonly System.Windows.Controls.ListBox history;
    /// <summary>
    /// History records in the form "expression = result", newest first, capped at 50 by Evaluate
    /// and held only in memory for this window.
    /// </summary>
    readonly ObservableCollection<string> entries = [];
    bool degrees = true;
    /// <summary>
    /// True only between a successful Evaluate and the next edit, click, caret move or key press in
    /// the expression.
    /// </summary>
    bool justEvaluated;

    internal CalculatorWindow(Window owner) : base(owner, "Calculator", 400, 780)
    {
        MinWidth = 360; MinHeight = 480;
        var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new System.Windows.Controls.StackPanel();
        scroll.Content = stack;
        Body.Children.Add(scroll);
        stack.Children.Add(Label("Calculator", true));

        var mode = new System.Windows.Controls.WrapPanel();
        var standard = Named(new RadioButton { Content = "Standard", IsChecked = true, GroupName = "CalculatorMode" }, "CalculatorStandard");
        var scientific = Named(new RadioButton { Content = "Scientific", GroupName = "CalculatorMode" }, "CalculatorScientific");
        var angle = Named(ActionButton("DEG", ToggleAngle), "CalculatorAngle");
        angle.ToolTip = "Switch degrees / radians";
        standard.VerticalAlignment = scientific.VerticalAlignment = angle.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        standard.Margin = scientific.Margin = angle.Margin = new Thickness(0, 4, 14, 8);
        mode.Children.Add(standard); mode.Children.Add(scientific); mode.Children.Add(angle);
        stack.Children.Add(mode);

        expression = Named(Input("Calculator expression", 1024), "CalculatorExpression");
        expression.FontSize = 20; expression.MinHeight = 55; expression.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(expression);
        // Every text change clears the flag, including changes made by code. Evaluate only writes
        // the result box, so the flag survives until the expression is next edited.
        expression.TextChanged += (_, _) => justEvaluated = false;
        expression.PreviewTextInput += (_, e) =>
        {
            if (justEvaluated)
            {
                // Typing continues from the result only when the caret is at the end with no
                // selection. For example, after "2+3" gives 5, typing "×" first replaces the text
                // with "(5)" and the box then appends the character, while typing "7" empties the
                // text and starts again.
                if (expression.SelectionLength == 0 && expression.CaretIndex == expression.Text.Length)
                    PrepareAfterResult(e.Text);
                else justEvaluated = false;
            }
        };
        expression.PreviewMouseDown += (_, _) => justEvaluated = false;
        result = Named(Input("Calculation result", 128), "CalculatorResult");
        result.IsReadOnly = true; result.FontSize = 32; result.FontWeight = FontWeights.SemiBold;
        result.Text = "0";
        result.BorderThickness = new Thickness(0);
        result.Background = Brushes.Transparent;
        result.TextAlignment = TextAlignment.Right;
        // DownOnly scales a long result down to fit the width but never enlarges a short one.
        var resultFit = new Viewbox { Child = result, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(new Grid { MinHeight = 74, Children = { resultFit } });
        status = Named(Label("Enter an expression, then press Enter. Use . for decimals.", false), "CalculatorStatus");
        status.MinHeight = 24; stack.Children.Add(status);

        science = Named(new System.Windows.Controls.WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 7) }, "CalculatorScientificKeys");
        string[] keys = ["sin(", "cos(", "tan(", "asin(", "acos(", "atan(", "ln(", "log(", "exp(", "abs(", "root(", "^", "!", "pi", "e", "(", ")", ","];
        foreach (var token in keys)
        {
            // Labels drop the trailing parenthesis, so "sin(" shows as "sin", but the full token
            // is inserted.
            var scientificKey = ActionButton(token.Length > 1 ? token.TrimEnd('(') : token, () => Insert(token));
            scientificKey.MinWidth = 58;
            if (token == "root(") scientificKey.ToolTip = "root(value, degree), for example root(27,3)";
            science.Children.Add(scientificKey);
        }
        double scientificExtra = 0;
        scientific.Checked += (_, _) =>
        {
            science.Visibility = Visibility.Visible;
            if (WindowState != WindowState.Normal) return;
            // The window grows only in the Normal state and stays within the work area. The added
            // height is remembered so Standard mode can take it back: 780 tall in a 1040 work area
            // gives 970 and an extra of 190, while a 900 work area gives 900 and an extra of 120.
            var grown = Math.Min(ActualHeight + 190, SystemParameters.WorkArea.Height);
            scientificExtra = Math.Max(0, grown - ActualHeight);
            Height = grown;
            // If the taller window would pass the bottom of the work area, it moves up, but never
            // above the top.
            if (Top + Height > SystemParameters.WorkArea.Bottom) Top = Math.Max(SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Bottom - Height);
        };
        standard.Checked += (_, _) =>
        {
            science.Visibility = Visibility.Collapsed;
            // Shrinks by exactly the remembered amount, never below MinHeight. The amount is reset
            // even when the window isn't Normal and so keeps its height.
            if (WindowState == WindowState.Normal && scientificExtra > 0) Height = Math.Max(MinHeight, ActualHeight - scientificExtra);
            scientificExtra = 0;
        };
        stack.Children.Add(science);

        var pad = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        // Tokens with no case of their own in Press, such as digits, "%", "÷", "×", "−", "+" and
        // ".", are inserted as typed.
        string[] tokens = ["%", "CE", "C", "⌫", "1/x", "x²", "√", "÷", "7", "8", "9", "×", "4", "5", "6", "−", "1", "2", "3", "+", "±", "0", ".", "="];
        foreach (var token in tokens)
        {
            var key = ActionButton(token, () => Press(token));
            key.Height = 40; key.FontSize = 18;
            if (token == "=") Named(key, "CalculatorEquals").Tag = "primary";
            pad.Children.Add(key);
        }
        stack.Children.Add(pad);

        var tools = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Named(ActionButton("Copy result", Copy), "CalculatorCopy"));
        tools.Children.Add(Named(ActionButton("Clear history", () => entries.Clear()), "CalculatorClearHistory"));
        stack.Children.Add(tools);
        stack.Children.Add(Label("History · this window only · double-click to reuse", false));
        history = Named(new System.Windows.Controls.ListBox { ItemsSource = entries, MinHeight = 60, MaxHeight = 130 }, "CalculatorHistory");
        history.MouseDoubleClick += (_, _) =>
        {
            if (history.SelectedItem is string entry)
            {
                // Strips everything from the last " = ", which Evaluate always writes into a
                // record, leaving the expression ready to edit.
                expression.Text = entry[..entry.LastIndexOf(" = ", StringComparison.Ordinal)];
                expression.CaretIndex = expression.Text.Length; expression.Focus();
            }
        };
        stack.Children.Add(history);

        PreviewKeyDown += (_, e) =>
        {
            // Caret-moving and deleting keys mean the user is editing the old expression, so the
            // next character must not replace it.
            if (expression.IsKeyboardFocusWithin && (e.Key is Key.Back or Key.End or Key.Home or Key.Left or Key.Right or Key.Delete))
                justEvaluated = false;
            // Enter is handled at window level, so it evaluates wherever focus is. Ctrl+Delete
            // clears both the expression and the result.
            if (e.Key == Key.Enter) { Evaluate(); e.Handled = true; }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            { expression.Clear(); result.Text = "0"; e.Handled = true; }
        };
        Loaded += (_, _) => expression.Focus();
    }

    void Press(string token)
    {
        // "+" is passed only so that PrepareAfterResult keeps the result in parentheses. After a
        // result of 4, "√" then gives "sqrt((4))".
        if (token is "1/x" or "x²" or "√" or "±") PrepareAfterResult("+");
        if (token is "C" or "CE" or "⌫") justEvaluated = false;
        switch (token)
        {
            case "=": Evaluate(); break;
            case "C": expression.Clear(); result.Text = "0"; status.Text = "Cleared."; break;
            // Removes the last number, with any exponent, or the last name, together with a
            // trailing "%" or "!" and surrounding spaces. "12+3.5e2%" becomes "12+" and "2*pi"
            // becomes "2*". Text ending in ")" matches nothing and stays unchanged.
            case "CE": expression.Text = Regex.Replace(expression.Text, @"(?:[\d.]+(?:[eE][+\-]?\d+)?|[A-Za-zπ]+)\s*[%!]?\s*$", ""); expression.CaretIndex = expression.Text.Length; break;
            case "⌫":
                // Deletes the selection if there is one, otherwise the single character before the
                // caret. At position 0 nothing happens.
                if (expression.SelectionLength > 0) expression.SelectedText = "";
                else if (expression.CaretIndex > 0)
                {
                    var caret = expression.CaretIndex;
                    expression.Text = expression.Text.Remove(caret - 1, 1);
                    expression.CaretIndex = caret - 1;
                }
                break;
            case "1/x": Wrap("1/(", ")"); break;
            case "x²": Wrap("(", ")^2"); break;
            // An empty expression gets an open "sqrt(" to type into. Otherwise the whole
            // expression is wrapped.
            case "√": if (expression.Text.Length == 0) Insert("sqrt("); else Wrap("sqrt(", ")"); break;
            case "±": Wrap("-(", ")"); break;
            default: Insert(token); break;
        }
        expression.Focus();
    }

    void Wrap(string prefix, string suffix)
    {
        // Wraps the entire expression, and an empty one becomes "0": "x²" on empty text gives
        // "(0)^2".
        expression.Text = prefix + (expression.Text.Length == 0 ? "0" : expression.Text) + suffix;
        expression.CaretIndex = expression.Text.Length;
    }

    void PrepareAfterResult(string token)
    {
        if (!justEvaluated) return;
        justEvaluated = false;
        // An operator token keeps the result in parentheses so the operator applies to all of it.
        // A result of -3 followed by "^" gives "(-3)" before the "^". Any other token starts from
        // empty text.
        expression.Text = token.Length == 1 && "+−-×*÷/^!%".Contains(token, StringComparison.Ordinal) ? "(" + result.Text + ")" : "";
        expression.CaretIndex = expression.Text.Length;
    }

    void Insert(string token)
    {
        PrepareAfterResult(token);
        // Selected text counts as replaced. An insert that would pass 1024 characters, the
        // expression box's limit, is dropped silently.
        if (expression.Text.Length - expression.SelectionLength + token.Length > 1024) return;
        // The start is read before replacing the selection so the caret lands just after the
        // inserted token.
        var caret = expression.SelectionStart;
        expression.SelectedText = token; expression.CaretIndex = caret + token.Length; expression.Focus();
    }

    void Evaluate()
    {
        // On failure the result is blanked, the engine's message is shown in salmon, and
        // continuing from a result is turned off.
        if (!CalculatorEngine.TryCalculate(expression.Text, degrees, out var value, out var error))
        { result.Text = ""; justEvaluated = false; status.Text = error; status.Foreground = Brushes.Salmon; return; }
        result.Text = CalculatorEngine.Format(value);
        justEvaluated = true;
        status.Text = degrees ? "Result · DEG" : "Result · RAD";
        status.Foreground = Muted;
        string record = expression.Text.Trim() + " = " + result.Text;
        // Only a repeat of the newest record is skipped; older duplicates stay in the list.
        if (entries.Count == 0 || entries[0] != record) entries.Insert(0, record);
        while (entries.Count > 50) entries.RemoveAt(entries.Count - 1);
    }

    void Copy()
    {
        // The clipboard can be held by another process, and SetText then throws ExternalException,
        // which is reported instead of thrown.
        try { Clipboard.SetText(result.Text); status.Text = "Result copied."; }
        catch (System.Runtime.InteropServices.ExternalException) { status.Text = "The clipboard is busy. Select the result and try again."; }
    }

    void ToggleAngle()
    {
        degrees = !degrees;
        ((System.Windows.Controls.ContentControl)FindName("CalculatorAngle")!).Content = degrees ? "DEG" : "RAD";
        status.Text = degrees ? "Trigonometry uses degrees." : "Trigonometry uses radians.";
    }
}

/// <summary>A saved payment card. Number and expiry are as the person typed them; nothing guesses on their behalf.</summary>
internal sealed record SavedCard(string Id, string Label, string Name, string Number, int Month, int Year)
{
    /// <summary>The last four digits, for a label that can't be mistaken for the whole number.</summary>
    internal string Last4 => Number.Length < 4 ? Number : Number[^4..];

    /// <summary>The card network, from the number.</summary>
    internal string Brand => CardNumbers.Brand(Number);
}

/// <summary>An unlock way on the list, named only by what it is and when it was added.</summary>
internal sealed record UnlockWay(string Id, string Kind, string Title, DateTimeOffset Added);
