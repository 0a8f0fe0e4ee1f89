using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>The script that puts a saved card into a payment form.</summary>
internal static class CardPageScripts
{
    /// <summary>
    /// Fills the visible, editable card fields of the page, found by their autocomplete tokens and
    /// then by common names, and returns how many it filled. It does nothing unless the page is
    /// still a secure page of origin. The security code is never filled.
    /// </summary>
    internal static string Fill(string origin, SavedCard card)
    {
        var data = JsonSerializer.Serialize(new
        {
            origin, name = card.Name, number = card.Number, month = card.Month.ToString("00"),
            year = card.Year.ToString(), expiry = card.Month.ToString("00") + "/" + (card.Year % 100).ToString("00"),
        });
        return "(() => { const c = " + data + "; if (location.origin !== c.origin || !window.isSecureContext) return 0; let n = 0;" +
            " const pick = (tokens, names) => [...document.querySelectorAll('input,select')].find(e => !e.disabled && !e.readOnly && e.getClientRects().length > 0 &&" +
            " (tokens.some(t => (e.autocomplete || '').toLowerCase().split(/\\s+/).includes(t)) || names.test((e.name || '') + ' ' + (e.id || ''))));" +
            " const put = (e, value) => { if (!e) return; if (e.tagName === 'SELECT') { const o = [...e.options].find(o => o.value === value || o.value === String(Number(value)) || o.text.trim() === value); if (!o) return; e.value = o.value; } else e.value = value;" +
            " e.dispatchEvent(new Event('input', {bubbles: true})); e.dispatchEvent(new Event('change', {bubbles: true})); n++; };" +
            " put(pick(['cc-name'], /card.?holder|name.?on.?card|cc.?name/i), c.name); put(pick(['cc-number'], /card.?number|cc.?num|cardnumber/i), c.number);" +
            " const both = pick(['cc-exp'], /exp(iry|iration)?.?date|cc.?exp$/i); if (both) put(both, c.expiry); else {" +
            " put(pick(['cc-exp-month'], /exp.?month|cc.?month/i), c.month); put(pick(['cc-exp-year'], /exp.?year|cc.?year/i), c.year); } return n; })()";
    }
}
