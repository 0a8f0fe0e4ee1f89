namespace Lorrolix.Shell;

/// <summary>Card numbers: the digits, the Luhn check and the network they belong to.</summary>
internal static class CardNumbers
{
    internal static string Digits(string? text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>12 to 19 digits that pass the Luhn check.</summary>
    internal static bool IsValid(string digits)
    {
        if (digits.Length is < 12 or > 19 || !digits.All(char.IsAsciiDigit)) return false;
        var sum = 0;
        for (var place = 0; place < digits.Length; place++)
        {
            var digit = digits[digits.Length - 1 - place] - '0';
            if (place % 2 == 1 && (digit *= 2) > 9) digit -= 9;
            sum += digit;
        }
        return sum % 10 == 0;
    }

    /// <summary>The network by the number's leading digits; "Card" when none matches.</summary>
    internal static string Brand(string number)
    {
        var digits = Digits(number);
        int Lead(int count) => digits.Length >= count ? int.Parse(digits[..count]) : -1;
        return digits switch
        {
            _ when digits.StartsWith('4') => "Visa",
            _ when Lead(2) is >= 51 and <= 55 || Lead(4) is >= 2221 and <= 2720 => "Mastercard",
            _ when Lead(2) is 34 or 37 => "American Express",
            _ when digits.StartsWith("6011") || digits.StartsWith("65") || Lead(3) is >= 644 and <= 649 => "Discover",
            _ when Lead(4) is >= 3528 and <= 3589 => "JCB",
            _ when Lead(2) is 36 or 38 || Lead(3) is >= 300 and <= 305 => "Diners Club",
            _ when digits.StartsWith("62") => "UnionPay",
            _ when Lead(2) is 50 or (>= 56 and <= 69) => "Maestro",
            _ => "Card",
        };
    }
}
