/*
 * Evaluates a typed arithmetic expression to a double by recursive descent over one string cursor.
 * TryCalculate rejects empty or overlong input, runs a fresh Parser, and turns FormatException or
 * ArithmeticException into an error message. Precedence runs from Expression (+, -) through Term
 * (*, /, mod, of), Unary (signs and ^), and Postfix (% and !) down to Atom (parentheses,
 * constants, functions, numbers). Operators and function calls share an operation counter capped
 * at 256, and each Unary call raises a depth counter capped at 32, so oversized input fails with a
 * message instead of recursing deeply. Results are passed through Finite, which turns NaN or
 * infinity into an ArithmeticException.
 */
using System;
using System.Globalization;

namespace Lorrolix.Shell;

/// <summary>
/// Lorrolix's small always-available calculator: decimal arithmetic, powers, square
/// roots, percentages and selected trigonometric operations, with no reflection,
/// scripting or network entry point.
/// </summary>
internal static class CalculatorEngine
{
    /// <summary>
    /// On failure, value stays 0 and error holds a message. Only FormatException and
    /// ArithmeticException are caught here; any other exception reaches the caller.
    /// </summary>
    internal static bool TryCalculate(string expression, bool degrees, out double value, out string error)
    {
        value = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(expression) || expression.Length > 1024)
        {
            error = "Enter an expression of up to 1,024 characters.";
            return false;
        }
        try
        {
            value = new Parser(expression, degrees).Parse();
            return true;
        }
        catch (Exception exception) when (exception is FormatException or ArithmeticException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The zero test turns negative zero into plain zero so it never prints as "-0". G14 trims
    /// binary noise: 0.1+0.2 gives 0.30000000000000004, which prints as "0.3".
    /// </summary>
    internal static string Format(double value) =>
        (value == 0 ? 0 : value).ToString("G14", CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds mutable per-expression state, so each call to TryCalculate builds a new instance.
    /// </summary>
    private sealed class Parser(string input, bool degrees)
    {
        private string text = input;
        private readonly bool useDegrees = degrees;
        /// <summary>
        /// Index of the next unread character; every Take, TakeWord and scan advances it.
        /// </summary>
        private int position;
        private int depth;
        private int operations;

        internal double Parse()
        {
            double result = Expression();
            Space();
            // Text left over after a complete expression is an error. For "2 3", the parse stops
            // after 2 with the cursor on '3'.
            if (position != text.Length)
            {
                throw Syntax();
            }
            return Finite(result);
        }

        private double Expression()
        {
            double value = Term();
            while (true)
            {
                if (Take('+'))
                {
                    Count();
                    value = Finite(value + Term());
                }
                else if (Take('-') || Take('−'))
                {
                    Count();
                    value = Finite(value - Term());
                }
                else
                {
                    return value;
                }
            }
        }

        private double Term()
        {
            double value = Unary();
            while (true)
            {
                // "of" multiplies, so "20% of 50" is 0.2 × 50 = 10.
                if (Take('*') || Take('×') || TakeWord("of"))
                {
                    Count();
                    value = Finite(value * Unary());
                }
                else if (Take('/') || Take('÷'))
                {
                    Count();
                    double divisor = Unary();
                    // Checking for zero here gives a specific message instead of Finite's generic
                    // one for the resulting infinity or NaN.
                    if (divisor == 0)
                    {
                        throw new ArithmeticException("Cannot divide by zero.");
                    }
                    value = Finite(value / divisor);
                }
                else if (TakeWord("mod"))
                {
                    Count();
                    double divisor = Unary();
                    if (divisor == 0)
                    {
                        throw new ArithmeticException("Cannot divide by zero.");
                    }
                    // The C# remainder keeps the sign of the dividend: -7 mod 3 gives -1.
                    value = Finite(value % divisor);
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// The right side of ^ recurses into Unary, so 2^3^2 = 2^9 = 512. A leading minus wraps the
        /// whole power, so -2^2 = -4, while 2^-1 = 0.5. The finally block undoes Enter on every
        /// return or exception. Each parenthesis level also passes through here, which is why
        /// nesting counts toward the depth cap.
        /// </summary>
        private double Unary()
        {
            Enter();
            try
            {
                if (Take('+'))
                {
                    Count();
                    return Unary();
                }
                if (Take('-') || Take('−'))
                {
                    Count();
                    return -Unary();
                }
                double value = Postfix();
                if (Take('^'))
                {
                    Count();
                    value = Finite(Math.Pow(value, Unary()));
                }
                return value;
            }
            finally
            {
                depth--;
            }
        }

        /// <summary>
        /// Postfix operators chain left to right: "5!%" is 120 / 100 = 1.2.
        /// </summary>
        private double Postfix()
        {
            double value = Atom();
            while (true)
            {
                if (Take('%'))
                {
                    Count();
                    value /= 100;
                }
                else if (Take('!'))
                {
                    Count();
                    // 170 is the largest factorial a double can hold. Negative or fractional
                    // values are refused before the loop.
                    if (value < 0 || value > 170 || value != Math.Truncate(value))
                    {
                        throw new ArithmeticException("Factorial needs a whole number from 0 to 170.");
                    }
                    double product = 1;
                    for (int index = 2; index <= (int)value; index++)
                    {
                        product *= index;
                    }
                    value = Finite(product);
                }
                else
                {
                    return value;
                }
            }
        }

        private double Atom()
        {
            if (Take('('))
            {
                double inner = Expression();
                if (!Take(')'))
                {
                    throw Syntax("Close the parenthesis.");
                }
                return inner;
            }
            // One run collects ASCII letters, π and √ together, so "pi", "π", "sqrt" and "√" each
            // become a single name.
            Space();
            int start = position;
            if (position < text.Length && (char.IsAsciiLetter(text[position]) || text[position] == 'π' || text[position] == '√'))
            {
                while (position < text.Length && (char.IsAsciiLetter(text[position]) || text[position] == 'π' || text[position] == '√'))
                {
                    position++;
                }
                string name = text[start..position].ToLowerInvariant();
                if (name is "pi" or "π")
                {
                    return Math.PI;
                }
                if (name == "e")
                {
                    return Math.E;
                }
                // Every name other than pi, π and e must be followed by '(', so "sin 30" is
                // rejected.
                if (!Take('('))
                {
                    throw Syntax("Use function parentheses, for example sin(30).");
                }
                Count();
                double argument = Expression();
                double? secondArgument = null;
                // An optional second argument after a comma is accepted for any name, but only
                // root uses it. Every other function rejects it just below.
                if (Take(','))
                {
                    secondArgument = Expression();
                }
                if (!Take(')'))
                {
                    throw Syntax("Close the function parenthesis.");
                }
                if (name is "root" && secondArgument is double degree)
                {
                    if (degree == 0)
                    {
                        throw new ArithmeticException("Root degree cannot be zero.");
                    }
                    // For a negative argument, Math.Pow with a fractional exponent gives NaN. An
                    // odd whole degree is instead handled through the positive value: root(-8, 3)
                    // = -Pow(8, 1/3) = -2. root(-8, 2) stays NaN and fails in Finite.
                    return Finite(argument < 0 && degree == Math.Truncate(degree) && Math.Abs(degree % 2) == 1
                        ? -Math.Pow(-argument, 1 / degree)
                        : Math.Pow(argument, 1 / degree));
                }
                if (secondArgument is not null)
                {
                    throw Syntax("This function takes one argument.");
                }
                // In degree mode, sin, cos and tan take the argument reduced by 360 and converted
                // to radians, and the inverse functions scale their result back to degrees.
                // sin(180) gives about 1.2e-16, which NoNoise snaps to 0. For tan(90), cos is
                // about 6e-17, under the threshold, so an error is raised.
                double radians = useDegrees ? argument % 360 * Math.PI / 180 : argument;
                double toDegrees = useDegrees ? 180 / Math.PI : 1;
                return Finite(name switch
                {
                    "sin" => NoNoise(Math.Sin(radians)),
                    "cos" => NoNoise(Math.Cos(radians)),
                    "tan" => Math.Abs(Math.Cos(radians)) < 1e-14
                        ? throw new ArithmeticException("Tangent is undefined at this angle.")
                        : NoNoise(Math.Tan(radians)),
                    "asin" => Math.Asin(argument) * toDegrees,
                    "acos" => Math.Acos(argument) * toDegrees,
                    "atan" => Math.Atan(argument) * toDegrees,
                    "sqrt" or "√" => Math.Sqrt(argument),
                    "ln" => Math.Log(argument),
                    "log" => Math.Log10(argument),
                    "exp" => Math.Exp(argument),
                    "abs" => Math.Abs(argument),
                    "floor" => Math.Floor(argument),
                    "ceil" => Math.Ceiling(argument),
                    _ => throw Syntax("Unknown function. Use sin, cos, tan, asin, acos, atan, sqrt, root, log, ln, exp or abs.")
                });
            }
            // Digits and dots are scanned together. The digit count makes a lone "." fail. A
            // string like "1.2.3" passes this scan but fails TryParse below.
            int digits = 0;
            while (position < text.Length && (char.IsAsciiDigit(text[position]) || text[position] == '.'))
            {
                digits += char.IsAsciiDigit(text[position]) ? 1 : 0;
                position++;
            }
            if (digits == 0)
            {
                throw Syntax("A number or function is missing.");
            }
            // An 'e' right after digits is always read as an exponent: "2e3" is 2000, and "2e"
            // asks for exponent digits rather than meaning 2 times e.
            if (position < text.Length && text[position] is 'e' or 'E')
            {
                position++;
                if (position < text.Length && text[position] is '+' or '-')
                {
                    position++;
                }
                int exponentDigits = position;
                while (position < text.Length && char.IsAsciiDigit(text[position]))
                {
                    position++;
                }
                if (position == exponentDigits)
                {
                    throw Syntax("Enter an exponent after e, for example 1e3.");
                }
            }
            // The invariant culture keeps '.' as the decimal separator whatever the user's locale
            // is.
            if (!double.TryParse(text.AsSpan(start, position - start), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value))
            {
                throw Syntax();
            }
            return Finite(value);
        }

        /// <summary>
        /// Values within 1e-14 of zero are treated as exact zeros produced by rounding.
        /// </summary>
        private static double NoNoise(double value) => Math.Abs(value) < 1e-14 ? 0 : value;

        /// <summary>
        /// Leading whitespace is skipped even when the match fails, so the cursor may move past
        /// spaces without consuming a token.
        /// </summary>
        private bool Take(char c)
        {
            Space();
            if (position < text.Length && text[position] == c)
            {
                position++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The match ignores case, and it is refused when a letter follows, so a word such as
        /// "offset" is not split into "of" and "fset".
        /// </summary>
        private bool TakeWord(string word)
        {
            Space();
            if (position + word.Length > text.Length ||
                !text.AsSpan(position, word.Length).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (position + word.Length < text.Length && char.IsAsciiLetter(text[position + word.Length]))
            {
                return false;
            }
            position += word.Length;
            return true;
        }

        private void Space()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        /// <summary>
        /// The 257th counted operator or function call aborts the parse.
        /// </summary>
        private void Count()
        {
            if (++operations > 256)
            {
                throw Syntax("This expression is too complex.");
            }
        }

        private void Enter()
        {
            if (++depth > 32)
            {
                throw Syntax("Use fewer nested operations.");
            }
        }
    }

    /// <summary>
    /// This is the single place where overflow such as 10^400, or NaN such as sqrt(-1), becomes an
    /// ArithmeticException that TryCalculate reports.
    /// </summary>
    private static double Finite(double value)
    {
        if (!double.IsFinite(value))
        {
            throw new ArithmeticException("This calculation has no finite real result.");
        }
        return value;
    }
    /// <summary>
    /// The default message covers general syntax errors. Callers pass specific text where a clearer
    /// hint is possible.
    /// </summary>
    private static FormatException Syntax(string message = "Check the expression and operators.") => new(message);
}
