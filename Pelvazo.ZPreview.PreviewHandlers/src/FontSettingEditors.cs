/*
 * Builds the font family, size and style editors of a settings page from the stored values, and
 * wires each one to its setter. The starting selection and value are set before the change
 * handlers are attached. As a result, building the editors calls no setter, and only later changes
 * by the user do.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// The font family, size and style editors of a settings page; each writes the user's pick
/// straight through its setter.
/// </summary>
internal static class FontSettingEditors
{
    public static (ComboBox Family, NumericUpDown Size, ComboBox Style) Create(
        string fontFamily,
        float fontSizeInPoints,
        string fontStyle,
        Action<string> setFontFamily,
        Action<float> setFontSizeInPoints,
        Action<string> setFontStyle)
    {
        var fontFamilyComboBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Only families that have a Regular style are listed. They are sorted by name, ignoring
        // case in the current culture, and the combo box items are the family names.
        var fontFamilies = FontFamily.Families
            .Where(family => family.IsStyleAvailable(FontStyle.Regular))
            .OrderBy(family => family.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(family => family.Name)
            .ToArray();
        fontFamilyComboBox.Items.AddRange(fontFamilies.Cast<object>().ToArray());
        // The stored name is matched ignoring case. A name that is not in the list, including a
        // family without a Regular style, leaves nothing selected until the user picks one.
        fontFamilyComboBox.SelectedItem = fontFamilies.FirstOrDefault(name => string.Equals(name, fontFamily, StringComparison.OrdinalIgnoreCase));
        fontFamilyComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (fontFamilyComboBox.SelectedItem is string selectedFamily)
            {
                setFontFamily(selectedFamily);
            }
        };

        // Minimum and Maximum are set before Value in this initializer. A stored size outside 6 to
        // 32 points makes the Value setter throw.
        var fontSizeNumericUpDown = new NumericUpDown
        {
            Dock = DockStyle.Left,
            DecimalPlaces = 1,
            Minimum = 6M,
            Maximum = 32M,
            Value = (decimal)fontSizeInPoints
        };
        fontSizeNumericUpDown.ValueChanged += (_, _) => setFontSizeInPoints((float)fontSizeNumericUpDown.Value);

        var fontStyleComboBox = new ComboBox
        {
            Dock = DockStyle.Left,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        fontStyleComboBox.Items.AddRange(Enum.GetNames<FontStyle>().Cast<object>().ToArray());
        // A stored style that matches no single FontStyle name, such as "Bold, Italic", selects
        // "Regular".
        fontStyleComboBox.SelectedItem = Enum.GetNames<FontStyle>().FirstOrDefault(name => string.Equals(name, fontStyle, StringComparison.OrdinalIgnoreCase))
                                         ?? nameof(FontStyle.Regular);
        fontStyleComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (fontStyleComboBox.SelectedItem is string selectedStyle)
            {
                setFontStyle(selectedStyle);
            }
        };

        return (fontFamilyComboBox, fontSizeNumericUpDown, fontStyleComboBox);
    }
}
