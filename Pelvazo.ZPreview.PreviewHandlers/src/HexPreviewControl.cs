/*
 * Shows a file as a hex dump with an offset column, a hex column and a character column, and lets
 * the user move a caret, select bytes and copy them. Only a window of the file is kept in memory:
 * LoadWindowAround reads it from a shared read-only stream, and the paint, hit-test, copy and
 * sampling paths all index into that window relative to its start offset. The scroll bar's value
 * is the first visible line, and changing it loads a new window if the visible lines fall outside
 * the current one. Loading is deferred through RequestReload, which runs Reload on the message
 * loop once the handle exists. Reload then opens the file, picks the line width, restores the
 * caret saved for that path and lays out the columns, in that order.
 */
using System.Text;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class HexPreviewControl : UserControl, IFileResourcePreview, IPreviewCommandHandler, IPreviewStatusSource
{
	private readonly string _filePath;
	private readonly HexPreviewSettings _settings;
	/// <summary>
	/// Its Value is the index of the first visible line, not a byte offset; RecalculateLayout sets
	/// its range so the highest reachable Value is the last full page.
	/// </summary>
	private readonly VScrollBar _scrollBar = new()
	{
		Dock = DockStyle.Right
	};
	/// <summary>
	/// Per-instance table of the one-character string drawn for each byte value, because it depends
	/// on the configured character mode; the hex table below is static because it never varies.
	/// </summary>
	private readonly string[] _asciiByteTextCache;
	private FileStream? _stream;
	/// <summary>
	/// Absolute file offset of _windowData[0]; every lookup subtracts it, and _windowData.Length is
	/// the count of bytes actually loaded.
	/// </summary>
	private long _windowStart;
	private long _fileLength;
	private bool _reloadPending;
	/// <summary>
	/// Zero or less means nothing is loaded, and painting, layout and hit-testing all return early
	/// on it.
	/// </summary>
	private int _bytesPerLine;
	private float _charWidth;
	private float _lineHeight;
	private float _hexColumnX;
	private float _asciiColumnX;
	/// <summary>
	/// Whole lines that fit in the client height; a partly visible last line is not counted here
	/// but is still drawn by OnPaint.
	/// </summary>
	private int _visibleLines;
	private int _totalLines;
	private byte[] _windowData = [];
	private string _statusText = string.Empty;
	private static readonly string[] _hexByteTextCache = CreateHexByteTextCache();
	/// <summary>
	/// Anchor and end use -1 for "no selection"; the selection is the inclusive range between them
	/// in either order, as read through SelectionMin and SelectionMax.
	/// </summary>
	private long _selectionAnchor = -1L;
	private long _selectionEnd = -1L;
	private long _cursorPosition;
	private bool _selectionDragActive;
	/// <summary>
	/// Which column was last clicked or selected; it decides which column gets the solid highlight
	/// and whether copying produces hex pairs or characters.
	/// </summary>
	private HexColumnKind _activeColumn;
	/// <summary>
	/// Leftover wheel delta that has not yet added up to a whole line.
	/// </summary>
	private int _wheelDelta;

	// Remember caret per file path
	private static readonly Dictionary<string, long> _cursorPositions = new(StringComparer.OrdinalIgnoreCase);

	// Theme-aware colors — selections mirror the focused column
	private static readonly Color _mirrorHighlight =
		Color.FromArgb(80, SystemColors.Highlight);
	/// <summary>
	/// Alpha 80 of 255 lets the text of the non-active column show through its highlight.
	/// </summary>
	private static readonly Color _cursorColor = SystemColors.WindowText;

	public HexPreviewControl(string filePath, HexPreviewSettings settings)
	{
		_filePath = filePath;
		_settings = settings;
		_asciiByteTextCache = CreateAsciiByteTextCache();

		// User painting with double buffering lets OnPaint draw every byte itself without flicker,
		// and Selectable lets the control take focus on click.
		SetStyle(
			ControlStyles.UserPaint |
			ControlStyles.Selectable |
			ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer,
			true);
		Font = CreateConfiguredFont();
		BackColor = SystemColors.Window;
		ForeColor = SystemColors.WindowText;

		_scrollBar.ValueChanged += (_, _) => OnViewportChanged();
		Controls.Add(_scrollBar);

		// Loading waits for Load because ResolveBytesPerLine and RecalculateLayout need a handle
		// and a real client size.
		Load += (_, _) => RequestReload();
		Resize += (_, _) =>
		{
			RecalculateLayout();
			// With an automatic line width a new size can change bytes per line, which changes
			// every line offset, so a full reload is requested; with a fixed width only the
			// viewport window needs checking.
			if (_settings.BytesPerLine == 0)
				RequestReload();
			else
			{
				EnsureViewportWindowLoaded();
				Invalidate();
			}
		};
	}

	private void RequestReload()
	{
		// Repeated requests before the queued one runs are merged into one reload; without a
		// handle BeginInvoke cannot post, so the request is dropped until Load calls again.
		if (_reloadPending || !IsHandleCreated)
			return;

		_reloadPending = true;
		_ = BeginInvoke(new Action(() =>
		{
			_reloadPending = false;
			Reload();
		}));
	}

	public string StatusText => _statusText;
	public event EventHandler? StatusTextChanged;
	public event EventHandler? SelectionChanged;
	public event EventHandler? SelectionDragCompleted;

	public bool IsSelectionDragActive => _selectionDragActive;

	/// <summary>
	/// Returns bytes only when the whole selection lies inside the loaded window; otherwise it
	/// returns an empty span even if a selection exists. The checked conversions raise
	/// OverflowException rather than wrapping when the distance to the window start exceeds int.
	/// </summary>
	public ReadOnlySpan<byte> GetSelectedBytes()
	{
		var sel0 = SelectionMin;
		var sel1 = SelectionMax;
		if (sel0 < 0 || sel1 < 0 || sel0 > sel1)
			return [];

		var index0 = checked((int)(sel0 - _windowStart));
		var index1 = checked((int)(sel1 - _windowStart));
		if (index0 < 0 || index1 < 0 || index0 > index1 || index1 >= _windowData.Length)
			return [];

		return _windowData.AsSpan(index0, index1 - index0 + 1);
	}

	public long GetSelectionLength()
	{
		var sel0 = SelectionMin;
		var sel1 = SelectionMax;
		// Inclusive length, so anchor 5 and end 5 gives 1; 0 means no selection.
		return sel0 >= 0 && sel1 >= 0 && sel0 <= sel1 ? sel1 - sel0 + 1 : 0;
	}

	public byte[] GetSelectionSample(int maxByteCount)
	{
		if (maxByteCount <= 0)
			return [];

		var start = SelectionMin;
		var selectionLength = GetSelectionLength();
		if (start < 0 || selectionLength <= 0)
			return [];

		// Example: a 10-byte selection with maxByteCount 4 gives a 4-byte array filled from the
		// selection start.
		var sample = new byte[(int)Math.Min(selectionLength, maxByteCount)];
		for (var index = 0; index < sample.Length; index++)
		{
			// TryGetByte may reload the window around each position, so sampling can move the
			// window away from the viewport until the end of the sample.
			if (!TryGetByte(start + index, out var value))
			{
				// A failure on the first byte means nothing was readable, so an empty array is
				// returned; a later failure trims the array to the bytes read so far.
				if (index == 0)
					return [];

				Array.Resize(ref sample, index);
				break;
			}

			sample[index] = value;
		}

		// Sampling may have moved the loaded window away from the visible lines.
		EnsureViewportWindowLoaded();
		return sample;
	}

	public void ReleaseFileResources()
	{
		_stream?.Dispose();
		_stream = null;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			ReleaseFileResources();

		// The font made by CreateConfiguredFont belongs to this control; it is captured first and
		// disposed only after base.Dispose has finished with it.
		var font = Font;
		base.Dispose(disposing);
		if (disposing)
			font.Dispose();
	}

	private void Reload()
	{
		try
		{
			ReleaseFileResources();
			// Sharing ReadWrite and Delete lets other programs keep writing, renaming or deleting
			// the file while it is previewed.
			_stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			_fileLength = _stream.Length;
			_bytesPerLine = ResolveBytesPerLine();

			// The saved caret is clamped to the current length: a saved 5000 in a 1000-byte file
			// becomes 999, and an empty file gives 0.
			if (_cursorPositions.TryGetValue(_filePath, out var savedPosition))
				_cursorPosition = Math.Clamp(savedPosition, 0, Math.Max(0, _fileLength - 1));
			else
				_cursorPosition = 0;

			// The window must be loaded and the layout computed before EnsureCursorVisible,
			// because it reads _visibleLines and the scroll range that RecalculateLayout sets.
			LoadWindowAround(_cursorPosition);
			RecalculateLayout();
			EnsureCursorVisible();
			Invalidate();
			_statusText = HexPreviewLogic.BuildLoadedStatus(_bytesPerLine, _fileLength, _windowData.Length);
			StatusTextChanged?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// On an I/O or access failure all file state and the selection are reset, so painting
			// and hit-testing see an empty file and draw nothing.
			ReleaseFileResources();
			_windowData = [];
			_windowStart = 0;
			_fileLength = 0;
			_bytesPerLine = 0;
			_cursorPosition = 0;
			_selectionAnchor = -1;
			_selectionEnd = -1;
			_selectionDragActive = false;
			_scrollBar.Value = 0;
			_scrollBar.Visible = false;
			_statusText = HexPreviewErrorLogic.BuildLoadErrorStatus(exception);
			StatusTextChanged?.Invoke(this, EventArgs.Empty);
			Invalidate();
		}
	}

	private void RecalculateLayout()
	{
		if (_bytesPerLine <= 0)
			return;

		using var graphics = CreateGraphics();
		var charSize = TextRenderer.MeasureText(graphics, "0", Font, Size.Empty, TextFormatFlags.NoPadding);
		_charWidth = charSize.Width;
		_lineHeight = Font.GetHeight(graphics);
		// Layout: 8-hex offset, two spaces, then the hex block, two spaces, ASCII.
		_hexColumnX = 10f * _charWidth; // 8 hex + 2 spaces
		// Each byte takes two hex digits plus a space, except the last. With 16 bytes per line and
		// an 8-pixel character, the hex column starts at 80 and the character column at 80 + 47 *
		// 8 + 16 = 472.
		_asciiColumnX = _hexColumnX + (_bytesPerLine * 3 - 1) * _charWidth + 2f * _charWidth;
		// Ceiling division: 100 bytes at 16 per line gives (100 + 15) / 16 = 7 lines.
		_totalLines = _fileLength <= 0 ? 0 : (int)((_fileLength + _bytesPerLine - 1) / _bytesPerLine);
		_visibleLines = _lineHeight > 0 ? (int)(ClientSize.Height / _lineHeight) : 1;

		var maxScroll = Math.Max(0, _totalLines - _visibleLines);
		// A WinForms scroll bar only reaches Maximum - LargeChange + 1, so 100 lines with 20
		// visible gives Maximum 99, LargeChange 20 and a top Value of 80.
		_scrollBar.Maximum = maxScroll + _visibleLines - 1;
		_scrollBar.LargeChange = Math.Max(1, _visibleLines);
		_scrollBar.SmallChange = 1;
		// Clamping keeps the current scroll line valid after the line count or the visible height
		// shrinks.
		_scrollBar.Value = Math.Clamp(_scrollBar.Value, 0, Math.Max(0, maxScroll));
		_scrollBar.Visible = _totalLines > _visibleLines;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (_bytesPerLine <= 0 || _fileLength == 0 || _lineHeight <= 0)
			return;

		var graphics = e.Graphics;
		var firstVisibleLine = _scrollBar.Value;
		// One extra line is drawn so a partly visible bottom line is painted, limited by the lines
		// left in the file.
		var linesToDraw = Math.Min(_visibleLines + 1, _totalLines - firstVisibleLine);
		var sel0 = SelectionMin;
		var sel1 = SelectionMax;

		using var activeHighlightBrush = new SolidBrush(SystemColors.Highlight);
		using var mirrorHighlightBrush = new SolidBrush(_mirrorHighlight);

		for (var line = 0; line < linesToDraw; line++)
		{
			var displayedLine = firstVisibleLine + line;
			var y = line * _lineHeight;
			var offset = (long)displayedLine * _bytesPerLine;
			var count = (int)Math.Min(_bytesPerLine, _fileLength - offset);
			var localOffset = (int)(offset - _windowStart);
			// Lines outside the loaded window are left blank instead of read here;
			// EnsureViewportWindowLoaded is responsible for loading them.
			if (localOffset < 0 || localOffset >= _windowData.Length)
				continue;

			// The count is cut again in case the window ends inside this line.
			count = Math.Min(count, _windowData.Length - localOffset);
			var dataSpan = _windowData.AsSpan(localOffset, count);

			// Offset column
			var offsetText = offset.ToString("X8");
			var offsetOrigin = new Point(0, (int)y);
			TextRenderer.DrawText(graphics, offsetText, Font, offsetOrigin, SystemColors.GrayText, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

			// Hex and ASCII - draw byte by byte for per-column highlighting.
			// Selections mirror to the opposite column when the active column changes, regardless of
			// whether the selection itself was made on hex or ASCII pane.
			for (var index = 0; index < count; index++)
			{
				var absolutePosition = offset + index;
				// sel1 is only tested when sel0 is at least 0, and SelectionMin and SelectionMax
				// are both -1 or both valid.
				var selected = sel0 >= 0 && absolutePosition >= sel0 && absolutePosition <= sel1;
				var dataByte = dataSpan[index];

				// Hex
				var hexX = (int)(_hexColumnX + index * 3 * _charWidth);
				var hexText = _hexByteTextCache[dataByte];
				if (selected)
				{
					var hexActive = _activeColumn == HexColumnKind.Hex;
					var highlightBrush = hexActive ? activeHighlightBrush : mirrorHighlightBrush;
					var textColor = hexActive ? SystemColors.HighlightText : ForeColor;
					// The highlight covers only the two hex digits, not the separating space, so
					// adjacent selected bytes show gaps.
					var rect = new RectangleF(hexX, y, _charWidth * 2, _lineHeight);
					graphics.FillRectangle(highlightBrush, rect);
					TextRenderer.DrawText(graphics, hexText, Font, new Point(hexX, (int)y), textColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
				}
				else
				{
					TextRenderer.DrawText(graphics, hexText, Font, new Point(hexX, (int)y), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
				}

				// ASCII
				var asciiX = (int)(_asciiColumnX + index * _charWidth);
				var asciiText = _asciiByteTextCache[dataByte];
				if (selected)
				{
					var asciiActive = _activeColumn == HexColumnKind.Ascii;
					var highlightBrush = asciiActive ? activeHighlightBrush : mirrorHighlightBrush;
					var textColor = asciiActive ? SystemColors.HighlightText : ForeColor;
					var rect = new RectangleF(asciiX, y, _charWidth, _lineHeight);
					graphics.FillRectangle(highlightBrush, rect);
					TextRenderer.DrawText(graphics, asciiText, Font, new Point(asciiX, (int)y), textColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
				}
				else
				{
					TextRenderer.DrawText(graphics, asciiText, Font, new Point(asciiX, (int)y), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
				}
			}
		}

		// Cursor indicator: an underline below the current byte, drawn in both the hex and ASCII columns.
		if (_fileLength > 0 && _cursorPosition >= 0 && _cursorPosition < _fileLength)
		{
			// The underline is drawn even when a selection exists, and only when the caret's line
			// is among the drawn lines.
			var cursorLine = (int)(_cursorPosition / _bytesPerLine);
			if (cursorLine >= firstVisibleLine && cursorLine < firstVisibleLine + linesToDraw)
			{
				var index = _cursorPosition % _bytesPerLine;
				// Two pixels above the line's bottom edge, so the underline stays inside the
				// line's own row.
				var y = (cursorLine - firstVisibleLine) * _lineHeight + _lineHeight - 2;
				using var caretPen = new Pen(_cursorColor, 1.5f);

				var hexCaretX = (int)(_hexColumnX + index * 3 * _charWidth);
				graphics.DrawLine(caretPen, hexCaretX, y, hexCaretX + _charWidth * 2, y);

				var asciiCaretX = (int)(_asciiColumnX + index * _charWidth);
				graphics.DrawLine(caretPen, asciiCaretX, y, asciiCaretX + _charWidth, y);
			}
		}
	}

	private bool HitTest(Point location, out long byteIndex, out HexColumnKind column)
	{
		byteIndex = -1;
		column = HexColumnKind.None;

		if (_bytesPerLine <= 0 || _fileLength == 0 || _lineHeight <= 0)
			return false;

		// The line is found by integer division of the Y position, so the partly visible bottom
		// line can also be hit.
		var line = (int)(location.Y / _lineHeight) + _scrollBar.Value;
		if (line < 0 || line >= _totalLines)
			return false;

		var x = location.X;

		// The hex area ends where the two-character gap before the character column starts; clicks
		// in that gap or left of the hex column miss.
		if (x >= _hexColumnX && x < _asciiColumnX - 2 * _charWidth)
		{
			// Each byte takes three character widths, so a click on the space after a byte maps to
			// that byte: 7 widths into the column gives 7 / 3 = byte 2.
			var columnIndex = (int)((x - _hexColumnX) / (3 * _charWidth));
			columnIndex = Math.Clamp(columnIndex, 0, _bytesPerLine - 1);
			var pos = (long)line * _bytesPerLine + columnIndex;
			// A click past the end of a short last line selects the file's last byte.
			byteIndex = Math.Min(pos, _fileLength - 1);
			column = HexColumnKind.Hex;
			return true;
		}

		if (x >= _asciiColumnX && x < _asciiColumnX + _bytesPerLine * _charWidth)
		{
			var columnIndex = (int)((x - _asciiColumnX) / _charWidth);
			columnIndex = Math.Clamp(columnIndex, 0, _bytesPerLine - 1);
			var pos = (long)line * _bytesPerLine + columnIndex;
			byteIndex = Math.Min(pos, _fileLength - 1);
			column = HexColumnKind.Ascii;
			return true;
		}

		return false;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		// Focus is taken for any button so keyboard commands reach this control after a right or
		// middle click too.
		_ = Focus();

		if (e.Button != MouseButtons.Left)
			return;

		if (HitTest(e.Location, out var byteIndex, out var column))
		{
			_cursorPosition = byteIndex;
			// A left click selects exactly the clicked byte, with anchor and end equal.
			_selectionAnchor = byteIndex;
			_selectionEnd = byteIndex;
			_selectionDragActive = false;
			_activeColumn = column;
			SaveCursorPosition();
			// Capture keeps mouse moves coming while dragging outside the control, and OnMouseMove
			// uses it as its "button is down" test.
			Capture = true;
			OnSelectionUpdated();
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);

		if (!Capture || _selectionAnchor < 0)
			return;

		if (HitTest(e.Location, out var byteIndex, out var column))
		{
			// Only a change of end byte counts as a drag, so a click without movement leaves the
			// drag flag false.
			if (byteIndex != _selectionEnd)
			{
				_selectionDragActive = true;
				_selectionEnd = byteIndex;
				OnSelectionUpdated();
			}
		}
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		// The completion event is raised only when the pointer actually moved the selection end.
		var dragCompleted = _selectionDragActive;
		_selectionDragActive = false;
		Capture = false;
		if (dragCompleted)
			SelectionDragCompleted?.Invoke(this, EventArgs.Empty);
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		// One wheel notch of 120 gives 3 lines; smaller deltas add up until they make a line.
		_wheelDelta += e.Delta;
		// A full notch of 120 gives 3 lines and removes 120. A delta of 30 gives 0 lines and
		// stays; a second 30 makes 60, giving 1 line and leaving 20.
		var lines = _wheelDelta * 3 / 120;
		_wheelDelta -= lines * 120 / 3;
		var maxScroll = Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1);
		// Positive wheel deltas scroll up, so the line count is subtracted from the scroll value.
		_scrollBar.Value = Math.Clamp(_scrollBar.Value - lines, 0, maxScroll);
	}

	public bool TryHandleCommand(Keys keyData)
	{
		// Returning true marks the key as consumed even when there was nothing to do, such as
		// Ctrl+A on an empty file.
		if (keyData == (Keys.Control | Keys.A))
		{
			if (_fileLength > 0)
			{
				_selectionAnchor = 0;
				_selectionEnd = _fileLength - 1;
				_activeColumn = HexColumnKind.Hex;
				OnSelectionUpdated();
			}
			return true;
		}

		if (keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.Insert))
		{
			if (_activeColumn != HexColumnKind.None && SelectionMin >= 0)
			{
				var text = CopySelectedBytes(_activeColumn);
				if (text is not null)
					Clipboard.SetText(text);
			}
			return true;
		}

		if (keyData == Keys.Escape)
		{
			_selectionAnchor = -1;
			_selectionEnd = -1;
			OnSelectionUpdated();
			return true;
		}

		if (keyData == (Keys.Control | Keys.Up))
		{
			ScrollBy(-1);
			return true;
		}

		if (keyData == (Keys.Control | Keys.Down))
		{
			ScrollBy(1);
			return true;
		}

		if (keyData == Keys.PageUp)
		{
			ScrollBy(-_visibleLines);
			return true;
		}

		if (keyData == Keys.PageDown)
		{
			ScrollBy(_visibleLines);
			return true;
		}

		// Home and End only scroll the view; the caret and selection stay where they are.
		if (keyData == Keys.Home)
		{
			_scrollBar.Value = 0;
			return true;
		}

		if (keyData == Keys.End)
		{
			_scrollBar.Value = Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1);
			return true;
		}

		// The shared navigation helper works in int, so it is used only when both the caret and
		// the length fit; larger files fall through to the long-based resolver.
		if (_cursorPosition <= int.MaxValue && _fileLength <= int.MaxValue &&
			HexNavigationLogic.TryResolveMove(keyData, (int)_cursorPosition, (int)_fileLength, _bytesPerLine, _visibleLines, out var proposed, out var extendSelection))
		{
			MoveCursorTo(proposed, extendSelection);
			return true;
		}

		if (_fileLength > int.MaxValue && TryResolveLargeFileMove(keyData, out var largeTarget, out var largeExtend))
		{
			MoveCursorTo(largeTarget, largeExtend);
			return true;
		}

		return false;
	}

	public bool TryExecuteCommand(string commandId)
	{
		// One page of caret movement is the number of whole visible lines times bytes per line.
		var pageSize = (long)_visibleLines * _bytesPerLine;
		switch (commandId)
		{
			case "builtin.hex.selectAll":
				if (_fileLength > 0)
				{
					_selectionAnchor = 0;
					_selectionEnd = _fileLength - 1;
					_activeColumn = HexColumnKind.Hex;
					OnSelectionUpdated();
				}
				return true;

			case "builtin.hex.copySelection":
				if (_activeColumn != HexColumnKind.None && SelectionMin >= 0)
				{
					var text = CopySelectedBytes(_activeColumn);
					if (text is not null)
						Clipboard.SetText(text);
				}
				return true;

			case "builtin.hex.clearSelection":
				_selectionAnchor = -1;
				_selectionEnd = -1;
				OnSelectionUpdated();
				return true;

			case "builtin.hex.scrollUpLine":
				ScrollBy(-1);
				return true;

			case "builtin.hex.scrollDownLine":
				ScrollBy(1);
				return true;

			case "builtin.hex.scrollUpPage":
				ScrollBy(-_visibleLines);
				return true;

			case "builtin.hex.scrollDownPage":
				ScrollBy(_visibleLines);
				return true;

			case "builtin.hex.scrollToStart":
				_scrollBar.Value = 0;
				return true;

			case "builtin.hex.scrollToEnd":
				_scrollBar.Value = Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1);
				return true;

			// The move commands clear any selection, while the matching extend commands below keep
			// the anchor and select up to the new caret.
			case "builtin.hex.moveLeft":
				MoveCursorTo(Math.Max(0, _cursorPosition - 1), false);
				return true;

			case "builtin.hex.moveRight":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + 1), false);
				return true;

			case "builtin.hex.moveUp":
				MoveCursorTo(Math.Max(0, _cursorPosition - _bytesPerLine), false);
				return true;

			case "builtin.hex.moveDown":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + _bytesPerLine), false);
				return true;

			case "builtin.hex.movePageUp":
				MoveCursorTo(Math.Max(0, _cursorPosition - pageSize), false);
				return true;

			case "builtin.hex.movePageDown":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + pageSize), false);
				return true;

			case "builtin.hex.moveToStart":
				MoveCursorTo(0, false);
				return true;

			case "builtin.hex.moveToEnd":
				MoveCursorTo(Math.Max(0, _fileLength - 1), false);
				return true;

			case "builtin.hex.extendLeft":
				MoveCursorTo(Math.Max(0, _cursorPosition - 1), true);
				return true;

			case "builtin.hex.extendRight":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + 1), true);
				return true;

			case "builtin.hex.extendUp":
				MoveCursorTo(Math.Max(0, _cursorPosition - _bytesPerLine), true);
				return true;

			case "builtin.hex.extendDown":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + _bytesPerLine), true);
				return true;

			case "builtin.hex.extendPageUp":
				MoveCursorTo(Math.Max(0, _cursorPosition - pageSize), true);
				return true;

			case "builtin.hex.extendPageDown":
				MoveCursorTo(Math.Min(_fileLength - 1, _cursorPosition + pageSize), true);
				return true;

			case "builtin.hex.extendToStart":
				MoveCursorTo(0, true);
				return true;

			case "builtin.hex.extendToEnd":
				MoveCursorTo(Math.Max(0, _fileLength - 1), true);
				return true;

			default:
				return false;
		}
	}

	private void MoveCursorTo(long newPos, bool extendSelection)
	{
		// Nothing changes when the caret stays put and there is no selection to clear, which
		// avoids a redundant repaint and event.
		if (newPos == _cursorPosition && !extendSelection && _selectionAnchor < 0 && _selectionEnd < 0)
			return;

		if (extendSelection)
		{
			// An existing selection keeps its anchor; otherwise the anchor is the caret before the
			// move.
			var anchor = _selectionAnchor >= 0 && _selectionEnd >= 0 ? _selectionAnchor : _cursorPosition;
			_cursorPosition = newPos;
			_selectionAnchor = anchor;
			// The end stops one byte short of the new caret, toward the anchor. Anchor 10 moving
			// to 13 selects 10 to 12, moving to 7 selects 8 to 10, and returning to 10 clears the
			// selection.
			_selectionEnd = newPos == anchor ? -1 : newPos > anchor ? newPos - 1 : newPos + 1;
		}
		else
		{
			_cursorPosition = newPos;
			_selectionAnchor = -1;
			_selectionEnd = -1;
		}

		SaveCursorPosition();
		// Falling back to the hex column on keyboard navigation keeps the cursor/scroll behavior the user expects;
		// the user can switch to ASCII by clicking in that pane.
		if (extendSelection && _activeColumn == HexColumnKind.None)
			_activeColumn = HexColumnKind.Hex;

		// The window is moved to the caret first; scrolling in EnsureCursorVisible then triggers
		// OnViewportChanged, which may reload the window around the new view.
		EnsureWindowContains(_cursorPosition);
		EnsureCursorVisible();
		OnSelectionUpdated();
	}

	private void ScrollBy(int lines)
	{
		var maxScroll = Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1);
		// Clamped to the same top value the scroll bar can reach, so paging past either end stops
		// at the first or last page.
		_scrollBar.Value = Math.Clamp(_scrollBar.Value + lines, 0, maxScroll);
	}

	private void OnViewportChanged()
	{
		// Any scroll-bar change, whether from the user or from code, reloads the window if the new
		// view is not covered, before repainting.
		EnsureViewportWindowLoaded();
		Invalidate();
	}

	private void EnsureCursorVisible()
	{
		if (_bytesPerLine <= 0 || _fileLength == 0)
			return;

		var cursorLine = (int)(_cursorPosition / _bytesPerLine);
		var firstVisibleLine = _scrollBar.Value;
		if (cursorLine < firstVisibleLine)
		{
			_scrollBar.Value = cursorLine;
		}
		else if (cursorLine >= firstVisibleLine + _visibleLines)
		{
			_scrollBar.Value = Math.Min(cursorLine - _visibleLines + 1, Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1));
		}
	}

	private void SaveCursorPosition()
	{
		// The dictionary is static and ignores case, so every control opened on the same path, in
		// any letter case, shares and restores this caret.
		_cursorPositions[_filePath] = _cursorPosition;
	}

	private void OnSelectionUpdated()
	{
		Invalidate();
		SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Both bounds are -1 unless both anchor and end are set, so callers only need to check
	/// SelectionMin.
	/// </summary>
	private long SelectionMin => _selectionAnchor < 0 || _selectionEnd < 0 ? -1 : Math.Min(_selectionAnchor, _selectionEnd);
	private long SelectionMax => _selectionAnchor < 0 || _selectionEnd < 0 ? -1 : Math.Max(_selectionAnchor, _selectionEnd);

	private string? CopySelectedBytes(HexColumnKind column)
	{
		var selMin = SelectionMin;
		// At most one window's worth (4 MiB) of the selection is copied.
		var selMax = Math.Min(SelectionMax, selMin + HexPreviewLogic.WINDOW_SIZE_BYTES - 1);
		if (selMin < 0 || selMax < 0)
			return null;

		var sb = new StringBuilder();
		if (column == HexColumnKind.Hex)
		{
			// Hex output is uppercase pairs separated by single spaces, such as "0A FF 3C";
			// reading stops at the first byte that cannot be loaded.
			for (var pos = selMin; pos <= selMax; pos++)
			{
				if (!TryGetByte(pos, out var b))
					break;

				if (sb.Length > 0)
					sb.Append(' ');
				_ = sb.Append(b.ToString("X2"));
			}
		}
		else
		{
			for (var pos = selMin; pos <= selMax; pos++)
			{
				if (!TryGetByte(pos, out var b))
					break;
				// The character copy uses the display table, so bytes shown as '·' are copied as
				// '·' and not as their original values.
				_ = sb.Append(_asciiByteTextCache[b]);
			}
		}

		// Reading moved the loaded window to the selection; the visible lines are loaded again.
		EnsureViewportWindowLoaded();
		// An empty result returns null, and both copy callers skip the clipboard in that case.
		return sb.Length > 0 ? sb.ToString() : null;
	}

	private static string[] CreateHexByteTextCache()
	{
		var cache = new string[256];
		// Two uppercase hex digits per byte value, made once so painting does no number
		// formatting.
		for (var value = 0; value < cache.Length; value++)
			cache[value] = value.ToString("X2");

		return cache;
	}

	private string[] CreateAsciiByteTextCache()
	{
		var cache = new string[256];
		var encoding = _settings.AsciiMode == HexAsciiMode.Hide ? null : ResolveAsciiEncoding();
		for (var value = 0; value < cache.Length; value++)
		{
			var dataByte = (byte)value;
			char rendered;
			// Without an encoding only 0x20 to 0x7E are shown as themselves, and all other bytes
			// become '·'.
			if (encoding is null)
				rendered = dataByte < 0x20 || dataByte > 0x7E ? '·' : (char)dataByte;
			else
			{
				// Each byte is decoded by itself through the chosen code page; a byte that gives
				// no character or a control character is shown as '·'.
				var decoded = encoding.GetChars([dataByte]);
				rendered = decoded.Length == 0 || char.IsControl(decoded[0]) ? '·' : decoded[0];
			}
			cache[value] = rendered.ToString();
		}

		return cache;
	}

	private Font CreateConfiguredFont()
	{
		// An unknown style name falls back to Regular instead of failing.
		if (!Enum.TryParse<FontStyle>(_settings.FontStyle, ignoreCase: true, out var fontStyle))
			fontStyle = FontStyle.Regular;

		try
		{
			var font = new Font(_settings.FontFamily, _settings.FontSizeInPoints, fontStyle);
			// An unknown family is replaced by a sans serif font rather than refused, so it falls
			// back to Consolas at the configured size here.
			if (string.Equals(font.Name, _settings.FontFamily, StringComparison.OrdinalIgnoreCase))
				return font;

			font.Dispose();
			return new Font("Consolas", _settings.FontSizeInPoints, FontStyle.Regular);
		}
		catch (ArgumentException)
		{
			// An invalid size or a style the family lacks falls back to Consolas at the default
			// size.
			return new Font("Consolas", new HexPreviewSettings().FontSizeInPoints, FontStyle.Regular);
		}
	}

	private int ResolveBytesPerLine()
	{
		// A positive setting is used as given; otherwise the width is fitted to the client area.
		if (_settings.BytesPerLine > 0)
			return _settings.BytesPerLine;

		using var graphics = CreateGraphics();
		var charWidth = Math.Max(6f, TextRenderer.MeasureText(graphics, "0", Font, Size.Empty, TextFormatFlags.NoPadding).Width);
		// Example: client width 1000 with a 17-pixel scroll bar leaves 951; at 8 pixels per digit
		// that is 118 columns, minus 12 for the offset prefix, divided by 4 columns per byte
		// (three hex, one character) gives 26.
		var width = Math.Max(320, ClientSize.Width - _scrollBar.Width - 32);
		const int prefixColumns = 12;
		var raw = (int)((width / charWidth - prefixColumns) / 4f);
		// The fitted value is rounded down to a multiple of 8 and kept between 8 and 64, so 26
		// becomes 24.
		return Math.Clamp(raw / 8 * 8, 8, 64);
	}

	private Encoding ResolveAsciiEncoding()
	{
		return _settings.AsciiMode switch
		{
			HexAsciiMode.Oem => Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
			HexAsciiMode.Ansi => Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage),
			_ => Encoding.ASCII
		};
	}

	private void LoadWindowAround(long targetPosition)
	{
		if (_stream is null)
			return;

		_windowStart = HexPreviewLogic.GetWindowStart(_fileLength, targetPosition);

		var windowCount = HexPreviewLogic.GetWindowByteCount(_fileLength);
		_windowData = new byte[windowCount];
		_stream.Position = _windowStart;
		var totalRead = 0;
		// Stream.Read may return fewer bytes than asked for, so reading repeats until the buffer
		// is full or the stream reports its end.
		while (totalRead < _windowData.Length)
		{
			var read = _stream.Read(_windowData, totalRead, _windowData.Length - totalRead);
			if (read <= 0)
				break;

			totalRead += read;
		}

		// At end of file the buffer is trimmed, so _windowData.Length is always the number of
		// bytes actually loaded.
		if (totalRead < _windowData.Length)
			Array.Resize(ref _windowData, totalRead);
	}

	private void EnsureViewportWindowLoaded()
	{
		if (_stream is null || _bytesPerLine <= 0 || _fileLength <= 0 || _visibleLines <= 0)
			return;

		var viewportStart = (long)_scrollBar.Value * _bytesPerLine;
		// Example: scroll value 10, 16 bytes per line and 20 visible lines give bytes 160 to 479,
		// capped at the last byte of the file.
		var viewportBytes = (long)Math.Max(1, _visibleLines) * _bytesPerLine;
		var viewportEnd = Math.Min(_fileLength - 1, viewportStart + viewportBytes - 1);

		if (HexPreviewLogic.DoesViewportRequireWindowReload(viewportStart, viewportEnd, _windowStart, _windowData.Length, _fileLength))
			LoadWindowAround(viewportStart);
	}

	private void EnsureWindowContains(long position)
	{
		if (_stream is null)
			return;

		// Reloads when the position is outside the window, or when the shared policy decides the
		// position is too close to the window edge.
		if (position < _windowStart ||
			position >= _windowStart + _windowData.Length ||
			HexPreviewLogic.ShouldReloadWindow(position, _windowStart, _windowData.Length, _fileLength))
			LoadWindowAround(position);
	}

	private bool TryGetByte(long absolutePosition, out byte value)
	{
		// This may replace _windowData, so any span taken from the earlier window must not be used
		// after calling it.
		EnsureWindowContains(absolutePosition);
		return TryGetLoadedByte(absolutePosition, out value);
	}

	private bool TryGetLoadedByte(long absolutePosition, out byte value)
	{
		// Reads only the current window and never loads; out-of-window positions yield 0 and
		// false.
		var index = absolutePosition - _windowStart;
		if (index < 0 || index >= _windowData.Length)
		{
			value = 0;
			return false;
		}

		value = _windowData[index];
		return true;
	}

	// Translate a navigation keystroke into a 64-bit file position. Used only when the file is too large
	// to map into the int-based byte indexing pipeline (i.e. _fileLength > int.MaxValue).
	private bool TryResolveLargeFileMove(Keys keyData, out long targetPosition, out bool extendSelection)
	{
		targetPosition = _cursorPosition;
		extendSelection = false;

		if (_fileLength <= 0 || _bytesPerLine <= 0)
			return false;

		var modifiers = keyData & Keys.Modifiers;
		// Any modifier other than Shift, such as Ctrl or Alt, is not treated as navigation here.
		if ((modifiers & ~Keys.Shift) != 0)
			return false;

		extendSelection = (modifiers & Keys.Shift) != 0;

		var pageSize = (long)_visibleLines * _bytesPerLine;
		var key = keyData & Keys.KeyCode;
		// Each target is clamped to the file: Home gives 0, End gives the last byte, and keys not
		// listed give -1, which makes the method return false.
		targetPosition = key switch
		{
			Keys.Left => Math.Max(0, _cursorPosition - 1),
			Keys.Right => Math.Min(_fileLength - 1, _cursorPosition + 1),
			Keys.Up => Math.Max(0, _cursorPosition - _bytesPerLine),
			Keys.Down => Math.Min(_fileLength - 1, _cursorPosition + _bytesPerLine),
			Keys.PageUp => Math.Max(0, _cursorPosition - pageSize),
			Keys.PageDown => Math.Min(_fileLength - 1, _cursorPosition + pageSize),
			Keys.Home => 0,
			Keys.End => _fileLength - 1,
			_ => -1
		};

		return targetPosition >= 0;
	}
}
