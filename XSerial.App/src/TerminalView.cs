/*
 * Renders a scrolling terminal over an IDisplayBuilder obtained from a delegate, drawing only the
 * rows in view with FormattedText. Attach wires the scroll bars and the source. Refresh, called
 * each frame, recomputes the geometry, moves the top row and invalidates only when something drawn
 * has changed. OnRender then draws the rows and sizes the horizontal bar from the widest one. A
 * mouse drag builds a TextSelection in absolute line and column terms, and Ctrl+C turns it into
 * clipboard text through SelectionText.Build. The mouse, wheel and scroll handlers assume Attach
 * has already run.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using XSerial.Core.Display;

namespace XSerial.App;

/// <summary>
/// Draws the current display builder's lines and its pending line. Lines are addressed by their
/// absolute number (lines ever added before them), so a selection and a scrolled-up view stay on
/// the same text while old lines are evicted. The view follows the end unless the user scrolled
/// up.
/// </summary>
public sealed class TerminalView : FrameworkElement
{
    private const double Inset = 4;
    private const double FontSize = 13;
    private const int WheelLines = 3;
    private static readonly Typeface Face = new(new FontFamily("Consolas, Malgun Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Rounded up to whole device-independent pixels, so every row sits at a multiple of it;
    /// layout, row counts and hit testing all divide by this value.
    /// </summary>
    private static readonly double LineHeight = Math.Ceiling(Face.FontFamily.LineSpacing * FontSize);
    /// <summary>
    /// Alpha 0x60 makes the highlight translucent so the text drawn over it stays readable, and
    /// freezing lets one brush serve every render.
    /// </summary>
    private static readonly Brush SelectionBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x60, 0x33, 0x99, 0xFF)));

    /// <summary>
    /// Called on each use rather than held, so a builder the caller replaces is picked up without
    /// attaching again.
    /// </summary>
    private Func<IDisplayBuilder> _builder;
    private ScrollBar _vertical;
    private ScrollBar _horizontal;
    /// <summary>
    /// Absolute number of the line drawn in the first row.
    /// </summary>
    private long _top;
    /// <summary>
    /// While true, Refresh pins _top to the last full page so new lines stay in view.
    /// </summary>
    private bool _follow = true;
    /// <summary>
    /// TotalAdded at the moment the user left the end; UnseenLines counts from this mark.
    /// </summary>
    private long _seenTotal;
    /// <summary>
    /// Horizontal scroll offset in pixels, subtracted from every row's x origin.
    /// </summary>
    private double _left;
    private TextSelection _selection = TextSelection.None;
    private bool _selecting;
    /// <summary>
    /// Boxed tuple of everything the last render depended on; null forces the next Refresh to
    /// redraw.
    /// </summary>
    private object _shown;

    /// <summary>
    /// The element takes focus on click so Ctrl+C reaches it, but without the dashed focus
    /// rectangle.
    /// </summary>
    public TerminalView() => FocusVisualStyle = null;

    /// <summary>Tells the user something, and whether it is an error.</summary>
    public event Action<string, bool> Message;

    public bool ShowTimestamps { get; set; }

    /// <summary>Lines that arrived since the user scrolled up; 0 while following the end.</summary>
    public int UnseenLines { get; private set; }

    public void Attach(Func<IDisplayBuilder> builder, ScrollBar vertical, ScrollBar horizontal)
    {
        // The scroll bars are listened to once; attaching another builder only swaps the source.
        if (_vertical is null)
        {
            // The vertical bar's value is a row offset from the oldest kept line, which ScrollTo
            // turns back into an absolute line.
            vertical.Scroll += (_, e) => ScrollTo(e.NewValue);
            horizontal.Scroll += (_, e) =>
            {
                _left = e.NewValue;
                Refresh();
            };
        }

        _builder = builder;
        _vertical = vertical;
        _horizontal = horizontal;
        // Vertical values are counted in rows, so an arrow click moves one line.
        vertical.SmallChange = 1;
        ResetView();
    }

    /// <summary>Called each frame: follows new lines, updates the scroll bars and redraws on change.</summary>
    public void Refresh()
    {
        if (_builder is null)
        {
            return;
        }

        IDisplayBuilder builder = _builder();
        (long first, long end, int visible) = Geometry(builder);
        // The top line that puts the final row at the bottom: with first 100, end 150 and 20
        // visible it is 130; when fewer lines exist than fit, it stays at first.
        long last = Math.Max(first, end - visible);
        _top = _follow ? last : Math.Clamp(_top, first, last);
        // Counts lines added since the mark, including any evicted since, capped at int.MaxValue.
        UnseenLines = _follow ? 0 : (int)Math.Min(int.MaxValue, builder.Lines.TotalAdded - _seenTotal);

        // The bar works relative to first, so eviction lowers its value while _top stays on the
        // same text.
        _vertical.Maximum = last - first;
        _vertical.ViewportSize = visible;
        _vertical.LargeChange = visible;
        _vertical.Value = _top - first;

        // Value tuples compare element by element, so a new source, completed lines, changed
        // pending text, scroll, selection, timestamp mode or row count each cause exactly one
        // redraw.
        object shown = (builder, builder.Lines.TotalAdded, builder.Pending?.Text, _top, _left, _selection, ShowTimestamps, visible);
        if (!shown.Equals(_shown))
        {
            _shown = shown;
            InvalidateVisual();
        }
    }

    public void ScrollToEnd()
    {
        _follow = true;
        Refresh();
    }

    /// <summary>Starts over after the builder was replaced or cleared.</summary>
    public void ResetView()
    {
        _selection = TextSelection.None;
        _left = 0;
        _shown = null;
        ScrollToEnd();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // Filling the whole area also makes every point of the element hit-testable, which the
        // mouse handlers rely on.
        drawing.DrawRectangle(SystemColors.WindowBrush, null, new Rect(RenderSize));
        if (_builder is null)
        {
            return;
        }

        IDisplayBuilder builder = _builder();
        (long first, long end, int visible) = Geometry(builder);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double widest = 0;
        drawing.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        // Runs one row past the visible count so a partly shown bottom row is drawn; the clip
        // pushed above keeps it inside the element.
        for (long line = Math.Max(_top, first); line < Math.Min(end, _top + visible + 1); line++)
        {
            DisplayLine row = LineAt(builder, first, line);
            string text = Shown(row);
            FormattedText formatted = Format(text, BrushFor(row.Kind), dpi);
            // Rows are laid out from _top, so line _top is at the inset and each following line is
            // one LineHeight lower.
            var origin = new Point(Inset - _left, Inset + (line - _top) * LineHeight);
            // RangeOn gives this line's selected columns, if any; an empty range draws no
            // highlight.
            if (_selection.RangeOn(line, text.Length) is { } range && range.End > range.Start)
            {
                drawing.DrawGeometry(SelectionBrush, null, formatted.BuildHighlightGeometry(origin, range.Start, range.End - range.Start));
            }

            drawing.DrawText(formatted, origin);
            // Only drawn rows are measured, so the horizontal extent follows what is currently on
            // screen.
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }

        drawing.Pop();
        // Horizontal bar units are pixels: the scrollable range is the widest row minus the inner
        // width, never below zero.
        double viewport = Math.Max(0, ActualWidth - 2 * Inset);
        _horizontal.Maximum = Math.Max(0, widest - viewport);
        _horizontal.ViewportSize = viewport;
        _horizontal.LargeChange = viewport;
        // One arrow click moves by the font size in pixels.
        _horizontal.SmallChange = FontSize;
        if (_left > _horizontal.Maximum)
        {
            // The long lines scrolled out of view: come back so the shown ones are not left off screen.
            _left = _horizontal.Maximum;
            InvalidateVisual();
        }

        _horizontal.Value = _left;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        TextPosition position = PositionAt(e.GetPosition(this));
        // A click starts an empty selection anchored at the clicked position.
        _selection = new TextSelection(position, position);
        // Dragging only extends the selection when capture succeeded; with capture, moves outside
        // the element keep tracking.
        _selecting = CaptureMouse();
        Refresh();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_selecting)
        {
            _selection = _selection with { Focus = PositionAt(e.GetPosition(this)) };
            Refresh();
        }
    }

    /// <summary>
    /// Releasing capture raises LostMouseCapture, whose handler ends the drag; losing capture any
    /// other way ends it too.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    protected override void OnLostMouseCapture(MouseEventArgs e) => _selecting = false;

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // A positive delta means the wheel turned away from the user and scrolls up; Sign makes
        // each event move three rows regardless of its size.
        ScrollTo(_vertical.Value - Math.Sign(e.Delta) * WheelLines);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Modifiers must be exactly Control, so Ctrl+Shift+C is not handled here.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Copy();
            e.Handled = true;
        }
    }

    /// <summary>Scrolls so that the given row, counted from the oldest kept line, is on top.</summary>
    private void ScrollTo(double row)
    {
        IDisplayBuilder builder = _builder();
        (long first, long end, int visible) = Geometry(builder);
        long last = Math.Max(first, end - visible);
        // Rounds the bar's row value and clamps it into the range of valid top lines.
        _top = Math.Clamp(first + (long)Math.Round(row), first, last);
        // The mark is only taken when leaving follow mode, so further scrolling up keeps counting
        // from the moment the end was left.
        if (_follow && _top < last)
        {
            _seenTotal = builder.Lines.TotalAdded;
        }

        // Reaching the last page resumes following.
        _follow = _top >= last;
        Refresh();
    }

    private void Copy()
    {
        // The null-conditional lets Copy run before Attach without failing.
        IDisplayBuilder builder = _builder?.Invoke();
        if (builder is null || _selection.IsEmpty)
        {
            return;
        }

        (long first, long end, _) = Geometry(builder);
        // Lines outside the kept range give null, and SelectionText.Build skips them; copied text
        // includes timestamps when they are shown, matching the screen.
        string text = SelectionText.Build(_selection,
            line => line >= first && line < end ? Shown(LineAt(builder, first, line)) : null);
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard,
            // so that case becomes an error message.
            Clipboard.SetText(text);
            // Reports the copied length as an informational message.
            Message?.Invoke($"{text.Length}자를 복사했습니다.", false);
        }
        catch (ExternalException)
        {
            Message?.Invoke("클립보드에 복사하지 못했습니다 — 다른 프로그램이 클립보드를 쓰고 있을 수 있습니다.", true);
        }
    }

    private TextPosition PositionAt(Point point)
    {
        IDisplayBuilder builder = _builder();
        (long first, long end, _) = Geometry(builder);
        // With no lines at all there is nothing to point at, so the default position is returned.
        if (end == first)
        {
            return default;
        }

        // Converts the y coordinate to a row and clamps it to the kept lines plus the pending one,
        // so clicks above or below land on the nearest line.
        long line = Math.Clamp(_top + (long)Math.Floor((point.Y - Inset) / LineHeight), first, end - 1);
        string text = Shown(LineAt(builder, first, line));
        // Adds the horizontal scroll so x is measured from the start of the text.
        double x = point.X - Inset + _left;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // The last column whose left part lies left of the point, found by halving.
        int low = 0;
        int high = text.Length;
        while (low < high)
        {
            // Rounding the midpoint up means low = middle always advances. A column is taken when
            // x passes the centre of the character before it: with 7-pixel characters in "abc" and
            // x = 10, middle 2 has centre 10.5 and fails, middle 1 has centre 3.5 and passes,
            // giving column 1, before the b.
            int middle = (low + high + 1) / 2;
            double before = Format(text[..(middle - 1)], null, dpi).WidthIncludingTrailingWhitespace;
            double after = Format(text[..middle], null, dpi).WidthIncludingTrailingWhitespace;
            if ((before + after) / 2 <= x)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        return new TextPosition(line, low);
    }

    /// <summary>The absolute numbers of the first kept line and one past the last row, and the rows that fit.</summary>
    private (long First, long End, int Visible) Geometry(IDisplayBuilder builder)
    {
        DisplayLineBuffer lines = builder.Lines;
        // With 20 lines added and 16 kept, the first kept line is number 4.
        long first = lines.TotalAdded - lines.Count;
        // The pending line counts as one extra row past the completed ones.
        long end = lines.TotalAdded + (builder.Pending is null ? 0 : 1);
        // At least one row, so a collapsed element still has a valid page size.
        int visible = Math.Max(1, (int)((ActualHeight - 2 * Inset) / LineHeight));
        return (first, end, visible);
    }

    private static DisplayLine LineAt(IDisplayBuilder builder, long first, long line)
        => line - first < builder.Lines.Count ? builder.Lines[(int)(line - first)] : builder.Pending;

    private string Shown(DisplayLine line)
        => ShowTimestamps
            ? line.Time.ToLocalTime().ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + line.Text
            : line.Text;

    /// <summary>
    /// FindResource throws when a key is missing from the resource tree, so both brushes must be
    /// defined.
    /// </summary>
    private Brush BrushFor(LineKind kind) => kind switch
    {
        LineKind.Sent => (Brush)FindResource("AccentBrush"),
        LineKind.Marker => (Brush)FindResource("TextDimBrush"),
        _ => SystemColors.WindowTextBrush,
    };

    /// <summary>
    /// A null brush falls back to black; hit testing passes null because it only measures widths.
    /// </summary>
    private static FormattedText Format(string text, Brush brush, double dpi)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, FontSize,
            brush ?? Brushes.Black, dpi);

    /// <summary>
    /// A frozen brush is immutable and can be shared without change tracking.
    /// </summary>
    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
