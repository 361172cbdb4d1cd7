/*
 * Builds the hex preview's settings page as label and editor rows in a two-column table. The font
 * editors come from FontSettingEditors. The inspector-row check boxes are generated by reflection
 * over HexInspectorSettings, so they follow that type's bool properties. Each editor's change
 * handler is attached after its starting value is set, so building the page writes nothing back to
 * the settings.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Settings panel that writes each change straight into the shared HexPreviewSettings object, with
/// no separate apply step.
/// </summary>
internal sealed class HexPreviewSettingsControl : UserControl
{
    private readonly HexPreviewSettings _settings;

    public HexPreviewSettingsControl(HexPreviewSettings settings)
    {
        _settings = settings;

        Dock = DockStyle.Fill;
        // The layout is docked Top with AutoSize, so it grows to fit its rows, and AutoScroll adds
        // a scroll bar when the page is taller than the view.
        AutoScroll = true;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            Padding = new Padding(12),
            AutoSize = true
        };
        // Column 0 sizes itself to the widest label, and column 1 takes all the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var (fontFamilyComboBox, fontSizeNumericUpDown, fontStyleComboBox) = FontSettingEditors.Create(
            _settings.FontFamily,
            _settings.FontSizeInPoints,
            _settings.FontStyle,
            fontFamily => _settings.FontFamily = fontFamily,
            fontSize => _settings.FontSizeInPoints = fontSize,
            fontStyle => _settings.FontStyle = fontStyle);

        // Zero lets the control fit the line length to its width.
        var bytesPerLineNumericUpDown = new NumericUpDown
        {
            Dock = DockStyle.Left,
            Minimum = 0M,
            Maximum = 256M,
            Value = Math.Max(0, _settings.BytesPerLine)
        };
        // A negative stored value is shown as 0 but stays stored until the user changes the
        // number. A stored value above 256 makes setting Value throw while the page is built.
        bytesPerLineNumericUpDown.ValueChanged += (_, _) => _settings.BytesPerLine = (int)bytesPerLineNumericUpDown.Value;

        var asciiModeComboBox = new ComboBox
        {
            Dock = DockStyle.Left,
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The items are boxed HexAsciiMode values, so assigning the stored mode to SelectedItem
        // finds its item by value equality.
        asciiModeComboBox.Items.AddRange(Enum.GetValues(typeof(HexAsciiMode)).Cast<object>().ToArray());
        asciiModeComboBox.SelectedItem = _settings.AsciiMode;
        asciiModeComboBox.SelectedIndexChanged += (_, _) =>
        {
            if (asciiModeComboBox.SelectedItem is HexAsciiMode asciiMode)
            {
                _settings.AsciiMode = asciiMode;
            }
        };

        // An unset value shows the inspector, as the preview does.
        var inspectorVisibleCheckBox = new CheckBox
        {
            Text = "Show the data inspector",
            Checked = _settings.InspectorVisible ?? true,
            AutoSize = true
        };
        // Toggling the box stores an explicit true or false, so an unset value stays unset only
        // until the user first clicks it.
        inspectorVisibleCheckBox.CheckedChanged += (_, _) => _settings.InspectorVisible = inspectorVisibleCheckBox.Checked;

        // One check box per inspector row, named after its Show... property.
        var inspectorRowsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        // Every public bool property gets a box, so a new Show property appears on this page with
        // no change here.
        foreach (var property in typeof(HexInspectorSettings).GetProperties().Where(property => property.PropertyType == typeof(bool)))
        {
            // Replace removes every "Show" in the name, so ShowUInt16LE is labelled "UInt16LE".
            var rowCheckBox = new CheckBox
            {
                Text = property.Name.Replace("Show", string.Empty),
                Checked = (bool)property.GetValue(_settings.Inspector)!,
                Width = 130
            };
            // Each iteration captures its own property, so every box sets only its own flag. The
            // handler reads _settings.Inspector when it runs, not when the page was built.
            rowCheckBox.CheckedChanged += (_, _) => property.SetValue(_settings.Inspector, rowCheckBox.Checked);
            inspectorRowsPanel.Controls.Add(rowCheckBox);
        }

        AddRow(layout, "Font", fontFamilyComboBox);
        AddRow(layout, "Size", fontSizeNumericUpDown);
        AddRow(layout, "Style", fontStyleComboBox);
        AddRow(layout, "Bytes per line (0 = automatic)", bytesPerLineNumericUpDown);
        AddRow(layout, "ASCII column", asciiModeComboBox);
        // Placed in column 1 with no label, so the check box lines up under the editors;
        // RowCount++ claims a row the same way AddRow does.
        layout.Controls.Add(inspectorVisibleCheckBox, 1, layout.RowCount++);
        AddRow(layout, "Inspector rows", inspectorRowsPanel);

        Controls.Add(layout);
    }

    private static void AddRow(TableLayoutPanel layout, string labelText, Control control)
    {
        // The post-increment returns the old count as the new row's index, so the first call fills
        // row 0 and leaves RowCount at 1.
        var row = layout.RowCount++;
        layout.Controls.Add(new Label { Text = labelText, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(control, 1, row);
    }
}
