/*
 * Shows the start of a text file in a read-only rich text box, with a bar to pick the encoding and
 * toggle word wrap, and a search bar above the text. Each load goes through StartLoadText, which
 * cancels the previous load, posts a loading status and starts LoadTextAsync in the background.
 * LoadTextAsync reads the preview bytes on a worker thread and applies the result back on the UI
 * thread only if that load is still current. Keys, command ids, the encoding combo box and
 * SetEncoding all lead into the same search, scroll and reload methods, and StatusTextChanged
 * reports every status change to the host.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Pelvazo.ZPreview.PreviewHandlers
{
    internal sealed class TextPreviewControl : UserControl, IEncodingAwarePreview, IPreviewCommandHandler, IPreviewStatusSource
    {
        /// <summary>
        /// Win32 vertical scroll message, sent with SB_TOP or SB_BOTTOM to jump to either end of
        /// the text.
        /// </summary>
        private const uint WM_VSCROLL = 0x0115;

        /// <summary>
        /// Built once for the whole process and shared by every instance, sorted by display name in
        /// the current culture so the combo box lists encodings alphabetically.
        /// </summary>
        private static readonly IReadOnlyList<EncodingInfo> _availableEncodings =
            new List<EncodingInfo>(
                Encoding.GetEncodings()
                    .OrderBy(info => info.DisplayName, StringComparer.CurrentCultureIgnoreCase));

        private readonly string _filePath;
        private readonly TextPreviewSettings _settings;
        private readonly RichTextBox _textBox;
        private readonly Panel _encodingPanel;
        private readonly ComboBox _encodingComboBox;
        private readonly CheckBox _wordWrapCheckBox;
        private readonly Panel _searchPanel;
        private readonly TextBox _searchTextBox;
        private readonly Button _nextButton;
        /// <summary>
        /// Set while SyncEncodingSelection moves the combo box, so the SelectedIndexChanged handler
        /// does not start another reload.
        /// </summary>
        private bool _loadingEncodingSelection;
        /// <summary>
        /// Belongs to the newest load; replaced on each StartLoadText so an older load sees its
        /// token cancelled and drops its result.
        /// </summary>
        private CancellationTokenSource? _encodingCts;
        /// <summary>
        /// Starts as the length from FileInfo for the first loading status, and is replaced by the
        /// stream length once a load finishes.
        /// </summary>
        private long _fileLength;
        private int _loadedPreviewBytes;
        private int _lineCount;
        /// <summary>
        /// Holds the encoding that was actually used to decode the text, which can differ from the
        /// requested one when a byte order mark was detected.
        /// </summary>
        private string _currentEncodingWebName = Encoding.UTF8.WebName;
        private string _statusText = string.Empty;

        public TextPreviewControl(string filePath, TextPreviewSettings settings)
        {
            _filePath = filePath;
            _settings = settings;
            // Returns 0 when the file can't be read here; the load that follows reports the real
            // length or the error.
            _fileLength = GetFileLength(filePath);

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            _textBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                DetectUrls = true,
                Font = CreateConfiguredFont(settings),
                HideSelection = false,
                WordWrap = settings.WordWrap
            };

            _encodingComboBox = new ComboBox
            {
                Width = 240,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Left
            };
            // Each item wraps an EncodingInfo, so SyncEncodingSelection and
            // HandleEncodingSelectionChanged can read its Name back from the selected item.
            _encodingComboBox.Items.AddRange(_availableEncodings.Select(info => new EncodingDisplayItem(info)).Cast<object>().ToArray());
            _encodingComboBox.SelectedIndexChanged += (_, _) => HandleEncodingSelectionChanged();

            _wordWrapCheckBox = new CheckBox
            {
                Text = "Word wrap",
                Checked = settings.WordWrap,
                AutoSize = true,
                Margin = new Padding(12, 8, 0, 0)
            };
            _wordWrapCheckBox.CheckedChanged += (_, _) =>
            {
                _textBox.WordWrap = _wordWrapCheckBox.Checked;
                // Rebuilds the loaded status from the stored counts, which also replaces any
                // search message still shown.
                UpdateLoadedStatus();
                StatusTextChanged?.Invoke(this, EventArgs.Empty);
            };

            var encodingLabel = new Label
            {
                Text = "Encoding",
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 8, 6, 0)
            };
            _encodingPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(4, 4, 4, 0)
            };
            var encodingPanelLayout = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            encodingPanelLayout.Controls.Add(encodingLabel);
            encodingPanelLayout.Controls.Add(_encodingComboBox);
            encodingPanelLayout.Controls.Add(_wordWrapCheckBox);
            _encodingPanel.Controls.Add(encodingPanelLayout);

            _searchTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                PlaceholderText = "Search in text..."
            };
            _nextButton = new Button
            {
                Text = "Next",
                Dock = DockStyle.Right,
                Width = 64
            };
            _nextButton.Click += (_, _) => FindNext();
            _searchTextBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    FindNext();
                    // Keeps Enter from reaching the single-line text box, so no beep or other
                    // default handling follows a search.
                    e.SuppressKeyPress = true;
                }
            };

            _searchPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 32,
                Padding = new Padding(4)
            };
            _searchPanel.Controls.Add(_searchTextBox);
            _searchPanel.Controls.Add(_nextButton);

            // Docking goes from the last-added control to the first, so the encoding panel sits at
            // the very top, the search panel below it, and the text box fills what is left.
            Controls.Add(_textBox);
            Controls.Add(_searchPanel);
            Controls.Add(_encodingPanel);

            // The null encoding tells the read to start from the configured default and let a byte
            // order mark override it.
            StartLoadText(null);
        }

        public IReadOnlyList<EncodingInfo> AvailableEncodings => _availableEncodings;
        public string CurrentEncodingWebName => _currentEncodingWebName;

        public event EventHandler? CurrentEncodingChanged;
        public event EventHandler? StatusTextChanged;
        public string StatusText => _statusText;

        /// <summary>
        /// Returns false for any key it does not handle, so the caller can pass that key on.
        /// </summary>
        public bool TryHandleCommand(Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F))
            {
                _searchTextBox.Focus();
                _searchTextBox.SelectAll();
                return true;
            }

            if (keyData == Keys.F3)
            {
                FindNext();
                return true;
            }

            // The word-wrap state is passed in so the mapping can treat keys differently when
            // horizontal scrolling is off.
            if (TextPreviewCommandLogic.TryMapScrollCommand(keyData, _textBox.WordWrap, out TextScrollCommand command))
            {
                ScrollText(command);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts the string ids of the built-in text commands and returns false for any other id.
        /// </summary>
        public bool TryExecuteCommand(string commandId)
        {
            switch (commandId)
            {
                case "builtin.text.focusSearch":
                    _searchTextBox.Focus();
                    _searchTextBox.SelectAll();
                    return true;

                case "builtin.text.findNext":
                    FindNext();
                    return true;

                case "builtin.text.scrollLineLeft":
                    ScrollText(TextScrollCommand.LineLeft);
                    return true;

                case "builtin.text.scrollLineRight":
                    ScrollText(TextScrollCommand.LineRight);
                    return true;

                case "builtin.text.scrollLineUp":
                    ScrollText(TextScrollCommand.LineUp);
                    return true;

                case "builtin.text.scrollLineDown":
                    ScrollText(TextScrollCommand.LineDown);
                    return true;

                case "builtin.text.scrollPageUp":
                    ScrollText(TextScrollCommand.PageUp);
                    return true;

                case "builtin.text.scrollPageDown":
                    ScrollText(TextScrollCommand.PageDown);
                    return true;

                case "builtin.text.scrollTop":
                    ScrollText(TextScrollCommand.Top);
                    return true;

                case "builtin.text.scrollBottom":
                    ScrollText(TextScrollCommand.Bottom);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true as soon as the reload starts, not when it finishes; false only when
        /// GetEncoding rejects the name as unknown or unsupported, in which case the current text
        /// is left as it is.
        /// </summary>
        public bool SetEncoding(string webName)
        {
            try
            {
                StartLoadText(Encoding.GetEncoding(webName));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        private void StartLoadText(Encoding? preferredEncoding)
        {
            // Cancelling first makes a slower earlier load find its token cancelled and leave the
            // newer result alone.
            _encodingCts?.Cancel();
            _encodingCts?.Dispose();
            _encodingCts = new CancellationTokenSource();

            // The loading status uses the length known now; the load itself measures the length
            // again from the open stream.
            var previewByteCount = TextPreviewLogic.GetPreviewByteCount(_fileLength);
            _statusText = TextPreviewLogic.BuildLoadingStatus(_fileLength, previewByteCount);
            StatusTextChanged?.Invoke(this, EventArgs.Empty);

            // Not awaited on purpose; the status stays at "loading" until LoadTextAsync posts the
            // result or the read error.
            _ = LoadTextAsync(preferredEncoding, _encodingCts.Token);
        }

        private void HandleEncodingSelectionChanged()
        {
            // Ignores changes that SyncEncodingSelection makes itself, which would otherwise
            // reload the text it just loaded.
            if (_loadingEncodingSelection)
            {
                return;
            }

            if (_encodingComboBox.SelectedItem is not EncodingDisplayItem displayItem)
            {
                return;
            }

            Encoding selectedEncoding;
            try
            {
                // An encoding can appear in Encoding.GetEncodings yet still fail here; in that
                // case the selection changes but nothing reloads.
                selectedEncoding = Encoding.GetEncoding(displayItem.EncodingInfo.Name);
            }
            catch (ArgumentException)
            {
                return;
            }
            catch (NotSupportedException)
            {
                return;
            }

            StartLoadText(selectedEncoding);
        }

        /// <summary>
        /// Selects the combo item whose Name matches the decoded encoding, ignoring case; if no
        /// item matches, the selection stays where it was.
        /// </summary>
        private void SyncEncodingSelection()
        {
            _loadingEncodingSelection = true;
            try
            {
                for (var i = 0; i < _encodingComboBox.Items.Count; i++)
                {
                    if (_encodingComboBox.Items[i] is EncodingDisplayItem displayItem &&
                        string.Equals(displayItem.EncodingInfo.Name, _currentEncodingWebName, StringComparison.OrdinalIgnoreCase))
                    {
                        _encodingComboBox.SelectedIndex = i;
                        // Returning from inside the try still runs the finally, so the flag is
                        // always cleared.
                        return;
                    }
                }
            }
            finally
            {
                _loadingEncodingSelection = false;
            }
        }

        /// <summary>
        /// Falls back to UTF-8 when the configured name is unknown or unsupported; a null name
        /// throws ArgumentNullException, which the ArgumentException handler also catches.
        /// </summary>
        private Encoding ResolveInitialEncoding()
        {
            try
            {
                return Encoding.GetEncoding(_settings.DefaultEncoding);
            }
            catch (ArgumentException)
            {
                return Encoding.UTF8;
            }
            catch (NotSupportedException)
            {
                return Encoding.UTF8;
            }
        }

        private void FindNext()
        {
            var query = _searchTextBox.Text;
            // The query itself is not trimmed, so surrounding spaces are part of what is searched
            // for; only an empty or all-whitespace query is ignored.
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            // Starting after the current selection lets each call move to the next match. With
            // text "abcabc" and query "bc", the first call finds 1, the next starts at 3 and finds
            // 4, and the one after starts at 6, finds nothing and wraps to 1.
            var searchStart = _textBox.SelectionStart + _textBox.SelectionLength;
            var index = _textBox.Text.IndexOf(query, searchStart, StringComparison.CurrentCultureIgnoreCase);
            // Searching again from 0 wraps around only if the first search did not already start
            // at 0, so the same text is never scanned twice.
            if (index < 0 && searchStart > 0)
            {
                index = _textBox.Text.IndexOf(query, 0, StringComparison.CurrentCultureIgnoreCase);
            }

            if (index >= 0)
            {
                _textBox.Select(index, query.Length);
                _textBox.ScrollToCaret();
                // The position is the character index in the decoded text, not a byte offset in
                // the file.
                _statusText = $"Text | Match at position {index:N0}";
            }
            else
            {
                _statusText = $"Text | No matches for '{query}'";
            }

            StatusTextChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ScrollText(TextScrollCommand command)
        {
            // SendMessage needs a window handle, so commands that arrive before the text box is
            // shown are dropped.
            if (!_textBox.IsHandleCreated)
            {
                return;
            }

            switch (command)
            {
                case TextScrollCommand.LineLeft:
                    // EM_LINESCROLL takes a horizontal count in characters and a vertical count in
                    // lines, so this moves 4 characters left.
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, -4, 0);
                    break;
                case TextScrollCommand.LineRight:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, 4, 0);
                    break;
                case TextScrollCommand.LineUp:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, 0, -1);
                    break;
                case TextScrollCommand.LineDown:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, 0, 1);
                    break;
                case TextScrollCommand.PageUp:
                    // Pages by the number of lines that fit in the visible area, with one line of
                    // overlap.
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, 0, -GetVisibleLineCount());
                    break;
                case TextScrollCommand.PageDown:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, TextPreviewNativeMethods.EM_LINESCROLL, 0, GetVisibleLineCount());
                    break;
                case TextScrollCommand.Top:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, WM_VSCROLL, TextPreviewNativeMethods.SB_TOP, 0);
                    break;
                case TextScrollCommand.Bottom:
                    TextPreviewNativeMethods.SendMessage(_textBox.Handle, WM_VSCROLL, TextPreviewNativeMethods.SB_BOTTOM, 0);
                    break;
            }
        }

        private int GetVisibleLineCount()
        {
            // Example: a client height of 400 pixels and a line height of 15 give floor(26.67) =
            // 26, minus 1 = 25 lines. The line height floor of 1 avoids dividing by zero, and the
            // result is never below 1.
            using var graphics = _textBox.CreateGraphics();
            var lineHeight = Math.Max(1f, _textBox.Font.GetHeight(graphics));
            return Math.Max(1, (int)Math.Floor(_textBox.ClientSize.Height / lineHeight) - 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling here makes a load still running see the cancellation and leave the
                // control alone.
                _encodingCts?.Cancel();
                _encodingCts?.Dispose();
                _encodingCts = null;
            }

            base.Dispose(disposing);
            if (disposing)
            {
                // The text box does not own the font created for it.
                _textBox.Font.Dispose();
            }
        }

        private static Font CreateConfiguredFont(TextPreviewSettings settings)
        {
            // Enum.TryParse accepts names in any case, comma-separated combinations and numbers;
            // any other text falls back to Regular.
            if (!Enum.TryParse<FontStyle>(settings.FontStyle, ignoreCase: true, out var fontStyle))
            {
                fontStyle = FontStyle.Regular;
            }

            try
            {
                return new Font(settings.FontFamily, settings.FontSizeInPoints, fontStyle);
            }
            catch (ArgumentException)
            {
                // Used when the configured family or size makes the Font constructor throw; the
                // configured style is dropped here as well.
                return new Font("Consolas", settings.FontSizeInPoints, FontStyle.Regular);
            }
        }

        private async Task LoadTextAsync(Encoding? preferredEncoding, CancellationToken cancellationToken)
        {
            TextPreviewLoadResult result;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the code below needs to
                // touch the text box and raise events.
                result = await ReadPreviewTextAsync(preferredEncoding, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that can't be opened or read shows the error instead of staying at loading.
                if (!cancellationToken.IsCancellationRequested && !IsDisposed)
                {
                    _statusText = $"Text | Error: {exception.Message}";
                    StatusTextChanged?.Invoke(this, EventArgs.Empty);
                }

                return;
            }

            // Drops the result of a load that a newer load or Dispose has made stale.
            if (cancellationToken.IsCancellationRequested || IsDisposed)
            {
                return;
            }

            // All fields are updated before the status is rebuilt and the events are raised, so
            // handlers read consistent values.
            _textBox.Text = result.Text;
            _currentEncodingWebName = result.EncodingWebName;
            _fileLength = result.FileLength;
            _loadedPreviewBytes = result.PreviewByteCount;
            _lineCount = result.LineCount;
            UpdateLoadedStatus();

            CurrentEncodingChanged?.Invoke(this, EventArgs.Empty);
            StatusTextChanged?.Invoke(this, EventArgs.Empty);
            // Runs last, with the new web name already stored, so the combo box follows the
            // encoding that was actually used.
            SyncEncodingSelection();
        }

        private async Task<TextPreviewLoadResult> ReadPreviewTextAsync(Encoding? preferredEncoding, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) is used in this method because it reads only fields set in the
            // constructor and touches no controls.
            var encoding = preferredEncoding ?? ResolveInitialEncoding();
            // BOM detection applies only when no encoding was chosen; an explicit choice is used
            // exactly as chosen, even if the file starts with a byte order mark.
            var detectBom = preferredEncoding is null;

            using var stream = new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 4096,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan);

            var fileLength = stream.Length;
            // The buffer is sized from the length measured on the open stream, not the length
            // measured in the constructor.
            var previewByteCount = TextPreviewLogic.GetPreviewByteCount(fileLength);
            var buffer = new byte[previewByteCount];
            var totalBytesRead = 0;

            while (totalBytesRead < previewByteCount)
            {
                // ReadAsync can return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full.
                var bytesRead = await stream.ReadAsync(buffer.AsMemory(totalBytesRead, previewByteCount - totalBytesRead), cancellationToken).ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    // Stops early when the file turns out shorter than its reported length, for
                    // example if it shrank after Length was read.
                    break;
                }

                totalBytesRead += bytesRead;
            }

            // Limiting the stream to totalBytesRead keeps the unused, zero-filled tail of the
            // buffer from being decoded.
            using var memoryStream = new MemoryStream(buffer, 0, totalBytesRead, writable: false);
            using var reader = new StreamReader(memoryStream, encoding, detectEncodingFromByteOrderMarks: detectBom, bufferSize: 1024, leaveOpen: false);

            var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            return new TextPreviewLoadResult(
                text,
                reader.CurrentEncoding.WebName,
                fileLength,
                totalBytesRead,
                TextPreviewLogic.CountLines(text));
        }

        private void UpdateLoadedStatus()
        {
            // Sets only the field; callers raise StatusTextChanged themselves after calling this.
            _statusText = TextPreviewLogic.BuildLoadedStatus(_lineCount, _fileLength, _loadedPreviewBytes);
        }

        /// <summary>
        /// Catches only IOException, which includes a missing file and a missing directory.
        /// </summary>
        private static long GetFileLength(string filePath)
        {
            try
            {
                return new FileInfo(filePath).Length;
            }
            catch (IOException)
            {
                return 0;
            }
        }
    }
}
