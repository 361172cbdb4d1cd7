/*
 * Builds a settings page that edits a SqlitePreviewSettings object in place. Each font picker and
 * the template box write straight into it through setter delegates as the user changes them, with
 * no separate apply step. Editor and grid fonts share the three-row picker built by
 * AddFontSettings. Only editor changes call ApplyEditorFont, which restyles the template box so it
 * previews the editor font.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Pelvazo.ZPreview.SQLitePreview;

internal sealed class SqlitePreviewSettingsControl : UserControl
{
    private readonly SqlitePreviewSettings _settings;
    private readonly TextBox _queryTextBox;

    public SqlitePreviewSettingsControl(SqlitePreviewSettings settings)
    {
        _settings = settings;
        Dock = DockStyle.Fill;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(12),
            AutoSize = true
        };

        // The first column sizes to fit the labels, and the second takes all remaining width for
        // the pickers and the template box.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Editor pickers fill rows 0 to 2, and ApplyEditorFont runs after each change to refresh
        // the template box.
        AddFontSettings(
            layout,
            "Editor",
            0,
            settings.EditorFontFamily,
            settings.EditorFontSizeInPoints,
            settings.EditorFontStyle,
            family => settings.EditorFontFamily = family,
            size => settings.EditorFontSizeInPoints = size,
            style => settings.EditorFontStyle = style,
            ApplyEditorFont);

        // Grid pickers take rows 4 to 6, leaving row 3 empty. Nothing on this page shows the grid
        // font, so it needs no callback.
        AddFontSettings(
            layout,
            "Grid",
            4,
            settings.GridFontFamily,
            settings.GridFontSizeInPoints,
            settings.GridFontStyle,
            family => settings.GridFontFamily = family,
            size => settings.GridFontSizeInPoints = size,
            style => settings.GridFontStyle = style,
            onFontChanged: null);

        _queryTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            Height = 72,
            Text = settings.DefaultQueryTemplate,
            ScrollBars = ScrollBars.Vertical,
        };
        // Each keystroke updates the settings object directly.
        _queryTextBox.TextChanged += (_, _) => _settings.DefaultQueryTemplate = _queryTextBox.Text;

        // Shows the stored editor font from the start, because the change callbacks fire only on
        // later user edits.
        ApplyEditorFont();

        // Row 8 leaves a one-row gap after the grid pickers, which end at row 6.
        layout.Controls.Add(new Label
        {
            Text = "Default query template",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
        }, 0, 8);
        layout.Controls.Add(_queryTextBox, 1, 8);

        Controls.Add(layout);
    }

    private static void AddFontSettings(
        TableLayoutPanel layout,
        string groupTitle,
        int rowOffset,
        string currentFamily,
        float currentSize,
        string currentStyle,
        Action<string> setFamily,
        Action<float> setSize,
        Action<string> setStyle,
        Action? onFontChanged)
    {
        layout.Controls.Add(new Label
        {
            Text = groupTitle + " font",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
        }, 0, rowOffset);

        ComboBox fontFamilyComboBox = new()
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
        };

        // Only families that offer a Regular style are listed, sorted by name ignoring case.
        string[] fontFamilies = FontFamily.Families
            .Where(static family => family.IsStyleAvailable(FontStyle.Regular))
            .OrderBy(static family => family.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(static family => family.Name)
            .ToArray();

        fontFamilyComboBox.Items.AddRange(fontFamilies.Cast<object>().ToArray());
        // A stored family that isn't installed matches nothing, so the list has no selection and
        // the setting stays as it was until the user picks a family.
        fontFamilyComboBox.SelectedItem = fontFamilies.FirstOrDefault(name =>
            string.Equals(name, currentFamily, StringComparison.OrdinalIgnoreCase));
        // The handler is attached after the initial selection, so setting that selection doesn't
        // write back or fire the callback.
        fontFamilyComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (fontFamilyComboBox.SelectedItem is string family)
            {
                setFamily(family);
                onFontChanged?.Invoke();
            }
        };

        layout.Controls.Add(fontFamilyComboBox, 1, rowOffset);

        layout.Controls.Add(new Label
        {
            Text = groupTitle + " size",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
        }, 0, rowOffset + 1);

        NumericUpDown fontSizeNumericUpDown = new()
        {
            Dock = DockStyle.Left,
            DecimalPlaces = 1,
            Minimum = 6,
            Maximum = 36,
            Value = (decimal)currentSize
        };
        fontSizeNumericUpDown.ValueChanged += (_, _) =>
        {
            setSize((float)fontSizeNumericUpDown.Value);
            onFontChanged?.Invoke();
        };

        layout.Controls.Add(fontSizeNumericUpDown, 1, rowOffset + 1);

        layout.Controls.Add(new Label
        {
            Text = groupTitle + " style",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
        }, 0, rowOffset + 2);

        ComboBox fontStyleComboBox = new()
        {
            Dock = DockStyle.Left,
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        fontStyleComboBox.Items.AddRange(Enum.GetNames<FontStyle>());
        // Only single style names are listed. A stored combination such as "Bold, Italic", or an
        // unknown name, shows as Regular here, although CreateFont would still apply the
        // combination.
        fontStyleComboBox.SelectedItem = Enum.GetNames<FontStyle>()
            .FirstOrDefault(name => string.Equals(name, currentStyle, StringComparison.OrdinalIgnoreCase))
            ?? nameof(FontStyle.Regular);
        fontStyleComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (fontStyleComboBox.SelectedItem is string style)
            {
                setStyle(style);
                onFontChanged?.Invoke();
            }
        };

        layout.Controls.Add(fontStyleComboBox, 1, rowOffset + 2);
    }

    private void ApplyEditorFont()
    {
        // Keeps the old font so it can be disposed once the new one is assigned.
        var previousFont = _queryTextBox.Font;
        try
        {
            _queryTextBox.Font = CreateFont(
                _settings.EditorFontFamily,
                _settings.EditorFontSizeInPoints,
                _settings.EditorFontStyle);
        }
        catch (ArgumentException)
        {
            // If the stored values can't build a Font, Consolas Regular at the same size is used
            // instead.
            _queryTextBox.Font = CreateFont(
                "Consolas",
                _settings.EditorFontSizeInPoints,
                nameof(FontStyle.Regular));
        }

        // The font replaced by an edit was made here; the first call replaces the shared default.
        if (!ReferenceEquals(previousFont, Control.DefaultFont))
        {
            previousFont.Dispose();
        }
    }

    internal static Font CreateFont(string family, float size, string styleName)
    {
        // Style names parse ignoring case and may be comma-joined flags, so "bold, italic" gives
        // Bold|Italic. An unparseable name falls back to Regular.
        if (!Enum.TryParse(styleName, ignoreCase: true, out FontStyle fontStyle))
        {
            fontStyle = FontStyle.Regular;
        }

        return new Font(family, size, fontStyle);
    }
}
