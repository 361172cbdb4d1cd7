/*
 * Builds a two-column settings form for text previews and binds each editor directly to a shared
 * TextPreviewSettings instance. The constructor reads the current values to set up each editor,
 * then attaches change handlers so later user edits write straight back into that same instance.
 * Encoding and word wrap are wired here. The three font editors come from
 * FontSettingEditors.Create, which receives one setter callback each for family, size and style.
 * Because there is no apply or cancel step, anything else holding the settings sees each change as
 * soon as its control raises its change event.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;
using System.Drawing;
using System.Linq;

namespace Pelvazo.ZPreview.PreviewHandlers
{
    /// <summary>
    /// Settings panel that writes each change straight into the shared TextPreviewSettings object,
    /// with no separate apply step.
    /// </summary>
    internal sealed class TextPreviewSettingsControl : UserControl
    {
        /// <summary>
        /// The settings instance passed in by the caller; every change handler below assigns into
        /// it.
        /// </summary>
        private readonly TextPreviewSettings _settings;
        private readonly ComboBox _encodingComboBox;
        private readonly CheckBox _wordWrapCheckBox;

        public TextPreviewSettingsControl(TextPreviewSettings settings)
        {
            _settings = settings;

            Dock = DockStyle.Fill;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                Padding = new Padding(12),
                AutoSize = true
            };
            // Column 0 sizes to its widest label and column 1 takes all remaining width, so the
            // editors stretch as the panel is resized.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            var encodingLabel = new Label
            {
                Text = "Default encoding:",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            _encodingComboBox = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Uses the same sort order as the preview pane's encoding list.
            _encodingComboBox.Items.AddRange(Encoding.GetEncodings()
                .OrderBy(info => info.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(info => new EncodingDisplayItem(info))
                .Cast<object>()
                .ToArray());
            // If the stored name matches no encoding, nothing is selected and the setting is left
            // unchanged until the user picks one.
            _encodingComboBox.SelectedItem = _encodingComboBox.Items
                .OfType<EncodingDisplayItem>()
                .FirstOrDefault(item => string.Equals(item.EncodingInfo.Name, _settings.DefaultEncoding, StringComparison.OrdinalIgnoreCase));
            // The handler is attached only after the initial selection is set, so restoring the
            // stored value does not write it back. The type check also skips writing when the
            // selection becomes null.
            _encodingComboBox.SelectedIndexChanged += (_, _) =>
            {
                if (_encodingComboBox.SelectedItem is EncodingDisplayItem displayItem)
                {
                    _settings.DefaultEncoding = displayItem.EncodingInfo.Name;
                }
            };

            _wordWrapCheckBox = new CheckBox
            {
                Text = "Use word wrap",
                Checked = _settings.WordWrap,
                AutoSize = true,
                Dock = DockStyle.Fill
            };
            // Checked was already set from the settings before this handler is attached, so
            // initialization does not trigger a write.
            _wordWrapCheckBox.CheckedChanged += (_, _) => _settings.WordWrap = _wordWrapCheckBox.Checked;

            var fontLabel = new Label
            {
                Text = "Font",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            var fontSizeLabel = new Label
            {
                Text = "Size",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            var fontStyleLabel = new Label
            {
                Text = "Style",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            // Passes the current font values plus one setter per property; the returned editors
            // are placed in rows 2 to 4 below.
            var (fontFamilyComboBox, fontSizeNumericUpDown, fontStyleComboBox) = FontSettingEditors.Create(
                _settings.FontFamily,
                _settings.FontSizeInPoints,
                _settings.FontStyle,
                fontFamily => _settings.FontFamily = fontFamily,
                fontSize => _settings.FontSizeInPoints = fontSize,
                fontStyle => _settings.FontStyle = fontStyle);

            // Labels go in column 0 and editors in column 1, with one setting per row.
            layout.Controls.Add(encodingLabel, 0, 0);
            layout.Controls.Add(_encodingComboBox, 1, 0);
            // The checkbox sits in the value column with no label beside it.
            layout.Controls.Add(_wordWrapCheckBox, 1, 1);
            layout.Controls.Add(fontLabel, 0, 2);
            layout.Controls.Add(fontFamilyComboBox, 1, 2);
            layout.Controls.Add(fontSizeLabel, 0, 3);
            layout.Controls.Add(fontSizeNumericUpDown, 1, 3);
            layout.Controls.Add(fontStyleLabel, 0, 4);
            layout.Controls.Add(fontStyleComboBox, 1, 4);

            Controls.Add(layout);
        }
    }
}
