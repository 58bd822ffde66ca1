/*
 * Keeps a terminal screen as a flat row-major array of character cells, a second array for the
 * inactive screen buffer and a list of scrolled-off rows as history, and turns every edit into
 * repaint requests. Writers bracket edits with LockBuffer and UnlockBuffer; the lock level decides
 * whether Print, EraseArea, MoveArea and scrolling repaint at once or whether UnlockBuffer later
 * compares the cells with a snapshot taken at lock time and invalidates only the changed runs.
 * Screen rows run from 0 to height-1, negative rows address history (-1 is the newest), and
 * _position, the number of history rows the view is scrolled back, is added to a cell row to get
 * its view row. Repainting goes through virtual hooks that do nothing here, Draw renders any
 * rectangle of the view through GDI, and the Save methods export the screen, optionally with
 * history, as text, ANSI, HTML or an image. Public state changes are made under one private lock
 * object.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rebex.TerminalEmulation.Core;
using Rebex.TerminalEmulation.Utilities;

namespace Rebex.TerminalEmulation {
    /// <summary>
    /// Holds the cell buffers, cursor, attributes, selection and history for one terminal view;
    /// disposing releases only the cached GDI brushes.
    /// </summary>
    internal class TerminalConsoleBase : IDisposable {
        /// <summary>
        /// Current lock level set by LockBuffer; the value cast from -1 means unlocked, so every
        /// guard tests the sign before comparing levels.
        /// </summary>
        private AutoWrapLevel _buffering;
        /// <summary>
        /// Count of whole-screen scrolls done since LockBuffer. UnlockBuffer uses it to shift the
        /// snapshot, the pixels, the saved cursor and the selection by the same number of rows.
        /// </summary>
        private int _scrolled;
        /// <summary>
        /// Snapshot of the visible cells taken by LockBuffer at levels above Low, the same size as
        /// _cells; UnlockBuffer compares it against _cells to find what to repaint.
        /// </summary>
        private TerminalCell[] _original;
        /// <summary>
        /// Cursor position at lock time, so UnlockBuffer can repaint the cell where the cursor used
        /// to be drawn.
        /// </summary>
        private Point _cursorOriginal;
        /// <summary>
        /// Cursor visibility at lock time; also used by SaveConsoleToStream as a slot to restore
        /// the visibility flag.
        /// </summary>
        private bool _cursorVisibleOriginal;
        /// <summary>
        /// History length at lock time; a different count at unlock raises OnScrollChanged.
        /// </summary>
        private int _historyCountOriginal;
        /// <summary>
        /// Options replaced only through Reset; Print reads AutoWrap, WrapImmediately and
        /// BackspaceWraps from it and Draw reads the colour scheme, so it has to be set before
        /// those run.
        /// </summary>
        private TerminalOptions _options;

        /// <summary>
        /// Disposes each cached brush and nulls its slot, so Draw and the Palette setter rebuild
        /// brushes on demand from the current palette.
        /// </summary>
        private void DisposeBrushes() {
            for (int i = 0; i < _brushes.Length; i++) {
                GdiSolidBrush brush = _brushes[i];
                if (brush != null) {
                    brush.Dispose();
                    _brushes[i] = null;
                }
            }
        }

        public void Dispose() {
            DisposeBrushes();
        }

        public void Reset(TerminalOptions options) {
            // Only swaps the options reference; cells, cursor and history are left as they are.
            _options = options;
        }

        /// <summary>
        /// Single lock for all buffer state; Monitor locks are reentrant, so methods that call each
        /// other under it, such as ClearSelection calling UnlockBuffer, do not deadlock.
        /// </summary>
        private readonly object _sync = new object();
        private int _width;
        private int _height;
        /// <summary>
        /// First row of the scroll region, inclusive.
        /// </summary>
        private int _areaTop;
        /// <summary>
        /// One past the last row of the scroll region; Print compares the cursor row against it to
        /// decide when to scroll.
        /// </summary>
        private int _areaBottom;
        /// <summary>
        /// How many history rows the view is scrolled back; a cell row y is shown at view row y +
        /// _position, and 0 means the live screen is shown.
        /// </summary>
        private int _position;
        /// <summary>
        /// Active screen cells, indexed as y * _width + x.
        /// </summary>
        private TerminalCell[] _cells;
        /// <summary>
        /// Inactive screen buffer; SetBufferMode swaps it with _cells.
        /// </summary>
        private TerminalCell[] _cellsBack;
        /// <summary>
        /// Which buffer _cells currently holds; the alternate buffer does not add scrolled rows to
        /// history.
        /// </summary>
        private ScreenBufferMode _activeBuffer;
        /// <summary>
        /// Scrolled-off rows as TerminalCell arrays, index 0 being the newest (row -1). Rows are
        /// trimmed, so they can be shorter or longer than the current width.
        /// </summary>
        private readonly System.Collections.ArrayList _history;
        /// <summary>
        /// Cap on history rows; in the alternate buffer history may exceed it by _height rows
        /// holding the saved normal screen.
        /// </summary>
        private int _historyMax;
        /// <summary>
        /// One blank row at the current width, rebuilt on every resize; used to pad new cells,
        /// short history rows and snapshot rows.
        /// </summary>
        private TerminalCell[] _empty;
        private Point _cursor;
        private bool _cursorVisible;
        /// <summary>
        /// Selection mode; the value cast from -1 means nothing is selected.
        /// </summary>
        private TextSelectionMode _selection = (TextSelectionMode)(-1);
        /// <summary>
        /// Selection start in cell coordinates, with negative Y addressing history rows.
        /// </summary>
        private Point _selectionStart;
        /// <summary>
        /// Selection end, inclusive: GetSelectedText and InvalidateSelection both include the cell
        /// at this X.
        /// </summary>
        private Point _selectionEnd;
        /// <summary>
        /// Current attributes; Print stamps them into each written cell and the blank-fill helpers
        /// use the two colour indices.
        /// </summary>
        private int _foreIndex;
        private int _backIndex;
        private ConsoleUnderline _underline;
        private TextIntensity _intensity;
        private TextBlinkMode _blink;
        private bool _italic;
        private TerminalPalette _palette;
        /// <summary>
        /// Brush cache for palette indices 0 to 15; Draw creates and disposes separate brushes for
        /// indices of 16 or more.
        /// </summary>
        private GdiSolidBrush[] _brushes = new GdiSolidBrush[16];
        /// <summary>
        /// Scratch rectangles shared by InvalidateBlockSelection and EraseUncovered; both run under
        /// _sync.
        /// </summary>
        private System.Drawing.Rectangle[] _rectangles = new System.Drawing.Rectangle[4];

        /// <summary>
        /// The buffers start empty so ResizeBuffers, growing from 0x0, copies no rows and fills
        /// every row from the blank template.
        /// </summary>
        public TerminalConsoleBase(int width, int height) {
            _cursor = new Point(0, 0);
            // Set before ResizeBuffers so the blank row template and the first fill use this
            // foreground index.
            _foreIndex = 7;
            // Goes through the Palette setter, which also creates brush 0 that Draw relies on.
            Palette = TerminalPalette.Ansi;
            _cells = new TerminalCell[0];
            _cellsBack = new TerminalCell[0];
            _original = new TerminalCell[0];
            // The console starts unlocked.
            _buffering = (AutoWrapLevel)(-1);
            ResizeBuffers(width, height);
            _history = new System.Collections.ArrayList();
            _cursorVisible = true;
            _historyMax = 256;
            FillBlank(0, 0, _width, _height);
        }

        /// <summary>
        /// Builds a row of count blank cells in the current colours with no text attributes;
        /// ResizeBuffers uses it as the padding template.
        /// </summary>
        private TerminalCell[] CreateBlankRow(int count) {
            TerminalCell cell = new TerminalCell();
            cell.Character = ' ';
            cell.BackColor = _backIndex;
            cell.ForeColor = _foreIndex;
            cell.Italic = false;
            cell.Underline = ConsoleUnderline.None;
            cell.Bold = false;
            cell.Blink = false;
            var cells = new TerminalCell[count];
            for (int i = 0; i < count; i++) cells[i] = cell;
            return cells;
        }

        /// <summary>
        /// Wraps a bare action in event arguments and forwards it to the overload that derived
        /// classes override.
        /// </summary>
        protected virtual void OnRemoteCommand(RequestedAction command) {
            OnRemoteCommand(new ActionRequestEventArgs(command));
        }

        /// <summary>
        /// Hook for actions such as the bell or a resize request; does nothing here.
        /// </summary>
        protected virtual void OnRemoteCommand(ActionRequestEventArgs args) {
        }

        /// <summary>
        /// Only passes the request on as a ResizeScreen action carrying the size; the buffers
        /// change later, when something calls Resize.
        /// </summary>
        protected virtual void OnRemoteResize(int width, int height) {
            OnRemoteCommand(new ActionRequestEventArgs(RequestedAction.ResizeScreen, null, width, height));
        }

        public void RequestAction(RequestedAction e) {
            OnRemoteCommand(e);
        }

        public void RequestAction(ActionRequestEventArgs e) {
            OnRemoteCommand(e);
        }

        /// <summary>
        /// Must be called with the buffer locked. It unlocks, which flushes pending repaint, so the
        /// handler runs unlocked and may call Resize, which refuses a locked buffer; the finally
        /// relocks at the same level even if the handler throws. Sizes are clamped to 8..1024
        /// columns and 6..1024 rows: RequestResize(2000, 3) raises OnRemoteResize(1024, 6).
        /// </summary>
        public void RequestResize(int width, int height) {
            AutoWrapLevel buffering;
            // The lock level is read and released under _sync, but the handler and the relock run
            // outside it.
            lock (_sync) {
                if ((int)_buffering < 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is not locked.");
                buffering = _buffering;
                UnlockBuffer();
            }
            try {
                width = Math.Min(Math.Max(width, 8), 1024);
                height = Math.Min(Math.Max(height, 6), 1024);
                OnRemoteResize(width, height);
            } finally {
                LockBuffer(buffering);
            }
        }

        /// <summary>
        /// Refuses a locked buffer, because a resize reallocates the snapshot that UnlockBuffer
        /// compares against. The selection is cleared first since its coordinates may fall outside
        /// the new size.
        /// </summary>
        public void Resize(int width, int height) {
            lock (_sync) {
                if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                ClearSelection();
                ResizeBuffers(width, height);
            }
        }

        /// <summary>
        /// Keeps the top-left overlap of the old cells in both buffers, pads new columns and rows
        /// with blanks, resets the scroll region to the full screen and clamps the cursor. From
        /// 80x24 to 100x20, rows 0..19 keep their first 80 cells and gain 20 blanks each, and old
        /// rows 20..23 are dropped.
        /// </summary>
        private void ResizeBuffers(int width, int height) {
            _areaTop = 0;
            _areaBottom = height;
            var newCells = new TerminalCell[width * height];
            var newBack = new TerminalCell[width * height];
            // The snapshot is reallocated empty; this is acceptable because Resize only runs
            // unlocked and LockBuffer fills a new snapshot.
            _original = new TerminalCell[width * height];
            // Rebuilt before the copy loops, which pad from it at the new width.
            _empty = CreateBlankRow(width);

            // Reads the old _width and _height, which stay unchanged until the end of this method.
            int copyWidth = Math.Min(width, _width);
            int copyHeight = Math.Min(height, _height);

            int index = 0;
            for (int y = 0; y < copyHeight; y++) {
                // Source offsets use the old row width; destination rows advance by the new width.
                Array.Copy(_cells, y * _width, newCells, index, copyWidth);
                Array.Copy(_cellsBack, y * _width, newBack, index, copyWidth);
                if (width > copyWidth) {
                    Array.Copy(_empty, 0, newCells, index + copyWidth, width - copyWidth);
                    Array.Copy(_empty, 0, newBack, index + copyWidth, width - copyWidth);
                }
                index += width;
            }
            if (height > copyHeight) {
                for (int y = copyHeight; y < height; y++) {
                    Array.Copy(_empty, 0, newCells, index, width);
                    Array.Copy(_empty, 0, newBack, index, width);
                    index += width;
                    // In the alternate buffer, history also holds the normal screen's rows, and
                    // SetBufferMode removes exactly _height of them when switching back. Each added
                    // screen row therefore gets an empty history row to keep that count balanced.
                    if (_activeBuffer == ScreenBufferMode.Alternate) {
                        _history.Insert(0, new TerminalCell[0]);
                    }
                }
            }
            // Clamped inside the new screen; history, _position and the selection are left as they
            // are.
            _cursor.X = Math.Min(_cursor.X, width - 1);
            _cursor.Y = Math.Min(_cursor.Y, height - 1);
            _cells = newCells;
            _cellsBack = newBack;
            // Assigned last because every copy above reads the old dimensions.
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Null is rejected and assigning the same instance does nothing. A new palette drops all
        /// cached brushes, since their colours may no longer match, and rebuilds brush 0 because
        /// Draw starts from _brushes[0] without a null check.
        /// </summary>
        public TerminalPalette Palette {
            get { return _palette; }
            set {
                if (value == null)
                    throw new ArgumentNullException("value");

                if (ReferenceEquals(_palette, value))
                    return;
                _palette = value;
                DisposeBrushes();
                _brushes[0] = new GdiSolidBrush(_palette.GetColor(0));
            }
        }

        /// <summary>
        /// Raw palette index with no range check; Draw caches brushes only for indices below 16.
        /// </summary>
        public int ForeColor {
            get { return _foreIndex; }
            set { _foreIndex = value; }
        }

        public int BackColor {
            get { return _backIndex; }
            set { _backIndex = value; }
        }

        /// <summary>
        /// With no options or the Color scheme, returns the palette colour of the current
        /// background index. Otherwise the scheme remaps the colour pair using the current
        /// attributes and the remapped background is returned; the style it computes is not used
        /// here.
        /// </summary>
        internal Color BackgroundColor {
            get {
                if (_options == null || _options.ColorScheme == ColorScheme.Color)
                    return _palette.GetColor(_backIndex);

                FontStyle style;
                int foreground = _foreIndex;
                int background = _backIndex;
                _options.ApplyColorScheme(_palette, _italic, _underline, _intensity == TextIntensity.Bold, _blink != TextBlinkMode.None, ref foreground, ref background, out style);

                return _palette.GetColor(background);
            }
        }

        public ConsoleUnderline Underline {
            get { return _underline; }
            set { _underline = value; }
        }

        public TextIntensity Intensity {
            get { return _intensity; }
            set { _intensity = value; }
        }

        public TextBlinkMode Blinking {
            get { return _blink; }
            set { _blink = value; }
        }

        public bool Italic {
            get { return _italic; }
            set { _italic = value; }
        }

        public int ScrollRegionTop {
            get { return _areaTop; }
        }

        /// <summary>
        /// Converts the exclusive internal bottom to an inclusive row number.
        /// </summary>
        public int ScrollRegionBottom {
            get { return _areaBottom - 1; }
        }

        /// <summary>
        /// Takes inclusive rows. A negative top becomes 0 and a negative bottom that passes the
        /// checks means the last row; only -1 escapes the bottom &lt;= top check.
        /// SetScrollRegion(2, 10) stores top 2 and bottom 11; SetScrollRegion(5, -1) spans rows 5
        /// to the end.
        /// </summary>
        public void SetScrollRegion(int top, int bottom) {
            lock (_sync) {
                if (bottom <= top && bottom != -1)
                    throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Invalid scroll area.");
                if (bottom >= _height)
                    throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Invalid scroll area.");
                if (top < 0) {
                    _areaTop = 0;
                } else {
                    _areaTop = top;
                }
                if (bottom < 0) {
                    _areaBottom = _height;
                } else {
                    _areaBottom = bottom + 1;
                }
            }
        }

        public int ScrollPosition {
            get { return _position; }
        }

        /// <summary>
        /// Capped at the maximum because in the alternate buffer history also holds the saved
        /// normal screen.
        /// </summary>
        public int HistoryLength {
            get {
                lock (_sync) {
                    return Math.Min(_history.Count, _historyMax);
                }
            }
        }

        /// <summary>
        /// Jumps back to the live screen first, outside the lock; SetScrollPosition and the check
        /// below both refuse a locked buffer.
        /// </summary>
        public int HistoryMaxLength {
            get { return _historyMax; }
            set {
                SetScrollPosition(0);
                int max;
                lock (_sync) {
                    if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                    if (_historyMax == value)
                        return;
                    // In the alternate buffer the _height rows of the saved normal screen are kept
                    // on top of the cap: with a cap of 100 and 24 rows, 124 entries survive. The
                    // oldest entries past that are removed, and the selection is cleared because
                    // it may point into them.
                    max = _historyMax = value;
                    if (_activeBuffer == ScreenBufferMode.Alternate)
                        max += _height;
                    if (_history.Count > max) {
                        ClearSelection();
                        _history.RemoveRange(max, _history.Count - max);
                    }
                }
            }
        }

        /// <summary>
        /// Invalidates the cells from start to end inclusive, in reading order for Standard mode or
        /// as the same column span on every row for Block mode, shifting rows by _position into
        /// view rows. Empty or reversed ranges do nothing. Standard from (5,2) to (3,4) on 80
        /// columns invalidates row 2 columns 5..79, all of row 3 and row 4 columns 0..3.
        /// </summary>
        private void InvalidateSelection(Point start, Point end) {
            if ((start.Y > end.Y) || (start.Y == end.Y && start.X >= end.X))
                return;
            for (int y = start.Y; y <= end.Y; y++) {
                int sx;
                if ((y != start.Y) && (_selection != TextSelectionMode.Block)) {
                    sx = 0;
                } else {
                    sx = start.X;
                }
                int ex;
                if ((y != end.Y) && (_selection != TextSelectionMode.Block)) {
                    ex = _width;
                } else {
                    ex = end.X + 1;
                }
                Invalidate(sx, y + _position, ex - sx, 1);
            }
        }

        /// <summary>
        /// Invalidates the part of oldRectangle that lies outside newRectangle, where newRectangle
        /// is the area that keeps its state. The plane around newRectangle is cut into four bands,
        /// above, below, left and right, each is clipped to oldRectangle, and the non-empty pieces
        /// are invalidated. An empty newRectangle invalidates all of oldRectangle.
        /// </summary>
        private void InvalidateBlockSelection(System.Drawing.Rectangle oldRectangle, System.Drawing.Rectangle newRectangle) {
            if ((newRectangle.IsEmpty) || (newRectangle.Width == 0) || (newRectangle.Height == 0)) {
                InvalidateSelection(oldRectangle.Location, oldRectangle.Location + oldRectangle.Size);
            } else {
                // The top band starts at -_historyMax so that parts of a block selection lying in
                // history rows are covered too.
                _rectangles[0] = new System.Drawing.Rectangle(0, -_historyMax, _width, newRectangle.Top + _historyMax);
                _rectangles[1] = new System.Drawing.Rectangle(0, newRectangle.Bottom, _width, _height - newRectangle.Bottom);
                _rectangles[2] = new System.Drawing.Rectangle(0, newRectangle.Top, newRectangle.Left, newRectangle.Height);
                _rectangles[3] = new System.Drawing.Rectangle(newRectangle.Right, newRectangle.Top, _width - newRectangle.Right, newRectangle.Height + _historyMax);
                for (int i = 0; i < 4; i++) {
                    System.Drawing.Rectangle oldClipped = System.Drawing.Rectangle.Intersect(_rectangles[i], oldRectangle);
                    if ((!oldClipped.IsEmpty) && (oldClipped.Width != 0) && (oldClipped.Height != 0)) {
                        InvalidateSelection(oldClipped.Location, oldClipped.Location + oldClipped.Size);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selection up by the given number of scrolled rows and clamps it at the oldest
        /// history row. Outside the normal buffer scrolled rows are not added to history, so an
        /// endpoint that was on screen stops at row 0. In Standard mode a clamped endpoint also
        /// moves to column 0, and a selection that collapses is dropped. Selection (3,1)-(10,2)
        /// scrolled by 2 in the normal buffer becomes (3,-1)-(10,0).
        /// </summary>
        private void ScrollSelection(int scrolled) {
            if ((int)_selection < 0)
                return;
            int minY = -_history.Count;
            int maxY = minY;
            if (_activeBuffer != ScreenBufferMode.Normal) {
                // Checked before the shift, so only endpoints that started on screen are held at
                // row 0.
                if (_selectionStart.Y >= 0) {
                    minY = 0;
                }
                if (_selectionEnd.Y >= 0) {
                    maxY = 0;
                }
            }
            _selectionStart.Y -= scrolled;
            _selectionEnd.Y -= scrolled;
            if (_selectionStart.Y < minY) {
                _selectionStart.Y = minY;
                if (_selection == TextSelectionMode.Standard) {
                    _selectionStart.X = 0;
                }
            }
            if (_selectionEnd.Y < maxY) {
                _selectionEnd.Y = maxY;
                if (_selection == TextSelectionMode.Standard) {
                    _selectionEnd.X = 0;
                }
            }
            if ((_selectionStart.Y > _selectionEnd.Y) || (_selectionStart.Y == _selectionEnd.Y && _selectionStart.X >= _selectionEnd.X)) {
                _selection = (TextSelectionMode)(-1);
            }
        }

        /// <summary>
        /// Clears the selection and repaints it. When locked it unlocks first, so the pending
        /// repaint is flushed and the invalidation is not merged into the snapshot compare, then
        /// relocks at the same level, which takes a new snapshot.
        /// </summary>
        private void ClearSelection() {
            if ((int)_selection >= 0) {
                AutoWrapLevel buffering = _buffering;
                if ((int)buffering >= 0) {
                    UnlockBuffer();
                }
                // Cleared before invalidating so the repaint draws the cells unselected.
                _selection = (TextSelectionMode)(-1);
                InvalidateSelection(_selectionStart, _selectionEnd);
                if ((int)buffering >= 0) {
                    LockBuffer(buffering);
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or nothing is collected. History rows are read up
        /// to their stored length; screen rows lose trailing spaces. Block mode ends every row with
        /// a newline, Standard mode every row but the last; trailing newlines then collapse to one
        /// and each newline becomes CRLF. A block over "ab" and "cd" gives "ab\r\ncd\r\n".
        /// </summary>
        public string GetSelectedText() {
            lock (_sync) {
                if ((int)_selection < 0) return null;
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                for (int y = _selectionStart.Y; y <= _selectionEnd.Y; y++) {
                    // Rows below the screen end the copy.
                    if ((y >= _height))
                        break;
                    int sx, ex;
                    if ((y != _selectionStart.Y) && (_selection != TextSelectionMode.Block)) {
                        sx = 0;
                    } else {
                        sx = _selectionStart.X;
                    }
                    if ((y != _selectionEnd.Y) && (_selection != TextSelectionMode.Block)) {
                        ex = _width - 1;
                    } else {
                        ex = _selectionEnd.X;
                    }
                    if (y < 0) {
                        // Row -1 maps to history index 0, the newest row.
                        int historyIndex = -y - 1;
                        if (historyIndex < _history.Count) {
                            TerminalCell[] line = (TerminalCell[])_history[historyIndex];
                            for (int x = sx; (x < line.Length) && (x <= ex); x++) {
                                result.Append(line[x].Character);
                            }
                        }
                    } else {
                        int index = y * _width;
                        int lastX = _width - 1;
                        // Finds the last non-space cell; a blank row leaves lastX at -1 and adds
                        // no characters.
                        for (; lastX >= 0; lastX--) {
                            if (_cells[index + lastX].Character != ' ')
                                break;
                        }
                        for (int x = sx; (x <= lastX) && (x <= ex); x++) {
                            result.Append(_cells[index + x].Character);
                        }
                    }
                    if ((_selection == TextSelectionMode.Block) || (y < _selectionEnd.Y)) {
                        result.Append('\n');
                    }
                }
                if (result.Length == 0)
                    return null;

                // Trailing newlines are stripped and, if there were any, a single one is put back,
                // so blank rows at the end of the selection do not pile up.
                bool finalNewLine = (result[result.Length - 1] == '\n');
                while (result.Length > 0) {
                    if (result[result.Length - 1] != '\n')
                        break;
                    result.Length -= 1;
                }
                if (finalNewLine)
                    result.Append('\n');
                return result.ToString().Replace("\n", "\r\n");
            }
        }

        /// <summary>
        /// Selects the run of non-space cells around location on one row, in history or on screen.
        /// A location outside the screen and history, past the end of a trimmed history row, or on
        /// a space ends with no selection, because Select treats equal or reversed endpoints as
        /// none. In a row "ls -la", a click at column 4 selects columns 3..5.
        /// </summary>
        public void SelectWord(Point location, bool block) {
            lock (_sync) {
                TerminalCell[] cells;
                int row;
                if ((location.Y < -_history.Count) || (location.Y >= _height) || (location.X < 0) || (location.X >= _width)) {
                    Select(Point.Empty, Point.Empty, block); return;
                }
                if (location.Y < 0) {
                    // History rows are separate arrays, so the row offset is 0 and bounds come
                    // from the row's own length.
                    cells = (TerminalCell[])_history[-location.Y - 1]; row = 0;
                    if (location.X >= cells.Length) {
                        Select(Point.Empty, Point.Empty, block); return;
                    }
                } else {
                    cells = _cells; row = location.Y * _width;
                }
                Point wordStart = location;
                // Scans left until a space; wordStart keeps the leftmost non-space column.
                for (int x = location.X; x >= 0; x--) {
                    if (cells[row + x].Character == ' ')
                        break;
                    wordStart.X = x;
                }
                Point wordEnd = location;
                // Scans right, stopping at a space, the screen width or the end of a trimmed
                // history row.
                for (int x = location.X; x < _width; x++) {
                    if ((x >= cells.Length) || (cells[row + x].Character == ' '))
                        break;
                    wordEnd.X = x;
                }
                Select(wordStart, wordEnd, block);
            }
        }

        /// <summary>
        /// Refuses a locked buffer. Endpoints equal to the current ones return at once, even if the
        /// mode differs. Reversed or empty ranges mean no selection. Only cells whose selected
        /// state changes are invalidated, and the new state is stored before Update repaints.
        /// </summary>
        public void Select(Point startCell, Point stopCell, bool block) {
            lock (_sync) {
                if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                if ((startCell == _selectionStart) && (stopCell == _selectionEnd))
                    return;
                TextSelectionMode selection = block ? TextSelectionMode.Block : TextSelectionMode.Standard;
                if ((startCell.Y > stopCell.Y) || (startCell.Y == stopCell.Y && startCell.X >= stopCell.X)) {
                    selection = (TextSelectionMode)(-1);
                }
                // A mode change, including selecting from nothing or clearing, repaints the whole
                // new or the whole old range.
                if (_selection != selection) {
                    if ((int)selection >= 0) {
                        InvalidateSelection(startCell, stopCell);
                    } else {
                        InvalidateSelection(_selectionStart, _selectionEnd);
                    }
                } else if (_selection == TextSelectionMode.Standard) {
                    // Ranges that do not overlap are repainted in full, the old one and the new
                    // one.
                    if ((startCell.Y > _selectionEnd.Y) || ((startCell.Y == _selectionEnd.Y) && (startCell.X >= _selectionEnd.X)) || (stopCell.Y < _selectionStart.Y || (stopCell.Y == _selectionStart.Y) && (stopCell.X <= _selectionStart.X))) {
                        InvalidateSelection(_selectionStart, _selectionEnd);
                        InvalidateSelection(startCell, stopCell);
                    } else {
                        // Overlapping Standard ranges repaint only the four possible edge
                        // differences: the start moved earlier, the end moved later, the end moved
                        // earlier, or the start moved later.
                        if ((startCell.Y < _selectionStart.Y) || ((startCell.Y == _selectionStart.Y) && (startCell.X < _selectionStart.X))) {
                            InvalidateSelection(startCell, _selectionStart);
                        }
                        if ((stopCell.Y > _selectionEnd.Y) || ((stopCell.Y == _selectionEnd.Y) && (stopCell.X > _selectionEnd.X))) {
                            InvalidateSelection(_selectionEnd, stopCell);
                        }
                        if ((stopCell.Y < _selectionEnd.Y) || ((stopCell.Y == _selectionEnd.Y) && (stopCell.X < _selectionEnd.X))) {
                            InvalidateSelection(stopCell, _selectionEnd);
                        }
                        if ((startCell.Y > _selectionStart.Y) || ((startCell.Y == _selectionStart.Y) && (startCell.X > _selectionStart.X))) {
                            InvalidateSelection(_selectionStart, startCell);
                        }
                    }
                } else {
                    // Block selections are compared as rectangles; each rectangle minus the shared
                    // part is repainted.
                    System.Drawing.Rectangle oldRectangle = new System.Drawing.Rectangle(_selectionStart.X, _selectionStart.Y, _selectionEnd.X - _selectionStart.X, _selectionEnd.Y - _selectionStart.Y);
                    System.Drawing.Rectangle newRectangle = new System.Drawing.Rectangle(startCell.X, startCell.Y, stopCell.X - startCell.X, stopCell.Y - startCell.Y);
                    System.Drawing.Rectangle intersection = System.Drawing.Rectangle.Intersect(oldRectangle, newRectangle);
                    InvalidateBlockSelection(oldRectangle, intersection);
                    InvalidateBlockSelection(newRectangle, intersection);
                }
                _selection = selection;
                _selectionStart = startCell;
                _selectionEnd = stopCell;
                Update();
            }
        }

        /// <summary>
        /// Clamps the position to 0..history length and refuses a locked buffer. The variable
        /// oldPosition holds old minus new position: positive moves pixels up and repaints the
        /// bottom rows, negative moves them down and repaints the top, and a shift of a full screen
        /// or more repaints everything. From 10 to 4 on 24 rows, rows 6..23 move to 0 and rows
        /// 18..23 are invalidated.
        /// </summary>
        public void SetScrollPosition(int position) {
            int oldPosition;
            lock (_sync) {
                if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                position = Math.Min(Math.Max(position, 0), _history.Count);
                if (_position == position)
                    return;
                oldPosition = _position - position;
                _position = position;
                // Raised before the pixels move; the hook sees the new position.
                OnScrollChanged();
                if (Math.Abs(oldPosition) >= _height) {
                    Invalidate(0, 0, _width, _height);
                } else if (oldPosition > 0) {
                    MovePixels(0, oldPosition, _width, _height - oldPosition, 0, 0);
                    Invalidate(0, _height - oldPosition, _width, oldPosition);
                } else {
                    MovePixels(0, 0, _width, _height + oldPosition, 0, -oldPosition);
                    Invalidate(0, 0, _width, -oldPosition);
                }
                Update();
            }
        }

        /// <summary>
        /// Starts a batch of edits; Auto is treated as Normal. It throws if already locked, records
        /// the cursor and history length and resets the scroll count. At Low and below no snapshot
        /// is taken, because edits repaint as they happen. Above Low the visible cells are copied
        /// into _original, so that UnlockBuffer can compare against them.
        /// </summary>
        public void LockBuffer(AutoWrapLevel buffering) {
            if (buffering == AutoWrapLevel.Auto)
                buffering = AutoWrapLevel.Normal;
            int y, x;
            TerminalCell[] row;
            int count;
            lock (_sync) {
                if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                _buffering = buffering;
                _historyCountOriginal = _history.Count;
                _scrolled = 0;
                _cursorOriginal = _cursor;
                _cursorVisibleOriginal = _cursorVisible;
                if (buffering <= AutoWrapLevel.Low)
                    return;
                if (_position == 0) {
                    Array.Copy(_cells, 0, _original, 0, _cells.Length);
                } else {
                    // When scrolled back, the snapshot is the view: top rows from history, the
                    // rest from the screen. With position 2 and 5 rows, view rows 0 and 1 come
                    // from history[1] and history[0] and rows 2..4 from screen rows 0..2.
                    for (y = 0; y < _height; y++) {
                        x = y - _position;
                        if (x >= 0) {
                            Array.Copy(_cells, x * _width, _original, y * _width, _width);
                        } else {
                            x = -1 - x;
                            if (x < _history.Count) {
                                row = (TerminalCell[])_history[x];
                                count = Math.Min(row.Length, _width);
                                // History rows are trimmed and may be shorter than _width, so the
                                // rest of the snapshot row is padded with blank cells. Without the
                                // padding, stale cells from an earlier snapshot would be compared.
                                // Rows stored before the width shrank are cut to _width.
                                Array.Copy(row, 0, _original, y * _width, count);
                                Array.Copy(_empty, 0, _original, y * _width + count, _width - count);
                            } else {
                                // View rows older than the stored history are snapshotted as
                                // blanks.
                                Array.Copy(_empty, 0, _original, y * _width, _width);
                            }
                        }
                    }
                }
            }
        }

        public void UnlockBuffer() {
            lock (_sync) {
                // This is the end of a lock begun by LockBuffer. _buffering is reset first so that
                // anything called from here, such as the redraw hooks, sees the buffer as
                // unlocked.
                if ((int)_buffering < 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is not locked.");
                AutoWrapLevel buffering = _buffering;
                _buffering = (AutoWrapLevel)(-1);
                // History grew or shrank during the lock, so the scroll range changed.
                if (_historyCountOriginal != _history.Count) {
                    OnScrollChanged();
                }
                // At Low and below everything but the cursor was painted already; Low still
                // repaints the new and old cursor cells here, None repaints nothing.
                if (buffering <= AutoWrapLevel.Low) {
                    if (buffering > AutoWrapLevel.None) {
                        if (_cursorVisible && (_cursor.X < _width)) {
                            Invalidate(_cursor.X, _cursor.Y + _position, 1, 1);
                        }
                        if (_cursorVisibleOriginal) {
                            // The saved cursor row moves up with every scroll so it names the row
                            // where the cursor was drawn.
                            _cursorOriginal.Y -= _scrolled;
                            if ((_cursor != _cursorOriginal) || !_cursorVisible) {
                                // A cursor in the pending-wrap column (X equal to the width) has
                                // no cell to repaint.
                                if (_cursorOriginal.X < _width) {
                                    Invalidate(_cursorOriginal.X, _cursorOriginal.Y + _position, 1, 1);
                                }
                            }
                        }
                        Update();
                    }
                    return;
                }
                int selectionStart = 0;
                int selectionEnd = 0;
                int scrolledSelectionStart = 0;
                int scrolledSelectionEnd = 0;
                // Above Low, scrolling is applied to the snapshot and the pixels before comparing:
                // the kept rows shift up by _scrolled, so unchanged content that only moved is not
                // redrawn. The selection is scrolled too, and its flat offsets before and after
                // the shift are kept so cells whose selected state changed can be repainted.
                if (_scrolled > 0) {
                    if (_scrolled < _height) {
                        int scrolledStart = _scrolled * _width;
                        int keptCells = (_width * _height) - scrolledStart;
                        int keptRows = _height - _scrolled;
                        Array.Copy(_original, scrolledStart, _original, 0, keptCells);
                        MovePixels(0, _scrolled, _width, keptRows, 0, 0);
                    }
                    selectionStart = _selectionStart.Y * _width + _selectionStart.X;
                    selectionEnd = _selectionEnd.Y * _width + _selectionEnd.X;
                    ScrollSelection(_scrolled);
                    scrolledSelectionStart = _selectionStart.Y * _width + _selectionStart.X;
                    scrolledSelectionEnd = _selectionEnd.Y * _width + _selectionEnd.X;
                }
                int index = 0;
                // Screen row 0 appears at view row _position, so the comparison starts there; view
                // rows above it show history and are not compared.
                int offset = _position * _width;
                for (int y = _position; y < _height; y++) {
                    // On rows holding the new or old cursor, the cells at both cursor columns are
                    // always treated as changed so the cursor is redrawn or erased.
                    bool isCursor = (((y == _cursor.Y + _position) && _cursorVisible) || ((y == _cursorOriginal.Y + _position) && _cursorVisibleOriginal));
                    bool isSame = true;
                    int lastIsSame = 0;
                    // The extra pass at x == _width counts as unchanged and closes any changed run
                    // still open at the end of the row.
                    for (int x = 0; x <= _width; x++) {
                        bool cellIsSame;
                        if (x < _width) {
                            cellIsSame = false;
                            if ((!isCursor) || ((x != _cursor.X) && (x != _cursorOriginal.X))) {
                                TerminalCell newCell = _cells[index];
                                TerminalCell oldCell = _original[offset];
                                if (newCell.BackColor == oldCell.BackColor && newCell.Character == oldCell.Character) {
                                    // For spaces only the character and background are compared,
                                    // so colour or attribute changes on blanks trigger no repaint.
                                    if (newCell.Character == ' ') {
                                        cellIsSame = true;
                                    } else if (newCell.ForeColor == oldCell.ForeColor && newCell.Bold == oldCell.Bold && newCell.Italic == oldCell.Italic && newCell.Underline == oldCell.Underline && newCell.Blink == oldCell.Blink) {
                                        cellIsSame = true;
                                    }
                                }
                            }
                            // A cell that is the same can still need repainting if scrolling moved
                            // the selection across it.
                            if (cellIsSame && ((int)_selection >= 0) && (_scrolled > 0)) {
                                bool isSelection = (selectionStart <= index) && (index <= selectionEnd);
                                bool wasSelection = (scrolledSelectionStart <= index) && (index <= scrolledSelectionEnd);
                                if (isSelection != wasSelection) {
                                    cellIsSame = false;
                                }
                            }
                            index++;
                            offset++;
                        } else {
                            cellIsSame = true;
                        }
                        // Run-length grouping: when the state flips, a finished changed run is
                        // invalidated as one rectangle. On a 10-column row where cells 3..5
                        // differ, the flip at x=3 opens a run and the flip at x=6 invalidates
                        // columns 3..5.
                        if (cellIsSame != isSame) {
                            if (!isSame) {
                                Invalidate(lastIsSame, y, x - lastIsSame, 1);
                            }
                            isSame = cellIsSame;
                            lastIsSame = x;
                        }
                    }
                }
                Update();
            }
        }

        /// <summary>
        /// Hook raised when history length or scroll position changes; does nothing here.
        /// </summary>
        internal virtual void OnScrollChanged() {
        }

        /// <summary>
        /// Hook that flushes pending invalidations to the screen; does nothing here.
        /// </summary>
        internal virtual void Update() {
        }

        /// <summary>
        /// Hook that marks a rectangle of view cells for redraw; does nothing here.
        /// </summary>
        internal virtual void Invalidate(int x, int y, int width, int height) {
        }

        /// <summary>
        /// Hook that clears a rectangle of view cells in the background colour; does nothing here.
        /// </summary>
        internal virtual void ErasePixels(int x, int y, int width, int height) {
        }

        /// <summary>
        /// Hook that copies already drawn view cells from one place to another; does nothing here.
        /// </summary>
        internal virtual void MovePixels(int srcX, int srcY, int width, int height, int dstX, int dstY) {
        }

        /// <summary>
        /// Moves a rectangle of cells within _cells through a temporary copy, so overlapping source
        /// and destination work in either direction. Pixels are not touched.
        /// </summary>
        private void MoveCells(int srcX, int srcY, int width, int height, int dstX, int dstY) {
            TerminalCell[] temp = new TerminalCell[width * height];
            for (int y = 0; y < height; y++) {
                Array.Copy(_cells, (y + srcY) * _width + srcX, temp, y * width, width);
            }
            for (int y = 0; y < height; y++) {
                Array.Copy(temp, y * width, _cells, (y + dstY) * _width + dstX, width);
            }
        }

        /// <summary>
        /// Fills a rectangle with blank cells in the current colours and no attributes; there is no
        /// bounds check, so callers validate the area first.
        /// </summary>
        private void FillBlank(int x, int y, int width, int height) {
            TerminalCell empty = new TerminalCell();
            empty.Character = ' ';
            empty.BackColor = _backIndex;
            empty.ForeColor = _foreIndex;
            empty.Italic = false;
            empty.Underline = ConsoleUnderline.None;
            empty.Bold = false;
            empty.Blink = false;
            int index = (y * _width) + x;
            for (int j = 0; j < height; j++) {
                for (int i = 0; i < width; i++) {
                    _cells[index + i] = empty;
                }
                index += _width;
            }
        }

        /// <summary>
        /// True only for a non-empty rectangle that lies fully on screen: on 80 columns, x 78 with
        /// width 3 fails because 81 exceeds 80.
        /// </summary>
        private bool IsValidArea(int x, int y, int width, int height) {
            if (x < 0 || y < 0 || width <= 0 || height <= 0)
                return false;
            int xmax = x + width;
            if (xmax > _width)
                return false;
            int ymax = y + height;
            if (ymax > _height)
                return false;
            return true;
        }

        /// <summary>
        /// This is the erase-area operation. Out-of-range areas do nothing. In modes 0 and 1 the
        /// area is repainted at once. In mode 1 the recorded cursor is marked hidden when it falls
        /// inside the erased area, so UnlockBuffer does not restore it.
        /// </summary>
        public void EraseArea(int x, int y, int width, int height) {
            if (!IsValidArea(x, y, width, height))
                return;
            lock (_sync) {
                // Cleared first because erasing changes the cells under the selection.
                ClearSelection();
                FillBlank(x, y, width, height);
                // At Low and below the erase is painted now: Update flushes pending invalidations
                // before the pixels are cleared.
                if (_buffering <= AutoWrapLevel.Low) {
                    Update();
                    ErasePixels(x, y + _position, width, height);
                    // At None the cursor is redrawn at once. At Low the scroll count is folded
                    // into the saved cursor and reset, so UnlockBuffer does not subtract it again,
                    // and a saved cursor inside the erased area is forgotten.
                    if (_buffering <= AutoWrapLevel.None) {
                        DrawCursor();
                    } else {
                        _cursorOriginal.Y -= _scrolled;
                        _scrolled = 0;
                        if ((_cursorOriginal.X >= x) && (_cursorOriginal.Y >= y) && (_cursorOriginal.X < (x + width)) && (_cursorOriginal.Y < (y + height))) {
                            _cursorVisibleOriginal = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Erases the part of oldRectangle that the moved copy does not cover; an empty
        /// intersection erases all of it. The bands above, below, left and right of the
        /// intersection are clipped to oldRectangle. Moving a 10x5 block at (0,0) down by 2 gives
        /// intersection (0,2,10,3), so only the top band piece (0,0,10,2) is erased.
        /// </summary>
        private void EraseUncovered(System.Drawing.Rectangle oldRectangle, System.Drawing.Rectangle intersection) {
            if (intersection.IsEmpty) {
                EraseArea(oldRectangle.X, oldRectangle.Y, oldRectangle.Width, oldRectangle.Height);
            } else {
                _rectangles[0] = new System.Drawing.Rectangle(0, 0, _width, intersection.Top);
                _rectangles[1] = new System.Drawing.Rectangle(0, intersection.Bottom, _width, _height - intersection.Bottom);
                _rectangles[2] = new System.Drawing.Rectangle(0, intersection.Top, intersection.Left, intersection.Height);
                _rectangles[3] = new System.Drawing.Rectangle(intersection.Right, intersection.Top, _width - intersection.Right, intersection.Height);
                for (int i = 0; i < 4; i++) {
                    System.Drawing.Rectangle oldClipped = System.Drawing.Rectangle.Intersect(_rectangles[i], oldRectangle);
                    if (!oldClipped.IsEmpty) {
                        EraseArea(oldClipped.X, oldClipped.Y, oldClipped.Width, oldClipped.Height);
                    }
                }
            }
        }

        /// <summary>
        /// This moves a rectangle of cells and erases what the move uncovers. Both rectangles must
        /// be valid, and the buffer must be locked. In modes above 1, only the cells change and
        /// UnlockBuffer works out the redraw.
        /// </summary>
        public void MoveArea(int srcX, int srcY, int width, int height, int dstX, int dstY) {
            // Areas that fall off screen make the call do nothing; a locked buffer is required and
            // the selection is cleared.
            if (!IsValidArea(srcX, srcY, width, height))
                return;
            if (!IsValidArea(dstX, dstY, width, height))
                return;
            lock (_sync) {
                if ((int)_buffering < 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is not locked.");
                ClearSelection();
                System.Drawing.Rectangle oldRectangle = new System.Drawing.Rectangle(srcX, srcY, width, height);
                System.Drawing.Rectangle newRectangle = new System.Drawing.Rectangle(dstX, dstY, width, height);
                System.Drawing.Rectangle intersection = System.Drawing.Rectangle.Intersect(oldRectangle, newRectangle);
                // Above Low only the cells change; UnlockBuffer later finds the differences.
                if (_buffering > AutoWrapLevel.Low) {
                    MoveCells(srcX, srcY, width, height, dstX, dstY);
                    EraseUncovered(oldRectangle, intersection);
                } else {
                    // Pending repaint is flushed, and at None the cursor is erased so moved pixels
                    // do not carry it.
                    Update();
                    if (_buffering <= AutoWrapLevel.None)
                        HideCursor();
                    MoveCells(srcX, srcY, width, height, dstX, dstY);
                    // When scrolled back, only _height - _position screen rows are visible. Rows
                    // of the move that reach past the visible part are not moved as pixels; the
                    // destination's bottom rows of that count are invalidated instead. If no
                    // screen rows are visible, no pixels are touched.
                    if (_position > 0) {
                        int historyHeight = _height - _position;
                        if (historyHeight > 0) {
                            int visibleHeight = Math.Min(Math.Max(0, Math.Max(oldRectangle.Bottom, newRectangle.Bottom) - historyHeight), height);
                            if (visibleHeight < height) {
                                MovePixels(srcX, srcY + _position, width, height - visibleHeight, dstX, dstY + _position);
                            }
                            if (visibleHeight > 0) {
                                Invalidate(dstX, dstY + _position + height - visibleHeight, width, visibleHeight);
                            }
                        }
                    } else {
                        MovePixels(srcX, srcY + _position, width, height, dstX, dstY + _position);
                    }
                    EraseUncovered(oldRectangle, intersection);
                    // Flushes the move and erase, then redraws the cursor at None.
                    Update();
                    if (_buffering <= AutoWrapLevel.None)
                        DrawCursor();
                }
            }
        }

        /// <summary>
        /// This returns the row without trailing blank cells on the default background, for storing
        /// in history.
        /// </summary>
        private TerminalCell[] GetTrimmedRow(int row) {
            // Scans from the right for the last cell that is not a space or has a non-zero
            // background. A row of "ab" followed by 78 spaces on background 0 gives a 2-cell
            // array; a fully blank row gives an empty one.
            int offset = row * _width;
            for (int x = _width - 1; x >= 0; x--) {
                if ((_cells[offset + x].Character != ' ') || (_cells[offset + x].BackColor != 0)) {
                    TerminalCell[] line = new TerminalCell[x + 1];
                    Array.Copy(_cells, offset, line, 0, x + 1);
                    return line;
                }
            }
            return new TerminalCell[0];
        }

        /// <summary>
        /// Scrolls after Print moved the cursor onto the region bottom, so every path moves the
        /// cursor back up one row. A partial scroll region shifts through MoveArea, which erases
        /// the freed bottom row. A full-screen scroll in the normal buffer pushes row 0 into
        /// history, shifts the cells and blanks the last row.
        /// </summary>
        private void ScrollUp() {
            if ((_areaTop != 0) || (_areaBottom != _height)) {
                MoveArea(0, _areaTop + 1, _width, _areaBottom - _areaTop - 1, 0, _areaTop);
                _cursor.Y--;
            } else {
                bool skipScroll = false;
                // At Low and below pending repaint is flushed first. The first scroll of a lock
                // above Low is treated the same way for the saved cursor.
                if (_buffering <= AutoWrapLevel.Low) {
                    Update();
                    skipScroll = true;
                } else if (_scrolled == 0) {
                    skipScroll = true;
                }
                // The saved cursor cell is repainted without the cursor now, because after the
                // content moves it would no longer match, and it is then forgotten.
                if (skipScroll && _cursorVisibleOriginal) {
                    _cursorVisibleOriginal = false;
                    bool cursorVisible = _cursorVisible;
                    _cursorVisible = false;
                    Invalidate(_cursorOriginal.X, _cursorOriginal.Y + _position, 1, 1);
                    Update();
                    _cursorVisible = cursorVisible;
                }
                if (_activeBuffer == ScreenBufferMode.Normal) {
                    if (_historyMax > 0) {
                        _history.Insert(0, GetTrimmedRow(0));
                    }
                    // Trims history to the cap; when the count equals the cap nothing is removed.
                    if (_history.Count >= _historyMax) {
                        _history.RemoveRange(_historyMax, _history.Count - _historyMax);
                    }
                }
                MoveCells(0, 1, _width, _height - 1, 0, 0);
                FillBlank(0, _height - 1, _width, 1);
                // At the live view the pixels move up with the content and the bottom row is
                // cleared. Above Low only the cursor moves, and _scrolled lets UnlockBuffer shift
                // the snapshot.
                if (_position == 0) {
                    if (_buffering <= AutoWrapLevel.Low) {
                        _cursor.Y--;
                        ScrollSelection(1);
                        MovePixels(0, 1, _width, _height - 1, 0, 0);
                        ErasePixels(0, _height - 1, _width, 1);
                        if (_buffering < AutoWrapLevel.Low)
                            DrawCursor();
                    } else {
                        _cursor.Y--;
                    }
                    _scrolled++;
                } else {
                    // Scrolled back in the normal buffer, _position grows with history so the view
                    // keeps showing the same content.
                    if (_activeBuffer == ScreenBufferMode.Normal) {
                        _cursor.Y--;
                        _position++;
                        ScrollSelection(1);
                    } else {
                        _cursor.Y--;
                        ScrollSelection(1);
                    }
                }
            }
        }

        /// <summary>
        /// Homes the cursor and blanks the screen. Clearing history also drops the selection and
        /// returns to the live view, and SetScrollPosition there refuses a locked buffer.
        /// </summary>
        public void Clear(bool clearBufferHistory) {
            lock (_sync) {
                MoveCursor(0, 0);
                EraseArea(0, 0, _width, _height);
                if (clearBufferHistory) {
                    ClearSelection();
                    _history.Clear();
                    SetScrollPosition(0);
                }
            }
        }

        /// <summary>
        /// Requires a lock and does nothing if the buffer is already active. Entering the alternate
        /// buffer pushes every screen row into history; leaving removes the same _height rows. The
        /// view returns to the live screen, the cell arrays are swapped and, if asked, the new
        /// screen is blanked. Modes other than Normal and Alternate change nothing.
        /// </summary>
        public void SetBufferMode(ScreenBufferMode buffer, bool clear) {
            lock (_sync) {
                if ((int)_buffering < 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is not locked.");
                if (_activeBuffer == buffer)
                    return;
                switch (buffer) {
                    case ScreenBufferMode.Normal:
                    case ScreenBufferMode.Alternate: {
                        AutoWrapLevel buffering = _buffering;
                        // At Low and below the batch is flushed and relocked at Normal, so the
                        // rest of this lock is repainted by comparison rather than step by step.
                        if (buffering <= AutoWrapLevel.Low) {
                            UnlockBuffer();
                            ClearSelection();
                            LockBuffer(AutoWrapLevel.Normal);
                        } else if ((_scrolled > 0 && _scrolled < _height) || (int)_selection >= 0) {
                            UnlockBuffer();
                            ClearSelection();
                            LockBuffer(buffering);
                        }
                        bool bufferChanged = false;
                        if (_position != 0) {
                            _position = 0;
                            bufferChanged = true;
                        }
                        if (buffer == ScreenBufferMode.Alternate) {
                            if (_history.Count < (_historyMax - 1)) {
                                bufferChanged = true;
                            }
                            // Inserting rows 0..height-1 at the front leaves the last screen row
                            // as history[0], the same order as if the rows had scrolled off.
                            for (int i = 0; i < _height; i++) {
                                _history.Insert(0, GetTrimmedRow(i));
                            }
                        } else {
                            // Removes the normal screen saved on entry; ResizeBuffers keeps this
                            // count matched with the screen height.
                            _history.RemoveRange(0, _height);
                            if (_history.Count < (_historyMax - 1)) {
                                bufferChanged = true;
                            }
                        }
                        if (bufferChanged) {
                            OnScrollChanged();
                        }
                        TerminalCell[] tempCells = _cells;
                        _cells = _cellsBack;
                        _cellsBack = tempCells;
                        _activeBuffer = buffer;
                        if (clear)
                            FillBlank(0, 0, _width, _height);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Raw column, which can equal the width after printing into the last column while a wrap
        /// is pending: on 80 columns it reads 80 where CursorColumn reads 79.
        /// </summary>
        public int CursorX {
            get { return _cursor.X; }
        }

        public int CursorColumn {
            get {
                lock (_sync) {
                    return Math.Min(_cursor.X, _width - 1);
                }
            }
        }

        public int CursorRow {
            get { return _cursor.Y; }
        }

        public bool CursorVisible {
            get { return _cursorVisible; }
            // A change repaints the cursor cell at once only when the lock level compares at or
            // below None; otherwise the lock's own repaint picks it up.
            set {
                lock (_sync) {
                    if (_cursorVisible == value)
                        return;
                    _cursorVisible = value;
                    if (_buffering <= AutoWrapLevel.None) {
                        Invalidate(_cursor.X, _cursor.Y + _position, 1, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Erases the drawn cursor by clearing the flag, repainting its cell and flushing, then
        /// sets the flag back so DrawCursor can draw it again. The pending-wrap column has no cell,
        /// so it is skipped.
        /// </summary>
        private void HideCursor() {
            if (_cursorVisible) {
                _cursorVisible = false;
                if (_cursor.X < _width) {
                    Invalidate(_cursor.X, _cursor.Y + _position, 1, 1);
                    Update();
                }
                _cursorVisible = true;
            }
        }

        private void DrawCursor() {
            if (_cursorVisible) {
                Invalidate(_cursor.X, _cursor.Y + _position, 1, 1);
                Update();
            }
        }

        public int Height {
            get { return _height; }
        }

        public int Width {
            get { return _width; }
        }

        /// <summary>
        /// Returns the live array, not a copy.
        /// </summary>
        public TerminalCell[] Cells {
            get { return _cells; }
        }

        /// <summary>
        /// Clamps into the screen: MoveCursor(100, -3) on 80x24 goes to (79,0). The old and new
        /// cells are repainted at once only at None.
        /// </summary>
        public void MoveCursor(int x, int y) {
            int tempx, tempy;
            lock (_sync) {
                tempx = _cursor.X;
                tempy = _cursor.Y;
                _cursor.X = Math.Max(Math.Min(x, _width - 1), 0);
                _cursor.Y = Math.Max(Math.Min(y, _height - 1), 0);
                if (_cursorVisible && _buffering <= AutoWrapLevel.None) {
                    Invalidate(tempx, tempy + _position, 1, 1);
                    Invalidate(_cursor.X, _cursor.Y + _position, 1, 1);
                }
            }
        }

        /// <summary>
        /// Requires a lock. Characters are written with the current attributes at the cursor, and
        /// the changed columns of the current row are tracked as a span, from invalidStart to
        /// invalidEnd exclusive, which is invalidated when the row changes and at the end at Low
        /// and below. BEL raises a bell action, BS and DEL move left with DEL blanking the cell, CR
        /// and LF move the cursor, tab jumps to the next multiple of 8, and other control
        /// characters are stored as spaces.
        /// </summary>
        public void Print(string s) {
            TerminalCell cell;
            int invalidStart, invalidEnd, end;
            bool visible;
            lock (_sync) {
                if ((int)_buffering < 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is not locked.");
                invalidStart = _cursor.X;
                invalidEnd = _cursor.X;
                // Below Low the span also covers the cursor cell so its old position is repainted;
                // at Low and above the cursor is left to UnlockBuffer.
                if (_buffering < AutoWrapLevel.Low) {
                    visible = _cursorVisible;
                    if (visible && (_cursor.X < _width)) {
                        invalidEnd++;
                    }
                } else {
                    visible = false;
                }
                cell = new TerminalCell();
                cell.BackColor = _backIndex;
                cell.ForeColor = _foreIndex;
                cell.Italic = _italic;
                cell.Underline = _underline;
                cell.Bold = (_intensity == TextIntensity.Bold);
                cell.Blink = (_blink != TextBlinkMode.None);
                for (int i = 0; i < s.Length; i++) {
                    char c = s[i];
                    bool newLine = false;
                    switch (c) {
                        case '\a':
                            OnRemoteCommand(RequestedAction.RingBell);
                            continue;
                        case '\b':
                        case (char)127:
                            if (_cursor.X > 0) {
                                _cursor.X--;
                                if (c == (char)127) {
                                    cell.Character = ' ';
                                    _cells[_cursor.Y * _width + _cursor.X] = cell;
                                }
                                if (_cursor.X < invalidStart) {
                                    invalidStart = _cursor.X;
                                }
                            } else if ((_cursor.Y > 0) && _options.BackspaceWraps) {
                                if (_buffering <= AutoWrapLevel.Low) {
                                    if (invalidEnd > invalidStart)
                                        Invalidate(invalidStart, _cursor.Y + _position, invalidEnd - invalidStart, 1);
                                    invalidStart = _width - 1;
                                    if (!visible) {
                                        invalidEnd = invalidStart;
                                    } else {
                                        invalidEnd = _width;
                                    }
                                }
                                _cursor.Y--;
                                _cursor.X = _width - 1;
                                if (c == (char)127) {
                                    cell.Character = ' ';
                                    _cells[_cursor.Y * _width + _cursor.X] = cell;
                                }
                            }
                            continue;
                        case '\n':
                        case '\r':
                            newLine = true;
                            break;
                        case '\t':
                            // Rounds up to the next multiple of 8: column 3 goes to 8 and column 8
                            // goes to 16.
                            _cursor.X = (_cursor.X | 7) + 1;
                            if (_cursor.X >= _width) {
                                // A tab past the edge stays in the last column without auto-wrap.
                                // It wraps when it overshoots or when WrapImmediately is set.
                                // Landing exactly on the width leaves a pending wrap.
                                if (!_options.AutoWrap) {
                                    _cursor.X = _width - 1;
                                } else if ((_cursor.X > _width) || _options.WrapImmediately) {
                                    newLine = true;
                                    break;
                                } else {
                                    continue;
                                }
                            }
                            end = _cursor.X;
                            if (visible && (end < _width)) {
                                end++;
                            }
                            if (end > invalidEnd) {
                                invalidEnd = end;
                            }
                            continue;
                        default:
                            // A pending wrap is taken before the next printable character: i--
                            // makes the loop read the same character again on the new row.
                            if (_cursor.X >= _width) {
                                i--;
                                newLine = true;
                                break;
                            }
                            int size = (c == '\t' ? ((_cursor.X | 7) + 1 - _cursor.X) : 1);
                            if (c < ' ')
                                c = ' ';
                            cell.Character = c;
                            for (int j = 0; j < size; j++) {
                                _cells[_cursor.Y * _width + _cursor.X] = cell;
                                _cursor.X++;
                                // Reaching the width with auto-wrap either wraps at once, when
                                // WrapImmediately is set, or leaves the cursor at the width as a
                                // pending wrap; without auto-wrap the last column is overwritten
                                // again.
                                if (_cursor.X >= _width) {
                                    if (!_options.AutoWrap) {
                                        _cursor.X = _width - 1;
                                    } else {
                                        newLine = (_cursor.X > _width) || _options.WrapImmediately;
                                        break;
                                    }
                                }
                            }
                            if (newLine)
                                break;
                            end = _cursor.X;
                            if (visible && (end < _width)) {
                                end++;
                            }
                            if (end > invalidEnd) {
                                invalidEnd = end;
                            }
                            continue;
                    }

                    // An LF at the pending-wrap column becomes '\0', so the code below treats it
                    // like a wrap: column 0 and next row.
                    if ((_cursor.X >= _width) && (c == '\n')) {
                        c = '\0';
                    }
                    // The span of the row being left is invalidated before the cursor moves.
                    if (_buffering <= AutoWrapLevel.Low && invalidEnd >= invalidStart) {
                        Invalidate(invalidStart, _cursor.Y + _position, invalidEnd - invalidStart + 1, 1);
                    }
                    // Only a plain LF keeps the column; CR, wraps and the changed LF return to
                    // column 0.
                    if (c != '\n') {
                        _cursor.X = 0;
                    }
                    invalidStart = _cursor.X;
                    invalidEnd = _cursor.X;
                    // CR stays on the row; everything else moves down. Reaching the region bottom
                    // scrolls, and ScrollUp puts the cursor back on the last region row.
                    if (c != '\r') {
                        _cursor.Y++;
                        if (_cursor.Y == _areaBottom) {
                            ScrollUp();
                            continue;
                        }
                        // Below the scroll region there is nothing to scroll, so the cursor stays
                        // on the last screen row.
                        if (_cursor.Y >= _height) {
                            _cursor.Y = _height - 1;
                        }
                    }
                    if (visible && (invalidStart < _width))
                        invalidEnd++;
                }
                // Flushes the span of the row the cursor ends on; at None Update then pushes it to
                // the screen.
                if ((_buffering <= AutoWrapLevel.Low) && (invalidEnd > invalidStart)) {
                    Invalidate(invalidStart, _cursor.Y + _position, invalidEnd - invalidStart, 1);
                }
                if (_buffering <= AutoWrapLevel.None)
                    Update();
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public Bitmap ToBitmap(TerminalFont font) {
            lock (_sync) {
                Bitmap result = new Bitmap(_width * font.Width, _height * font.Height);
                using (var graphics = Graphics.FromImage(result)) {
                    Draw(graphics, font, 0, 0, _width, _height);
                }
                return result;
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void Draw(System.Drawing.Graphics graphics, TerminalFont font, int x1, int y1, int width, int height) {
            lock (_sync) {
                GdiSolidBrush defaultBrush = _brushes[0];
                // Outside the Color scheme, off-screen areas use the background the scheme gives
                // to plain cells, when that index has a cached slot.
                if (_options.ColorScheme != ColorScheme.Color) {
                    int foreground = 0;
                    int background = 0;
                    FontStyle style;
                    _options.ApplyColorScheme(_palette, false, ConsoleUnderline.None, false, false, ref foreground, ref background, out style);
                    if (background < 16) {
                        if (_brushes[background] == null) {
                            _brushes[background] = new GdiSolidBrush(_palette.GetColor(background));
                        }
                        defaultBrush = _brushes[background];
                    }
                }
                int currentBackground = 0;
                GdiSolidBrush backBrush = _brushes[0];
                int currentForeground = 0;
                GdiSolidBrush forBrush = _brushes[0];
                IntPtr hdc = graphics.GetHdc();
                try {
                    NativeMethods.SetTextAlign(hdc, 6);
                    NativeMethods.SetBkMode(hdc, 2);
                    // Clears the font's drawing state before a new pass.
                    font.ResetState();
                    int charW = font.Width;
                    int charH = font.Height;
                    int index = (y1 - _position) * _width + x1;
                    int y = y1;
                    for (int j = 0; j < height; j++) {
                        int x = x1;
                        TerminalCell[] rowCells = null;
                        if (index < 0) {
                            int rowIndex = ((-index) - 1) / _width;
                            if (rowIndex < _history.Count) {
                                rowCells = (TerminalCell[])_history[rowIndex];
                            } else {
                                rowCells = new TerminalCell[0];
                            }
                        }
                        if ((y < 0) || (y >= _height)) {
                            font.FillCells(hdc, x * charW, y * charH, width, defaultBrush);
                        } else {
                            // The cursor is painted only when the lock level compares at or below
                            // None, so no cursor is drawn from the middle of a batch.
                            bool isCursor = _cursorVisible && _buffering <= AutoWrapLevel.None && (y == _cursor.Y + _position);

                            // Exclusive column range of the selection on this row; the defaults
                            // give an empty range.
                            int selstart = _width;
                            int selend = -1;
                            int y2 = y - _position;
                            if (((int)_selection >= 0) && (_selectionStart.Y <= y2) && (y2 <= _selectionEnd.Y)) {
                                if ((y2 != _selectionStart.Y) && (_selection != TextSelectionMode.Block)) {
                                    selstart = 0;
                                } else {
                                    selstart = _selectionStart.X;
                                }
                                if ((y2 != _selectionEnd.Y) && (_selection != TextSelectionMode.Block)) {
                                    selend = _width;
                                } else {
                                    selend = _selectionEnd.X + 1;
                                }
                            }
                            for (int i = 0; i < width; i++) {
                                if (x < 0) {
                                    // Columns left of the screen are filled with the default brush
                                    // before the row's cells are drawn.
                                    font.FillCells(hdc, x * charW, y * charH, Math.Min(width, -x), defaultBrush);
                                    i = -x;
                                    if (i >= width)
                                        break;
                                }
                                FontStyle customStyle = FontStyle.Regular;
                                TerminalCell cell;
                                if (index >= 0) {
                                    // Columns past the screen width are filled with the default
                                    // brush.
                                    if (x >= _width) {
                                        font.FillCells(hdc, x * charW, y * charH, width - i, defaultBrush);
                                        continue;
                                    }
                                    cell = _cells[index + i];
                                } else if (x >= rowCells.Length) {
                                    // History rows are trimmed, so columns past their end use the
                                    // blank template.
                                    cell = _empty[0];
                                } else {
                                    cell = rowCells[x];
                                }
                                int foreground = cell.ForeColor;
                                int background = cell.BackColor;
                                // The Color scheme keeps the stored indices and only derives a
                                // font style; other schemes remap the colour pair as well.
                                if (_options.ColorScheme == ColorScheme.Color) {
                                    customStyle = _options.GetFontStyle(cell.Italic, cell.Underline, cell.Bold, cell.Blink);
                                } else {
                                    _options.ApplyColorScheme(_palette, cell.Italic, cell.Underline, cell.Bold, cell.Blink, ref foreground, ref background, out customStyle);
                                }
                                bool iscur = false;
                                bool issel = false;
                                // The cursor cell is painted with fixed palette indices, with a
                                // separate background index when the cell background is index 3.
                                if (isCursor && (x == _cursor.X)) {
                                    iscur = true;
                                    if (background != 3) {
                                        background = 10;
                                        foreground = 0;
                                    } else {
                                        background = 11;
                                        foreground = 0;
                                    }
                                } else if ((x >= selstart) && (x < selend)) {
                                    int temp = foreground;
                                    foreground = background;
                                    background = temp;
                                    if (foreground == background) {
                                        background = 7;
                                    } else if (foreground == 7) {
                                        background = 0;
                                    }
                                    issel = true;
                                }
                                // Brushes change only when the index changes. Indices below 16
                                // come from the cache; others are created here and disposed when
                                // replaced or in the finally block.
                                if (currentBackground != background) {
                                    if (currentBackground >= 16) {
                                        backBrush.Dispose();
                                    }
                                    if (background >= 16) {
                                        backBrush = new GdiSolidBrush(_palette.GetColor(background));
                                    } else {
                                        if (_brushes[background] == null) {
                                            _brushes[background] = new GdiSolidBrush(_palette.GetColor(background));
                                        }
                                        backBrush = _brushes[background];
                                    }
                                    currentBackground = background;
                                }
                                char c = cell.Character;
                                // Plain spaces without underline or strikeout, outside the cursor,
                                // are filled as one run. The run grows while the next cell is the
                                // same blank with the same underline, blink and background, and
                                // stops at the cursor, a selection edge, the screen edge or the
                                // requested width: ten identical blanks become one fill of size
                                // 10.
                                if ((!iscur) && (c == ' ') && ((customStyle & (FontStyle.Underline | FontStyle.Strikeout)) == 0)) {
                                    int size;
                                    for (size = 1; x + size < _width; size++) {
                                        if ((i + size >= width) || ((y == _cursor.Y + _position) && (x + size == _cursor.X)))
                                            break;
                                        if (issel) {
                                            if (x + size >= selend)
                                                break;
                                        } else if ((x + size < selend) && (x + size >= selstart)) {
                                            break;
                                        }
                                        TerminalCell nextCell;
                                        if (index >= 0) {
                                            nextCell = _cells[index + i + size];
                                        } else if (x + size >= rowCells.Length) {
                                            nextCell = _empty[0];
                                        } else {
                                            nextCell = rowCells[x + size];
                                        }
                                        if (nextCell.Character != c || nextCell.Underline != cell.Underline || nextCell.Blink != cell.Blink || nextCell.BackColor != cell.BackColor) {
                                            break;
                                        }
                                    }
                                    font.FillCells(hdc, x * charW, y * charH, size, backBrush);
                                    x += size;
                                    // i advances by size minus 1 because the for loop adds the
                                    // last step.
                                    i += size - 1;
                                } else {
                                    if (currentForeground != foreground) {
                                        if (currentForeground >= 16) {
                                            forBrush.Dispose();
                                        }
                                        if (foreground >= 16) {
                                            forBrush = new GdiSolidBrush(_palette.GetColor(foreground));
                                        } else {
                                            if (_brushes[foreground] == null) {
                                                _brushes[foreground] = new GdiSolidBrush(_palette.GetColor(foreground));
                                            }
                                            forBrush = _brushes[foreground];
                                        }
                                        currentForeground = foreground;
                                    }
                                    // Other cells are drawn one at a time with the foreground and
                                    // background brushes chosen above.
                                    font.DrawChar(hdc, c, x * charW, y * charH, customStyle, forBrush, backBrush);
                                    x++;
                                }
                            }
                        }
                        index += _width;
                        y++;
                    }
                } finally {
                    // The device context is always released, and brushes created for indices of 16
                    // or more are disposed.
                    graphics.ReleaseHdc(hdc);
                    if (currentForeground >= 16) {
                        forBrush.Dispose();
                    }
                    if (currentBackground >= 16) {
                        backBrush.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes plain text, one line per row, oldest history row first, then every screen row at
        /// full width. Control characters become spaces. The writer is flushed but not disposed, so
        /// the output stream stays open.
        /// </summary>
        private void SaveText(System.IO.Stream output, TerminalCell[] cells, bool withHistory) {
            lock (_sync) {
                if (output == null)
                    throw new ArgumentNullException("output");
                if (cells == null)
                    throw new ArgumentNullException("cells");
                System.IO.StreamWriter writer = new System.IO.StreamWriter(output);
                System.Collections.ArrayList rows = new System.Collections.ArrayList();
                // History comes first in the list, newest at index 0. Screen rows are then
                // inserted at index 0 in order, so reading from the end gives the oldest history
                // row first and the last screen row last.
                if (withHistory) {
                    rows.AddRange(_history);
                }
                int i = 0;
                TerminalCell[] row = new TerminalCell[_width];
                for (int j = 0; j < cells.Length; j++) {
                    if (i >= _width) {
                        rows.Insert(0, row);
                        i = 0;
                        row = new TerminalCell[_width];
                    }
                    row[i] = cells[j];
                    i++;
                }
                rows.Insert(0, row);
                for (int j = rows.Count - 1; j >= 0; j--) {
                    TerminalCell[] rowCells = (TerminalCell[])rows[j];
                    for (i = 0; i < rowCells.Length; i++) {
                        char c = rowCells[i].Character;
                        writer.Write(c < ' ' ? ' ' : c);
                    }
                    writer.WriteLine();
                }
                writer.Flush();
            }
        }

        /// <summary>
        /// Writes the rows with SGR escape sequences, sending a colour or underline parameter only
        /// when it differs from the previous cell. With setResolution it first writes the screen
        /// width and height as escape sequences. Each row ends with an SGR reset; rows other than
        /// the last then get a backspace, if the row has any cells, and CRLF.
        /// </summary>
        private void SaveAnsi(System.IO.Stream output, TerminalCell[] cells, bool withHistory, bool setResolution) {
            lock (_sync) {
                if (output == null)
                    throw new ArgumentNullException("output");
                if (cells == null)
                    throw new ArgumentNullException("cells");
                System.IO.StreamWriter writer = new System.IO.StreamWriter(output);
                if (setResolution) {
                    writer.Write("\x001b[{0}$|\x001b[{1}*|", _width, _height);
                }
                System.Collections.ArrayList rows = new System.Collections.ArrayList();
                if (withHistory) {
                    rows.AddRange(_history);
                }
                int i = 0;
                TerminalCell[] row = new TerminalCell[_width];
                for (int j = 0; j < cells.Length; j++) {
                    if (i >= _width) {
                        rows.Insert(0, row);
                        i = 0;
                        row = new TerminalCell[_width];
                    }
                    row[i] = cells[j];
                    i++;
                }
                rows.Insert(0, row);
                System.Collections.ArrayList temp = new System.Collections.ArrayList();
                int currentBack = -1;
                int currentForeground = -1;
                ConsoleUnderline currentUnderline = ConsoleUnderline.None;
                for (int j = rows.Count - 1; j >= 0; j--) {
                    TerminalCell[] rowCells = (TerminalCell[])rows[j];
                    for (i = 0; i < rowCells.Length; i++) {
                        if (currentBack != rowCells[i].BackColor) {
                            currentBack = rowCells[i].BackColor;
                            // The boolean selects foreground (true) or background (false)
                            // parameters from the palette index.
                            temp.Add(TerminalPalette.GetSgrParameter(currentBack, false));
                        }
                        if (currentForeground != rowCells[i].ForeColor) {
                            currentForeground = rowCells[i].ForeColor;
                            temp.Add(TerminalPalette.GetSgrParameter(currentForeground, true));
                        }
                        if (currentUnderline != rowCells[i].Underline) {
                            currentUnderline = rowCells[i].Underline;
                            // SGR 24 turns underline off, 4 sets single and 21 double underline.
                            switch (currentUnderline) {
                                case ConsoleUnderline.None:
                                    temp.Add(24);
                                    break;
                                case ConsoleUnderline.Single:
                                    temp.Add(4);
                                    break;
                                case ConsoleUnderline.Double:
                                    temp.Add(21);
                                    break;
                            }
                        }
                        // Parameters for one cell are joined with ';' into a single sequence, for
                        // example ESC[44;37m.
                        if (temp.Count > 0) {
                            writer.Write("\x001b[{0}", temp[0]);
                            for (int k = 1; k < temp.Count; k++) {
                                writer.Write(";{0}", temp[k]);
                            }
                            writer.Write("m");
                            temp.Clear();
                        }
                        char c = rowCells[i].Character;
                        writer.Write(c < ' ' ? ' ' : c);
                    }
                    if (j == 0) {
                        writer.Write("\x001b[m");
                    } else {
                        writer.Write("\x001b[m{0}\r\n", rowCells.Length == 0 ? "" : "\b");
                    }
                    // Colours and underline are reset after every row because each row ends with
                    // an SGR reset, so the next row repeats them.
                    currentBack = currentForeground = -1;
                    currentUnderline = ConsoleUnderline.None;
                }
                writer.Flush();
            }
        }

        /// <summary>
        /// Writes an XHTML page with one line per row, oldest history row first. Each colour change
        /// closes the open span and opens a new one with hex colours from the palette: red 255,0,0
        /// is written as #ff0000. Underline is written as u tags inside the span, each row ends
        /// with a br tag, and the last span is closed after the final row.
        /// </summary>
        private void SaveHtml(System.IO.Stream output, TerminalCell[] cells, bool withHistory) {
            lock (_sync) {
                if (output == null)
                    throw new ArgumentNullException("output");
                if (cells == null)
                    throw new ArgumentNullException("cells");
                System.IO.StreamWriter writer = new System.IO.StreamWriter(output);
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
                writer.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
                writer.WriteLine("<head>");
                writer.WriteLine("<title>Terminal</title>");
                writer.WriteLine("</head>");
                writer.WriteLine("<body style=\"font-family: courier new; font-size: 11pt\">");
                writer.WriteLine();
                System.Collections.ArrayList rows = new System.Collections.ArrayList();
                if (withHistory) {
                    rows.AddRange(_history);
                }
                int i = 0;
                TerminalCell[] row = new TerminalCell[_width];
                for (int j = 0; j < cells.Length; j++) {
                    if (i >= _width) {
                        rows.Insert(0, row);
                        i = 0;
                        row = new TerminalCell[_width];
                    }
                    row[i] = cells[j];
                    i++;
                }
                rows.Insert(0, row);
                // Only the first cell of the page opens a span without closing one; newline is
                // never set back to true, so spans carry on across rows.
                bool newline = true;
                int currentBack = 0;
                int currentForeground = 0;
                ConsoleUnderline currentUnderline = ConsoleUnderline.None;
                for (int j = rows.Count - 1; j >= 0; j--) {
                    TerminalCell[] rowCells = (TerminalCell[])rows[j];
                    for (i = 0; i < rowCells.Length; i++) {
                        if (currentBack != rowCells[i].BackColor || currentForeground != rowCells[i].ForeColor || newline) {
                            currentBack = rowCells[i].BackColor;
                            currentForeground = rowCells[i].ForeColor;
                            if (!newline) {
                                if (currentUnderline != ConsoleUnderline.None) {
                                    currentUnderline = ConsoleUnderline.None;
                                    writer.Write("</u>");
                                }
                                writer.Write("</span>");
                            }
                            System.Drawing.Color foreground = _palette.GetColor(currentForeground);
                            System.Drawing.Color back = _palette.GetColor(currentBack);
                            writer.Write("<span style=\"background-color: #{0:x2}{1:x2}{2:x2}; color: #{3:x2}{4:x2}{5:x2}\">", back.R, back.G, back.B, foreground.R, foreground.G, foreground.B);
                        }
                        if (currentUnderline != rowCells[i].Underline || newline) {
                            if (!newline && currentUnderline != ConsoleUnderline.None) {
                                writer.Write("</u>");
                            }
                            currentUnderline = rowCells[i].Underline;
                            if (currentUnderline != ConsoleUnderline.None) {
                                writer.Write("<u>");
                            }
                        }
                        char c = rowCells[i].Character;
                        // Spaces and control characters become non-breaking spaces so runs of
                        // blanks keep their width.
                        if (c <= ' ') {
                            writer.Write("&nbsp;");
                        } else {
                            switch (c) {
                                default:
                                    writer.Write(c);
                                    break;
                                case '<':
                                case '>':
                                case '&':
                                case '"':
                                    // Markup-significant characters are written as numeric
                                    // entities. For example, '<' becomes "&#60;".
                                    writer.Write("&#{0};", (int)c);
                                    break;
                            }
                        }
                        if (newline) {
                            newline = false;
                        }
                    }
                    writer.WriteLine("<br />");
                }
                writer.WriteLine("</span>");
                writer.WriteLine();
                writer.WriteLine("</body>");
                writer.WriteLine("</html>");
                writer.Flush();
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        private void SaveImage(System.IO.Stream output, TerminalFont font, ImageFormat format) {
            using (Bitmap image = ToBitmap(font)) {
                image.Save(output, format);
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void SaveConsoleToStream(System.IO.Stream output, TerminalCaptureFormat format, TerminalCaptureOptions options, TerminalFont font, BufferType buffer) {
            lock (_sync) {
                if (output == null)
                    throw new ArgumentNullException("output");
                if ((int)_buffering >= 0) throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Cannot perform the operation because the screen buffer is locked.");
                TerminalCell[] cells;
                switch (buffer) {
                    case BufferType.Buffer:
                        cells = _cells;
                        break;
                    case BufferType.BackBuffer:
                        cells = _cellsBack;
                        break;
                    default:
                        throw ExceptionUtility.ArgumentOutOfRange("buffer", buffer, "Argument is out of range of valid values.");
                }
                // The visibility flag is saved in the lock-time slot, which is free because the
                // buffer is unlocked here.
                _cursorVisibleOriginal = _cursorVisible;
                try {
                    // Only Draw, used by the image formats, paints the cursor, so the flag matters
                    // only for those.
                    if ((options & TerminalCaptureOptions.DoNotHideCursor) == 0) {
                        _cursorVisible = false;
                    }
                    bool withHistory = (options & TerminalCaptureOptions.SaveHistory) != 0;
                    switch (format) {
                        case TerminalCaptureFormat.Html:
                            SaveHtml(output, cells, withHistory);
                            break;
                        case TerminalCaptureFormat.Text:
                            SaveText(output, cells, withHistory);
                            break;
                        case TerminalCaptureFormat.Ansi:
                            SaveAnsi(output, cells, withHistory, (options & TerminalCaptureOptions.SaveTerminalResolution) != 0);
                            break;
                        case TerminalCaptureFormat.Gif:
                            SaveImage(output, font, ImageFormat.Gif);
                            break;
                        case TerminalCaptureFormat.Png:
                            SaveImage(output, font, ImageFormat.Png);
                            break;
                        case TerminalCaptureFormat.Bmp:
                            SaveImage(output, font, ImageFormat.Bmp);
                            break;
                        case TerminalCaptureFormat.Jpeg:
                            SaveImage(output, font, ImageFormat.Jpeg);
                            break;
                        case TerminalCaptureFormat.Tiff:
                            SaveImage(output, font, ImageFormat.Tiff);
                            break;
                        default:
                            throw ExceptionUtility.ArgumentOutOfRange("format", format, "Unknown capture format.");
                    }
                } finally {
                    _cursorVisible = _cursorVisibleOriginal;
                }
            }
        }
    }
}
