/*
 * Copies a baseline AppearanceOptions record, then overwrites each property whose name is a
 * dictionary key with a value read from its WPF control, leaving other properties as in the
 * baseline.
 */
namespace Lorrolix.Shell;

/// <summary>
/// Applies the known appearance controls onto an existing settings baseline.
/// This preserves values that are not exposed by controls.
/// </summary>
internal static class AppearanceControlValues
{
    internal static AppearanceOptions Read(AppearanceOptions baseline, IReadOnlyDictionary<string, System.Windows.Controls.Control> controls)
    {
        // The empty with-expression makes a copy, so the caller's baseline is never modified.
        var options = baseline with { };
        foreach (var item in controls)
        {
            var name = item.Key;
            var control = item.Value;
            // Keys must match a public property name exactly, or the whole read fails.
            var property = typeof(AppearanceOptions).GetProperty(name)
                ?? throw new ArgumentException("Unknown appearance control: " + name);

            // For example, a combo item "12" becomes int 12 for int properties, and text " abc "
            // becomes "ABC".
            object value = control switch
            {
                System.Windows.Controls.ComboBox combo => property.PropertyType == typeof(int)
                    ? int.Parse(Convert.ToString(combo.SelectedItem, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture)
                    : Convert.ToString(combo.SelectedItem, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                System.Windows.Controls.CheckBox check => check.IsChecked ?? false,
                System.Windows.Controls.Slider slider => slider.Value,
                System.Windows.Controls.TextBox text => text.Text.Trim().ToUpperInvariant(),
                _ => throw new ArgumentException("Unsupported appearance control: " + name)
            };

            // The value's type must suit the property, or reflection throws.
            property.SetValue(options, value);
        }

        return options;
    }
}
