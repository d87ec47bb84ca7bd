/*
 * Draws a byte source as a hex dump: a header line, then rows of offset, hex and text columns. It
 * also turns mouse, wheel, keyboard and text input into selection changes, scrolling and two-digit
 * byte overtyping. The source, selection, top row, horizontal offset and pending high nibble are
 * shared fields that OnRender reads on each paint; every mutator updates them and then calls
 * InvalidateVisual. Cell width and row height come from EnsureMetrics, which measure, arrange,
 * render and hit-testing call first, so pixel maths never runs on unset metrics. Two child scroll
 * bars are sized by UpdateScrollBars, and SetTopRow keeps the vertical bar's value in step with
 * the top row. Completed bytes are raised through ByteEditRequested rather than written here.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalnoLor.Files.Binary;

namespace TalnoLor
{
    /// <summary>The hex surface's rendering and input: a row-at-a-time draw onto a
    /// <see cref="DrawingContext"/>, DIP character-grid geometry centred on a shared row
    /// layout, caret/anchor selection, nibble overtyping, wheel scrolling, drag selection
    /// with edge auto-scroll, and horizontal scrolling for rows wider than the viewport.</summary>
    internal sealed class HexViewSurface : FrameworkElement
    {
        /// <summary>
        /// Each palette entry is registered through BrushProperty with AffectsRender, so setting or
        /// re-resolving a brush schedules a repaint without extra code.
        /// </summary>
        internal static readonly DependencyProperty ForegroundProperty
            = BrushProperty(nameof(Foreground));

        internal static readonly DependencyProperty MutedForegroundProperty
            = BrushProperty(nameof(MutedForeground));

        internal static readonly DependencyProperty BackgroundProperty
            = BrushProperty(nameof(Background));

        internal static readonly DependencyProperty SelectionBackgroundProperty
            = BrushProperty(nameof(SelectionBackground));

        internal static readonly DependencyProperty SelectionForegroundProperty
            = BrushProperty(nameof(SelectionForeground));

        internal static readonly DependencyProperty FocusBrushProperty
            = BrushProperty(nameof(FocusBrush));

        internal static readonly DependencyProperty ModifiedForegroundProperty
            = BrushProperty(nameof(ModifiedForeground));

        /// <summary>
        /// Rows moved per wheel event; only the sign of the wheel delta is used, so a large delta
        /// still moves exactly this many rows.
        /// </summary>
        private const int WheelRows = 3;

        private readonly ScrollBar _vertical;
        private readonly ScrollBar _horizontal;
        private IBinaryByteSource _source;
        /// <summary>
        /// Divisor for every row/offset conversion; the BytesPerRow setter only accepts values
        /// HexRowLayout.IsSupported allows.
        /// </summary>
        private int _bytesPerRow = HexRowLayout.DefaultBytesPerRow;
        /// <summary>
        /// Index of the first data row drawn under the header; SetTopRow keeps it within
        /// 0..MaxTopRow.
        /// </summary>
        private long _topRow;
        /// <summary>
        /// Horizontal scroll in DIPs; OnRender and OffsetAt subtract it from LeftPadding to place
        /// columns, and UpdateScrollBars clamps it to the bar's maximum.
        /// </summary>
        private double _horizontalOffset;
        private HexSelection _selection = HexSelection.None;
        private HexHighlightSet _highlights;
        /// <summary>
        /// Frozen brushes keyed by colour, so drawing the same highlight on many rows reuses one
        /// brush instead of allocating per row.
        /// </summary>
        private readonly Dictionary<Color, SolidColorBrush> _highlightBrushes = new();
        /// <summary>
        /// True only while a left press that landed on a byte holds mouse capture; OnMouseMove
        /// extends the selection only in that state.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Zero until EnsureMetrics runs; several methods test for zero or less and skip work until
        /// metrics exist.
        /// </summary>
        private double _cellWidth;
        private double _rowHeight;
        /// <summary>
        /// DPI scale passed to FormattedText; a change here makes EnsureMetrics re-measure the
        /// cell.
        /// </summary>
        private double _pixelsPerDip = 1.0;
        private Typeface _typeface;
        /// <summary>
        /// Offset whose high digit has been typed but not yet completed, or -1 when nothing is
        /// pending; _pendingHigh holds that digit as 0..15.
        /// </summary>
        private long _pendingOffset = -1;
        private int _pendingHigh;
        private bool _isEditable;

        internal event EventHandler SelectionChanged;

        // The palette is resource-bound rather than inherited, so a theme switch
        // re-colours the surface: text/muted, window background, the selection pair with
        // its distinct foreground, the focus stroke, and the accent that marks modified bytes.
        public HexViewSurface()
        {
            // SmallChange of 1 because the vertical bar's units are rows, not pixels.
            _vertical = new() { Orientation = Orientation.Vertical, SmallChange = 1 };
            _horizontal = new() { Orientation = Orientation.Horizontal };
            Focusable = true;
            // The caret outline drawn by DrawSelection in FocusBrush acts as the focus cue, so the
            // default dashed focus rectangle is removed.
            FocusVisualStyle = null;
            // Horizontally scrolled text extends past the element, so clipping keeps it inside the
            // control's bounds.
            ClipToBounds = true;
            Cursor = Cursors.IBeam;
            SetResourceReference(ForegroundProperty, "ThemeTextBrush");
            SetResourceReference(MutedForegroundProperty, "ThemeMutedTextBrush");
            SetResourceReference(BackgroundProperty, "ThemeWindowBg");
            SetResourceReference(SelectionBackgroundProperty, "ThemeTreeItemSelectedBg");
            SetResourceReference(SelectionForegroundProperty, "ThemeTreeItemSelectedFg");
            SetResourceReference(FocusBrushProperty, "ThemeFocusBorderBrush");
            SetResourceReference(ModifiedForegroundProperty, "ThemeAccentBrush");

            // The bar's value can be fractional; rounding yields a whole row and SetTopRow clamps
            // it to the valid range.
            _vertical.Scroll += (_, _) => SetTopRow((long)Math.Round(_vertical.Value));
            _horizontal.Scroll += (_, _) =>
            {
                // The horizontal bar bounds its own value, so the offset is copied as-is and only
                // a repaint is needed.
                _horizontalOffset = _horizontal.Value;
                InvalidateVisual();
            };
            // Registering the bars as visual and logical children lets them render, receive input
            // and resolve resources; VisualChildrenCount and GetVisualChild expose the same two.
            AddVisualChild(_vertical);
            AddLogicalChild(_vertical);
            AddVisualChild(_horizontal);
            AddLogicalChild(_horizontal);
        }

        private static DependencyProperty BrushProperty(string name)
        {
            // A transparent default means a brush whose theme resource does not resolve paints
            // nothing rather than failing.
            return DependencyProperty.Register(
                name,
                typeof(Brush),
                typeof(HexViewSurface),
                new FrameworkPropertyMetadata(
                    Brushes.Transparent,
                    FrameworkPropertyMetadataOptions.AffectsRender));
        }

        // Offsets, ASCII and plain hex cells.
        internal Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        // The header line.
        internal Brush MutedForeground
        {
            get => (Brush)GetValue(MutedForegroundProperty);
            set => SetValue(MutedForegroundProperty, value);
        }

        // The fill behind the data.
        internal Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        internal Brush SelectionBackground
        {
            get => (Brush)GetValue(SelectionBackgroundProperty);
            set => SetValue(SelectionBackgroundProperty, value);
        }

        // The distinct per-byte selection colour.
        internal Brush SelectionForeground
        {
            get => (Brush)GetValue(SelectionForegroundProperty);
            set => SetValue(SelectionForegroundProperty, value);
        }

        // The caret outline.
        internal Brush FocusBrush
        {
            get => (Brush)GetValue(FocusBrushProperty);
            set => SetValue(FocusBrushProperty, value);
        }

        // Modified bytes.
        internal Brush ModifiedForeground
        {
            get => (Brush)GetValue(ModifiedForegroundProperty);
            set => SetValue(ModifiedForegroundProperty, value);
        }

        /// <summary>The host writes this byte into its document; the view itself
        /// never mutates the source.</summary>
        internal event Action<long, byte> ByteEditRequested;

        internal bool IsEditable
        {
            get => _isEditable;
            set
            {
                // Toggling edit mode discards any half-typed byte, so an old high digit cannot be
                // completed after editing is switched back on.
                if (_isEditable == value)
                {
                    return;
                }
                _isEditable = value;
                CancelPendingNibble();
            }
        }

        /// <summary>
        /// -1 when no byte is half-typed; otherwise the offset showing the typed digit and an
        /// underscore.
        /// </summary>
        internal long PendingOffset => _pendingOffset;

        internal void CancelPendingNibble()
        {
            // Repaints only when a digit was actually pending, so calling this on every navigation
            // step costs nothing.
            if (_pendingOffset < 0)
            {
                return;
            }
            _pendingOffset = -1;
            InvalidateVisual();
        }

        /// <summary>Two hex digits overtype the byte at the caret; the second digit
        /// commits and advances. Non-hex characters are not consumed.</summary>
        internal bool TypeCharacter(char c)
        {
            // A false return leaves the character unconsumed, so OnTextInput leaves the event
            // unhandled for other handlers.
            if (!_isEditable || _source == null || Length == 0)
            {
                return false;
            }
            // Maps the character to its hex value in either case, for example 'c' or 'C' to 12;
            // any other character gives -1.
            var nibble = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'a' and <= 'f' => c - 'a' + 10,
                >= 'A' and <= 'F' => c - 'A' + 10,
                _ => -1,
            };
            if (nibble < 0)
            {
                return false;
            }
            // With no selection, typing starts at the first visible byte.
            var offset = _selection.IsEmpty ? TopOffset : _selection.Caret;
            offset = Math.Clamp(offset, 0, Length - 1);
            // A first digit, or a digit typed after the caret moved away from the pending byte,
            // starts over: it becomes the new high digit, the caret moves there and nothing is
            // raised yet.
            if (_pendingOffset != offset)
            {
                _pendingOffset = offset;
                _pendingHigh = nibble;
                SetSelection(HexSelection.At(offset));
                ScrollIntoView(offset);
                InvalidateVisual();
                return true;
            }
            // Second digit: with high digit 0xA pending and 'F' typed, (10 << 4) | 15 gives 0xAF,
            // which is 175.
            var value = (byte)((_pendingHigh << 4) | nibble);
            _pendingOffset = -1;
            ByteEditRequested?.Invoke(offset, value);
            // The caret advances one byte but stops at the last byte, so repeated typing at the
            // end keeps overwriting that byte.
            var next = Math.Min(offset + 1, Length - 1);
            SetSelection(HexSelection.At(next));
            ScrollIntoView(next);
            InvalidateVisual();
            return true;
        }

        internal void Invalidate() => InvalidateVisual();

        internal HexHighlightSet Highlights => _highlights;

        internal void SetHighlights(HexHighlightSet highlights)
        {
            // The set is kept by reference and only repainted; changes inside it show after the
            // next Invalidate.
            _highlights = highlights;
            InvalidateVisual();
        }

        private SolidColorBrush HighlightBrush(Color color)
        {
            if (!_highlightBrushes.TryGetValue(color, out var brush))
            {
                brush = new SolidColorBrush(color);
                brush.Freeze();
                _highlightBrushes[color] = brush;
            }
            return brush;
        }

        /// <summary>Tinted backdrops behind the bytes that fall in the row being
        /// drawn, each on the index (hex en bloc) and text (per byte) columns.</summary>
        private void DrawHighlights(DrawingContext dc, HexRowLayout layout, long rowOffset, int count, double x0, double y)
        {
            if (_highlights == null || _highlights.Count == 0)
            {
                return;
            }
            _highlights.ForEachIn(rowOffset, count, entry =>
            {
                // Clips the highlight to this row, treating End as exclusive. For a row at offset
                // 32 with 16 bytes and an entry spanning 30..35, first is 0 and last is 2, which
                // covers bytes 32 to 34.
                var first = (int)Math.Max(0, entry.Offset - rowOffset);
                var last = (int)Math.Min(count - 1, entry.End - 1 - rowOffset);
                if (last < first)
                {
                    return;
                }
                var brush = HighlightBrush(entry.Color);
                var hexStart = x0 + layout.HexColumnOf(first) * _cellWidth;
                // The hex block runs from the first byte's column to two columns past the last
                // byte's column, covering both digits of the last byte.
                var hexEnd = x0 + (layout.HexColumnOf(last) + 2) * _cellWidth;
                dc.DrawRectangle(brush, null, new Rect(hexStart, y, hexEnd - hexStart, _rowHeight));
                // The text column has one cell per byte, so its width is simply the byte count
                // times the cell width.
                var textStart = x0 + (layout.TextStartColumn + first) * _cellWidth;
                dc.DrawRectangle(brush, null, new Rect(textStart, y, (last - first + 1) * _cellWidth, _rowHeight));
            });
        }

        internal IBinaryByteSource Source => _source;

        internal long Length => _source?.Length ?? 0;

        /// <summary>
        /// Built on each access from the current bytes per row and source length, so it reflects
        /// changes to either without any explicit refresh.
        /// </summary>
        internal HexRowLayout Layout => HexRowLayout.For(_bytesPerRow, Length);

        internal HexSelection Selection => _selection;

        /// <summary>
        /// Offset of the first byte on the top row; for example, top row 10 at 16 bytes per row
        /// gives 160.
        /// </summary>
        internal long TopOffset => _topRow * _bytesPerRow;

        internal long TopRow => _topRow;

        internal long RowCount => HexRowLayout.RowCount(Length, _bytesPerRow);

        /// <summary>
        /// The header occupies the first row height, so data rows are the whole rows left below it,
        /// with a minimum of one. For example, height 200 with rows of 18 gives (200 - 18) / 18 =
        /// 10.
        /// </summary>
        internal int VisibleRows
            => _rowHeight <= 0
                ? 1
                : Math.Max(1, (int)((DataHeight - _rowHeight) / _rowHeight));

        internal double VerticalMaximum => _vertical.Maximum;

        internal void SetSource(
            IBinaryByteSource source,
            long topOffset,
            HexSelection selection,
            string displayName = null)
        {
            // Clears the pending digit and resets the horizontal offset before the new source
            // replaces the old one. The selection is clamped to the new length, and the top row is
            // zeroed before the bars are re-fitted so SetTopRow clamps against the new maximum.
            _pendingOffset = -1;
            _source = source;
            _horizontalOffset = 0;
            _selection = selection.Clamp(Length);
            _topRow = 0;
            UpdateScrollBars();
            // The byte offset is turned into a row by integer division; offset 100 at 16 bytes per
            // row gives row 6.
            SetTopRow(Math.Max(0, topOffset) / _bytesPerRow);
            // An explicit display name wins, then the file name of a file-backed source, then a
            // generic name.
            AutomationProperties.SetName(this, displayName == null
                ? source is BinaryFileByteSource file
                    ? "Hex data - " + System.IO.Path.GetFileName(file.Path)
                    : "Hex data"
                : "Hex data - " + displayName);
            // Raised unconditionally, because a new source changes what the selection refers to
            // even when its offsets are unchanged.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>Re-fits the view to a length the source changed underneath it:
        /// the selection re-clamps, the scroll bars and top row re-fit, and the view
        /// repaints.</summary>
        internal void NotifySourceChanged()
        {
            var clamped = _selection.Clamp(Length);
            // Comparing before and after clamping lets SelectionChanged fire only when the shrink
            // actually moved the selection.
            var selectionChanged = clamped != _selection;
            _selection = clamped;
            UpdateScrollBars();
            // Re-applies the current top row so it is clamped against the new maximum.
            SetTopRow(_topRow);
            if (selectionChanged)
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            InvalidateVisual();
        }

        internal int BytesPerRow
        {
            get => _bytesPerRow;
            set
            {
                if (!HexRowLayout.IsSupported(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                if (value == _bytesPerRow)
                {
                    return;
                }
                // The first visible byte is captured before the width changes and mapped to a row
                // in the new width. Offset 160 at 16 bytes per row becomes row 5 at 32 bytes per
                // row.
                var topOffset = TopOffset;
                _bytesPerRow = value;
                // Row width changes, so the old horizontal position no longer means the same
                // column.
                _horizontalOffset = 0;
                UpdateScrollBars();
                SetTopRow(topOffset / value);
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                InvalidateVisual();
            }
        }

        internal void SetSelection(HexSelection selection)
        {
            // Clamping happens before the comparison, so a request that clamps to the current
            // selection has no effect and raises no events.
            selection = selection.Clamp(Length);
            if (selection == _selection)
            {
                return;
            }
            _selection = selection;
            if (!selection.IsEmpty)
            {
                // Scrolls only as far as the caret, not the whole range.
                ScrollIntoView(selection.Caret);
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            (UIElementAutomationPeer.FromElement(this) as HexViewSurfaceAutomationPeer)
                ?.RaiseSelectionValueChanged();
            InvalidateVisual();
        }

        internal void GoToOffset(long offset)
        {
            if (Length == 0)
            {
                return;
            }
            // Clamps into the data range, so GoToEnd and out-of-range offsets land on a real byte.
            var clamped = Math.Clamp(offset, 0, Length - 1);
            SetSelection(HexSelection.At(clamped));
            ScrollIntoView(clamped);
        }

        internal void GoToStart() => GoToOffset(0);

        internal void GoToEnd() => GoToOffset(Length - 1);

        internal void SelectRange(long start, long length)
        {
            if (Length == 0 || length <= 0)
            {
                return;
            }
            var first = Math.Clamp(start, 0, Length - 1);
            // The last byte is clamped to at least first and at most the final byte, so an
            // overlong length stops at the end. Start 10 with length 5 covers 10..14.
            var last = Math.Clamp(start + length - 1, first, Length - 1);
            SetSelection(new HexSelection(last, first, false));
            // Brings the range's first byte into view after SetSelection has scrolled to the
            // caret.
            ScrollIntoView(first);
        }

        internal void SetTopRow(long row)
        {
            row = Math.Clamp(row, 0, MaxTopRow);
            // Also checks the bar's value, so a bar that drifted from the row, for example after
            // its Maximum changed, is resynced even when the row itself is unchanged.
            if (row == _topRow && Math.Abs(_vertical.Value - row) < 0.5)
            {
                return;
            }
            _topRow = row;
            _vertical.Value = row;
            InvalidateVisual();
        }

        /// <summary>
        /// Lets the last page fill the view; 100 rows with 10 visible gives a maximum top row of
        /// 90.
        /// </summary>
        private long MaxTopRow => Math.Max(0, RowCount - VisibleRows);

        /// <summary>
        /// Scrolls as little as possible. A row above the view becomes the top row, and a row below
        /// it becomes the last visible row: with 10 visible rows and top 0, row 12 makes the top
        /// row 3.
        /// </summary>
        private void ScrollIntoView(long offset)
        {
            var row = offset / _bytesPerRow;
            if (row < _topRow)
            {
                SetTopRow(row);
            }
            else if (row >= _topRow + VisibleRows)
            {
                SetTopRow(row - VisibleRows + 1);
            }
        }

        private static double BarThickness => SystemParameters.VerticalScrollBarWidth;

        /// <summary>
        /// The data area excludes whichever scroll bars are currently visible.
        /// </summary>
        private double DataWidth => Math.Max(0, ActualWidth - (_vertical.Visibility == Visibility.Visible ? BarThickness : 0));

        private double DataHeight => Math.Max(0, ActualHeight - (_horizontal.Visibility == Visibility.Visible ? BarThickness : 0));

        // The hex text has side padding; mouse hit-testing subtracts it back.
        private static double LeftPadding => Metrics.Space8;

        protected override int VisualChildrenCount => 2;

        protected override Visual GetVisualChild(int index) => index switch
        {
            0 => _vertical,
            1 => _horizontal,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };

        /// <summary>
        /// Under an unbounded constraint, the width asks for one full row plus left padding and the
        /// height asks for ten rows; otherwise the control takes all the space offered. Bars are
        /// given zero length when their axis is unbounded.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            EnsureMetrics();
            _vertical.Measure(new Size(BarThickness, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height));
            _horizontal.Measure(new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, BarThickness));
            var desiredWidth = double.IsInfinity(availableSize.Width)
                ? LeftPadding + (Layout.TotalColumns * _cellWidth)
                : availableSize.Width;
            var desiredHeight = double.IsInfinity(availableSize.Height)
                ? _rowHeight * 10
                : availableSize.Height;
            return new Size(desiredWidth, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            EnsureMetrics();
            // UpdateScrollBars must run first, because it decides for this size which bars are
            // visible before their thickness is subtracted below.
            UpdateScrollBars(finalSize);
            var barWidth = _vertical.Visibility == Visibility.Visible ? BarThickness : 0;
            var barHeight = _horizontal.Visibility == Visibility.Visible ? BarThickness : 0;
            // The vertical bar sits on the right and the horizontal bar along the bottom, and each
            // stops short of the other so they never overlap.
            _vertical.Arrange(new Rect(Math.Max(0, finalSize.Width - barWidth), 0, barWidth, Math.Max(0, finalSize.Height - barHeight)));
            _horizontal.Arrange(new Rect(0, Math.Max(0, finalSize.Height - barHeight), Math.Max(0, finalSize.Width - barWidth), barHeight));
            // The new size can change the number of visible rows, so the top row is re-clamped.
            SetTopRow(_topRow);
            return finalSize;
        }

        private void UpdateScrollBars() => UpdateScrollBars(RenderSize);

        /// <summary>
        /// The horizontal bar depends on width and the vertical bar on the height left after it. A
        /// visible vertical bar narrows the width, so horizontal need is re-checked against that
        /// narrower width. Nothing is done until metrics exist.
        /// </summary>
        private void UpdateScrollBars(Size size)
        {
            if (_rowHeight <= 0)
            {
                return;
            }
            // Content width includes the padding on both sides of the row.
            var contentWidth = LeftPadding + (Layout.TotalColumns * _cellWidth) + LeftPadding;
            var horizontalNeeded = contentWidth > size.Width;
            var availableHeight = Math.Max(0, size.Height - (horizontalNeeded ? BarThickness : 0));
            var visibleRows = Math.Max(1, (int)((availableHeight - _rowHeight) / _rowHeight));
            var verticalNeeded = RowCount > visibleRows;
            if (verticalNeeded && !horizontalNeeded && contentWidth > size.Width - BarThickness)
            {
                horizontalNeeded = true;
            }

            _vertical.Visibility = verticalNeeded ? Visibility.Visible : Visibility.Collapsed;
            _vertical.Minimum = 0;
            _vertical.Maximum = Math.Max(0, RowCount - visibleRows);
            _vertical.ViewportSize = visibleRows;
            // A page moves one row less than the view, so one row stays visible as context.
            _vertical.LargeChange = Math.Max(1, visibleRows - 1);

            var availableWidth = Math.Max(0, size.Width - (verticalNeeded ? BarThickness : 0));
            _horizontal.Visibility = horizontalNeeded ? Visibility.Visible : Visibility.Collapsed;
            _horizontal.Minimum = 0;
            _horizontal.Maximum = Math.Max(0, contentWidth - availableWidth);
            _horizontal.ViewportSize = availableWidth;
            _horizontal.SmallChange = _cellWidth;
            // A horizontal page keeps four cells of the previous view in sight, but never moves
            // less than one cell.
            _horizontal.LargeChange = Math.Max(_cellWidth, availableWidth - (_cellWidth * 4));
            _horizontalOffset = Math.Clamp(_horizontalOffset, 0, _horizontal.Maximum);
            _horizontal.Value = _horizontalOffset;
        }

        private void EnsureMetrics()
        {
            // Metrics are cached until the DPI scale changes, so normal layout and render passes
            // skip the measurement.
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            if (_cellWidth > 0 && Math.Abs(pixelsPerDip - _pixelsPerDip) < 0.001)
            {
                return;
            }
            _pixelsPerDip = pixelsPerDip;
            // Monospace and uniform: one cell of this pitch per character.
            var probe = Text("0", Foreground);
            _cellWidth = probe.WidthIncludingTrailingWhitespace;
            // Row height is the glyph height plus small spacing, rounded up to a whole DIP.
            _rowHeight = Math.Ceiling(probe.Height + Metrics.Space2);
        }

        /// <summary>
        /// The typeface is created once and then reused for every FormattedText.
        /// </summary>
        private Typeface Face => _typeface ??= new Typeface(
            Typography.CodeFont,
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);

        /// <summary>
        /// Invariant culture and a fixed left-to-right flow keep the digit layout independent of
        /// the user's locale; the DPI scale keeps measurement consistent with EnsureMetrics.
        /// </summary>
        private FormattedText Text(string text, Brush brush)
            => new(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Face,
                Typography.Body,
                brush,
                _pixelsPerDip);

        protected override void OnRender(DrawingContext dc)
        {
            EnsureMetrics();
            var dataWidth = DataWidth;
            var dataHeight = DataHeight;
            // The background fills the whole element, including the scroll bar area, before the
            // early exit, so an empty control still paints.
            dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_source == null || dataWidth <= 0 || dataHeight <= 0)
            {
                return;
            }

            var layout = Layout;
            // Clipping to the data area keeps scrolled text from drawing under the scroll bars.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, dataWidth, dataHeight)));
            var xOffset = LeftPadding - _horizontalOffset;

            // The header is plain left-aligned monospace above the data (never scrolled
            // vertically, scrolled horizontally with the rows).
            dc.DrawText(Text(layout.HeaderText(), MutedForeground), new Point(xOffset, 0));

            // One buffer is reused for every row; Read reports how many bytes it filled, which is
            // fewer on a short final row.
            var buffer = new byte[_bytesPerRow];
            var rowCount = RowCount;
            // One extra row is drawn to fill a partly visible bottom line, limited to the rows
            // that remain after the top row.
            var visibleRows = (int)Math.Min(VisibleRows + 1, Math.Max(0, rowCount - _topRow));
            var focused = IsKeyboardFocused;
            for (var visible = 0; visible < visibleRows; ++visible)
            {
                var row = _topRow + visible;
                var rowOffset = layout.RowOffset(row);
                var count = _source.Read(rowOffset, buffer);
                if (count <= 0)
                {
                    // A read that returns nothing ends the paint, because later rows would be past
                    // the data.
                    break;
                }
                // visible + 1 because the first row height belongs to the header.
                var y = _rowHeight * (visible + 1);
                var text = layout.FormatRow(rowOffset, buffer.AsSpan(0, count), HexTextDecoding.Ascii);
                var hexText = text.Hex;
                if (_pendingOffset >= rowOffset && _pendingOffset < rowOffset + count)
                {
                    // The pending byte's hex characters are replaced with the typed high digit and
                    // an underscore. Byte 2 of the row uses characters 6 and 7 at three characters
                    // per byte.
                    var cell = (int)(_pendingOffset - rowOffset) * 3;
                    var chars = hexText.ToCharArray();
                    chars[cell] = "0123456789ABCDEF"[_pendingHigh];
                    chars[cell + 1] = '_';
                    hexText = new string(chars);
                }
                // Find/source tints sit under the selection so a selected match still
                // shows its live selection colour.
                DrawHighlights(dc, layout, rowOffset, count, xOffset, y);
                DrawSelection(dc, layout, rowOffset, count, xOffset, y, focused);
                dc.DrawText(Text(text.Offset, MutedForeground), new Point(xOffset, y));
                dc.DrawText(
                    WithSelectedForeground(hexText, rowOffset, count, i => layout.HexColumnOf(i) - layout.HexStartColumn, 2),
                    new Point(xOffset + (layout.HexStartColumn * _cellWidth), y));
                dc.DrawText(
                    WithSelectedForeground(text.Text, rowOffset, count, i => i, 1),
                    new Point(xOffset + (layout.TextStartColumn * _cellWidth), y));
                // Underlines are drawn last so they sit on top of text and selection fills.
                DrawModifiedMarks(dc, layout, rowOffset, count, xOffset, y);
            }
            dc.Pop();
        }

        private void DrawSelection(
            DrawingContext dc,
            HexRowLayout layout,
            long rowOffset,
            int count,
            double x0,
            double y,
            bool focused)
        {
            // Skips rows the selection does not touch; here End is inclusive. For a selection of
            // 30..40 and a row at 32 with 16 bytes, first is 0 and last is 8.
            if (_selection.IsEmpty || _selection.End < rowOffset || _selection.Start >= rowOffset + count)
            {
                return;
            }
            var first = (int)Math.Max(0, _selection.Start - rowOffset);
            var last = (int)Math.Min(count - 1, _selection.End - rowOffset);
            var hexStart = x0 + (layout.HexColumnOf(first) * _cellWidth);
            var hexEnd = x0 + ((layout.HexColumnOf(last) + 2) * _cellWidth);
            dc.DrawRectangle(SelectionBackground, null, new Rect(hexStart, y, hexEnd - hexStart, _rowHeight));
            var textStart = x0 + ((layout.TextStartColumn + first) * _cellWidth);
            dc.DrawRectangle(SelectionBackground, null, new Rect(textStart, y, (last - first + 1) * _cellWidth, _rowHeight));

            // The caret outline is drawn only while the control has keyboard focus, so an
            // unfocused view shows just the selection fill.
            var caret = _selection.Caret;
            if (focused && caret >= rowOffset && caret < rowOffset + count)
            {
                var cell = (int)(caret - rowOffset);
                // A 1px inside outline around the caret's two cells (hex and text),
                // not a filled tint.
                var pen = new Pen(FocusBrush, 1.0);
                dc.DrawRectangle(
                    null,
                    pen,
                    new Rect(
                        x0 + (layout.HexColumnOf(cell) * _cellWidth) + 0.5,
                        y + 0.5,
                        (2 * _cellWidth) - 1,
                        _rowHeight - 1));
                dc.DrawRectangle(
                    null,
                    pen,
                    new Rect(
                        x0 + ((layout.TextStartColumn + cell) * _cellWidth) + 0.5,
                        y + 0.5,
                        _cellWidth - 1,
                        _rowHeight - 1));
            }
        }

        /// <summary>Selection colours individual bytes inside a run through the text's
        /// foreground ranges instead of swapping the whole-text colour.</summary>
        private FormattedText WithSelectedForeground(
            string text, long rowOffset, int count, Func<int, int> cellOf, int cellsPerByte)
        {
            var formatted = Text(text, Foreground);
            // Uncoloured text is returned when there is no selection and the source cannot report
            // modified bytes, since no byte could need a different colour.
            if ((_selection.IsEmpty && _source is not IHexModificationMap) || text.Length == 0)
            {
                return formatted;
            }
            for (var cell = 0; cell < count; ++cell)
            {
                var start = cellOf(cell);
                // Bytes whose characters would run past the end of the string are skipped rather
                // than coloured out of range.
                if (start + cellsPerByte <= text.Length)
                {
                    // Selection colour takes precedence over the modified colour for a byte that
                    // is both.
                    if (_selection.Contains(rowOffset + cell))
                    {
                        formatted.SetForegroundBrush(SelectionForeground, start, cellsPerByte);
                    }
                    else if (_source is IHexModificationMap map && map.IsModified(rowOffset + cell))
                    {
                        formatted.SetForegroundBrush(ModifiedForeground, start, cellsPerByte);
                    }
                }
            }
            return formatted;
        }

        /// <summary>Modified bytes are underlined in the accent colour, on both the hex
        /// and text columns.</summary>
        private void DrawModifiedMarks(
            DrawingContext dc, HexRowLayout layout, long rowOffset, int count, double x0, double y)
        {
            if (_source is not IHexModificationMap map)
            {
                return;
            }
            // The pen is created only when the row contains a modified byte; the underline sits
            // 1.5 DIPs above the row's bottom edge.
            Pen pen = null;
            var markY = y + _rowHeight - 1.5;
            for (var cell = 0; cell < count; ++cell)
            {
                if (!map.IsModified(rowOffset + cell))
                {
                    continue;
                }
                pen ??= new Pen(ModifiedForeground, 1.0);
                var hexX = x0 + (layout.HexColumnOf(cell) * _cellWidth);
                dc.DrawLine(pen, new Point(hexX, markY), new Point(hexX + (2 * _cellWidth), markY));
                var textX = x0 + ((layout.TextStartColumn + cell) * _cellWidth);
                dc.DrawLine(pen, new Point(textX, markY), new Point(textX + _cellWidth, markY));
            }
        }

        internal long? OffsetAt(Point point, bool nearest)
        {
            EnsureMetrics();
            if (_source == null || Length == 0 || _cellWidth <= 0)
            {
                return null;
            }
            var layout = Layout;
            // Rows are counted below the header; y = 45 with rows of 18 gives 1.5, whose floor is
            // 1, meaning the row after the top row. In the header the floor is -1, which nearest
            // mode turns into one row above the top before clamping.
            var row = (point.Y - _rowHeight) / _rowHeight;
            if (row < 0 && !nearest)
            {
                return null;
            }
            var absoluteRow = _topRow + (long)Math.Floor(row);
            absoluteRow = Math.Clamp(absoluteRow, 0, RowCount - 1);
            // Converts x into content columns by removing the padding and adding back the
            // horizontal scroll.
            var column = (point.X - LeftPadding + _horizontalOffset) / _cellWidth;
            var byteIndex = layout.HitTest(column);
            if (byteIndex == null)
            {
                if (!nearest)
                {
                    return null;
                }
                // For columns outside any byte in nearest mode: before the hex block maps to the
                // row's first byte, past the text column or in the gap after the hex block maps to
                // its last byte, and any other gap maps to the first byte.
                byteIndex = column < layout.HexStartColumn
                    ? 0
                    : column >= layout.TextStartColumn + _bytesPerRow
                        ? _bytesPerRow - 1
                        : column < layout.TextStartColumn && column >= layout.HexStartColumn + (_bytesPerRow * 3)
                            ? _bytesPerRow - 1
                            : 0;
            }
            // The final clamp handles a short last row, where the chosen byte index may lie past
            // the end of the data.
            return Math.Clamp(layout.RowOffset(absoluteRow) + byteIndex.Value, 0, Length - 1);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            var point = e.GetPosition(this);
            // Presses on the scroll bar area are left to the bars.
            if (point.X > DataWidth || point.Y > DataHeight)
            {
                return;
            }
            if (OffsetAt(point, false) is not { } offset)
            {
                return;
            }
            CancelPendingNibble();
            // Shift extends the selection from its anchor; a plain press collapses it to the
            // pressed byte. Capture keeps drag updates coming when the pointer leaves the control,
            // and _dragging records whether capture succeeded.
            var extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            SetSelection(extend ? _selection.ExtendTo(offset) : _selection.CollapseTo(offset));
            _dragging = CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            Focus();
            var point = e.GetPosition(this);
            if (point.X > DataWidth || point.Y > DataHeight)
            {
                return;
            }
            // A right press inside the current selection keeps it, so an action opened from that
            // press can use the whole range; outside it, the caret moves to the pressed byte.
            if (OffsetAt(point, false) is not { } offset || _selection.Contains(offset))
            {
                return;
            }
            CancelPendingNibble();
            SetSelection(_selection.CollapseTo(offset));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var point = e.GetPosition(this);
            // Dragging in the header band or below the data scrolls one row per move event, which
            // auto-scrolls the view while the pointer stays outside.
            if (point.Y < _rowHeight)
            {
                SetTopRow(_topRow - 1);
            }
            else if (point.Y > DataHeight)
            {
                SetTopRow(_topRow + 1);
            }
            // Nearest mode maps positions outside the grid to the closest byte, so the selection
            // follows the pointer everywhere.
            if (OffsetAt(point, true) is { } offset)
            {
                SetSelection(_selection.ExtendTo(offset));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragging)
            {
                ReleaseMouseCapture();
            }
            _dragging = false;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _dragging = false;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_source == null)
            {
                return;
            }
            // A positive delta, meaning a wheel turned away from the user, scrolls up; SetTopRow
            // clamps at both ends.
            SetTopRow(_topRow - (Math.Sign(e.Delta) * WheelRows));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || _source == null || Length == 0)
            {
                return;
            }
            // Escape is consumed only while a digit is pending; otherwise it stays unhandled for
            // the host.
            if (e.Key == Key.Escape && _pendingOffset >= 0)
            {
                CancelPendingNibble();
                e.Handled = true;
                return;
            }

            if (HandleKey(e.Key, Keyboard.Modifiers))
            {
                e.Handled = true;
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            // Ctrl or Alt combinations are ignored so shortcuts are not typed as hex digits. Each
            // character of the composition is fed in turn, and the event is handled if any of them
            // was consumed.
            if (e.Handled || string.IsNullOrEmpty(e.Text) || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0)
            {
                return;
            }
            var typed = false;
            foreach (var c in e.Text)
            {
                typed |= TypeCharacter(c);
            }
            if (typed)
            {
                e.Handled = true;
            }
        }

        internal bool HandleKey(Key key, ModifierKeys modifiers)
        {
            if (_source == null || Length == 0)
            {
                return false;
            }
            var extend = (modifiers & ModifierKeys.Shift) != 0;
            var ctrl = (modifiers & ModifierKeys.Control) != 0;
            // With no selection, movement starts from the first visible byte.
            var caret = _selection.IsEmpty ? TopOffset : _selection.Caret;
            // A page moves one row less than the visible rows. Home and End go to the start and
            // end of the caret's row, so at 16 bytes per row caret 37 gives 32 and 47. With Ctrl
            // they go to the first and last byte.
            var visibleBytes = Math.Max(1, (long)VisibleRows - 1) * _bytesPerRow;
            long? target = key switch
            {
                Key.Left => caret - 1,
                Key.Right => caret + 1,
                Key.Up => caret - _bytesPerRow,
                Key.Down => caret + _bytesPerRow,
                Key.PageUp => caret - visibleBytes,
                Key.PageDown => caret + visibleBytes,
                Key.Home => ctrl ? 0 : caret - (caret % _bytesPerRow),
                Key.End => ctrl ? Length - 1 : caret - (caret % _bytesPerRow) + _bytesPerRow - 1,
                _ => null
            };
            if (target == null)
            {
                // Unrecognised keys return false, so OnKeyDown and any direct caller leave them
                // unhandled.
                return false;
            }
            CancelPendingNibble();
            // Clamping stops movement at either end and keeps End on a short last row inside the
            // data.
            var offset = Math.Clamp(target.Value, 0, Length - 1);
            SetSelection(extend ? _selection.ExtendTo(offset) : _selection.CollapseTo(offset));
            ScrollIntoView(offset);
            return true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Repaints so the caret outline, which depends on keyboard focus, appears.
            InvalidateVisual();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // Leaving the control discards a half-typed byte directly and repaints to remove its
            // underscore.
            _pendingOffset = -1;
            InvalidateVisual();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new HexViewSurfaceAutomationPeer(this);

        /// <summary>
        /// Formats the selection text using the same offset digit count as the current layout.
        /// </summary>
        internal string DescribeSelection() => HexViewerFileInfo.FormatSelection(_selection, Layout.OffsetDigits);
    }
}
