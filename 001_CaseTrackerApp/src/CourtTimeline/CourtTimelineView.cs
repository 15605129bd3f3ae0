/*
 * Draws a case timeline on a Canvas inside a vertical ScrollViewer: the range dates in a header, a
 * line at today, one row per stage with a label and a bar, and event dots on their stage's row.
 * Each Render throws away the previous drawing and rebuilds it from Data and the current width.
 * Setting Data, calling Refresh and changing the width all call Render, and the anchor map it
 * refills is what GetSelectionAnchor reads.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Diagnostics;
using Windows.UI;

namespace CourtTimeline;

/// <summary>
/// Draws the stages of <see cref="Data"/> as bars, one row each, and the events as marks on the
/// row of their stage, across the data's date range. A tap on a bar or mark raises
/// SelectionChanged; every finished drawing raises RenderCompleted.
/// </summary>
public sealed class CourtTimelineView : UserControl
{
    private const double LabelWidth = 180, HeaderHeight = 24, RowHeight = 32, BarHeight = 12, MarkSize = 12;
    private readonly Canvas _canvas = new();
    // The drawn bar or mark of each stage and event id, so a selection can anchor a flyout.
    private readonly Dictionary<string, FrameworkElement> _anchors = [];
    private CourtTimelineData? _data;
    /// <summary>
    /// Cleared only by a Render that gets past the width check, so data set while the control is
    /// too narrow still reports Rebuilt when it is finally drawn.
    /// </summary>
    private bool _dataChanged;

    public CourtTimelineView()
    {
        Content = new ScrollViewer { Content = _canvas, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Only width changes redraw, because rows have fixed heights and a height change would
        // draw the same picture.
        SizeChanged += (_, args) => { if (args.NewSize.Width != args.PreviousSize.Width) Render(); };
    }

    public event EventHandler<CourtTimelineSelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<CourtTimelineRenderCompletedEventArgs>? RenderCompleted;

    public CourtTimelineData? Data
    {
        get => _data;
        set { _data = value; _dataChanged = true; Render(); }
    }

    /// <summary>Draws the same data again, for example after the palette changed.</summary>
    public void Refresh() => Render();

    /// <summary>
    /// Null for any id the latest render did not draw, such as an event whose stage is missing.
    /// </summary>
    public FrameworkElement? GetSelectionAnchor(string selection) => _anchors.GetValueOrDefault(selection);

    private void Render()
    {
        var data = _data;
        double width = ActualWidth;
        // A hidden or too narrow control draws nothing; the next size change draws the data.
        if (data is not null && width <= LabelWidth + MarkSize) return;
        long started = Stopwatch.GetTimestamp();
        bool rebuilt = _dataChanged;
        _dataChanged = false;
        _canvas.Children.Clear();
        _anchors.Clear();
        if (data is not null)
        {
            var accent = Application.Current.Resources.TryGetValue("SystemAccentColor", out var value) && value is Color color
                ? color : Colors.SteelBlue;
            var closed = Color.FromArgb(0x99, 0x80, 0x80, 0x80);
            // At least one day, so a single-day or inverted range cannot divide by zero.
            double days = Math.Max(1, data.End.DayNumber - data.Start.DayNumber);
            // Dates are clamped into the range, so a date outside it sits at an edge, and MarkSize
            // is kept free on the right for a dot on End. For example, with width 592, a 100-day
            // range and day 50: 180 + 400 × 50/100 = 380.
            double X(DateOnly date) => LabelWidth + (width - LabelWidth - MarkSize)
                * Math.Clamp(date.DayNumber - data.Start.DayNumber, 0, days) / days;

            Place(new TextBlock { Text = data.Start.ToString("d") }, LabelWidth, 0);
            var end = new TextBlock { Text = data.End.ToString("d"), Width = 100, TextAlignment = TextAlignment.Right };
            Place(end, width - 100, 0);
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Offset by half a mark so the line crosses the centre of a dot dated today; it spans
            // only the stage rows.
            if (today >= data.Start && today <= data.End)
                Place(new Rectangle { Width = 1, Height = data.Stages.Count * RowHeight, Fill = new SolidColorBrush(closed) },
                    X(today) + MarkSize / 2, HeaderHeight);

            var rows = new Dictionary<string, int>();
            for (int row = 0; row < data.Stages.Count; row++)
            {
                var stage = data.Stages[row];
                // With duplicate stage ids the first row wins, so their events go there; later
                // duplicates still get a bar.
                rows.TryAdd(stage.Id, row);
                double top = HeaderHeight + row * RowHeight;
                var label = new TextBlock { Text = stage.Title, Width = LabelWidth - 8, TextTrimming = TextTrimming.CharacterEllipsis };
                ToolTipService.SetToolTip(label, stage.Court);
                Place(label, 0, top + (RowHeight - 20) / 2);
                double left = X(stage.Start);
                // The bar ends at Closed, or at End when Closed is null whatever State says. One
                // mark width is added so the bar reaches the right edge of a dot on that date, and
                // a Closed before Start still gives a mark-wide bar.
                var bar = new Rectangle
                {
                    Width = Math.Max(MarkSize, X(stage.Closed ?? data.End) - left + MarkSize), Height = BarHeight,
                    RadiusX = 3, RadiusY = 3,
                    Fill = new SolidColorBrush(stage.State == CourtStageState.Closed ? closed : Color.FromArgb(0x99, accent.R, accent.G, accent.B))
                };
                Select(bar, stage.Id, null, stage);
                Place(bar, left, top + (RowHeight - BarHeight) / 2);
            }
            foreach (var item in data.Events)
            {
                // An event whose stage is not on the timeline has no row to be drawn on.
                if (!rows.TryGetValue(item.StageId, out int row)) continue;
                var mark = new Ellipse
                {
                    Width = MarkSize, Height = MarkSize,
                    Fill = new SolidColorBrush(item.Planned ? accent : Colors.Gray)
                };
                ToolTipService.SetToolTip(mark, item.Title);
                Select(mark, item.Id, item, data.Stages[row]);
                Place(mark, X(item.Date), HeaderHeight + row * RowHeight + (RowHeight - MarkSize) / 2);
            }
            // A Canvas does not size itself to its children, so the ScrollViewer needs this height
            // to scroll.
            _canvas.Height = HeaderHeight + data.Stages.Count * RowHeight;
        }
        // Not raised on the narrow-width return; a render with null data reports zero children.
        RenderCompleted?.Invoke(this, new(rebuilt, Stopwatch.GetElapsedTime(started), _canvas.Children.Count));
    }

    private void Place(FrameworkElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        _canvas.Children.Add(element);
    }

    private void Select(FrameworkElement element, string id, CourtEvent? item, CourtStage stage)
    {
        _anchors.TryAdd(id, element);
        // Handled keeps the tap from bubbling to parent elements; an id drawn twice keeps its
        // first anchor.
        element.Tapped += (_, args) =>
        {
            args.Handled = true;
            SelectionChanged?.Invoke(this, new(id, item, stage));
        };
    }
}
