/*
 * Appends render timings to a JSON-lines file in the app data directory, but only under the test
 * profile and when a marker file exists. Attach creates an instance whose handlers, subscribed to
 * the view model and the timeline, keep it reachable. A change of SelectedCase records a start
 * timestamp and resets the rebuild count. Each render then writes a "render" line. Each rebuild
 * also schedules a one-shot frame callback, which writes the time from selection to frame unless
 * another selection has begun since.
 */
using CaseTracker.App.ViewModels;
using CourtTimeline;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using System.Text.Json;

namespace CaseTracker.App.Services;

// Local, manually-enabled evidence for timeline responsiveness. It records only
// aggregate timings and counts; case data, file paths, and user text stay out.
internal sealed class TimelineDiagnostics
{
    private readonly string _path;
    /// <summary>
    /// This stays 0 until the first selection change, and no frame line is written while it is 0.
    /// </summary>
    private long _selectionStarted;
    private int _selection;
    private int _rebuilds;
    private readonly CourtTimelineView _timeline;

    private TimelineDiagnostics(AppViewModel vm, CourtTimelineView timeline)
    {
        _path = Path.Combine(App.DataDirectory, "timeline-performance.jsonl");
        _timeline = timeline;
        vm.PropertyChanging += (_, args) =>
        {
            if (args.PropertyName != nameof(AppViewModel.SelectedCase))
            {
                return;
            }
            // PropertyChanging fires before the new value is set, so timing starts ahead of
            // loading the new case.
            _selectionStarted = Stopwatch.GetTimestamp();
            _selection++;
            _rebuilds = 0;
        };
        timeline.RenderCompleted += Completed;
    }

    internal static void Attach(AppViewModel vm, CourtTimelineView timeline)
    {
        if (App.IsTestProfile && File.Exists(Path.Combine(App.DataDirectory, "timeline-diagnostics.enabled")))
        {
            new TimelineDiagnostics(vm, timeline);
        }
    }

    private void Completed(object? sender, CourtTimelineRenderCompletedEventArgs args)
    {
        if (args.Rebuilt)
        {
            _rebuilds++;
        }
        Write(new
        {
            kind = "render",
            selection = _selection, rebuildsForSelection = _rebuilds,
            rebuilt = args.Rebuilt, renderMs = args.Elapsed.TotalMilliseconds,
            children = args.CanvasChildren,
            stages = _timeline.Data?.Stages.Count ?? 0,
            events = _timeline.Data?.Events.Count ?? 0
        });
        if (!args.Rebuilt)
        {
            return;
        }
        // The values are copied so the frame line reports the selection that caused this rebuild;
        // the check against the current _selection drops frames made stale by a newer selection.
        int selection = _selection;
        int rebuilds = _rebuilds;
        long started = _selectionStarted;
        EventHandler<object>? nextFrame = null;
        nextFrame = (_, _) =>
        {
            // The callback removes itself, so it runs only on the first rendering pass after the
            // rebuild.
            CompositionTarget.Rendering -= nextFrame;
            if (started != 0 && selection == _selection)
            {
                Write(new { kind = "frame", selection,
                    rebuildsForSelection = rebuilds,
                    selectionToFrameMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds });
            }
        };
        CompositionTarget.Rendering += nextFrame;
    }

    private void Write(object value)
    {
        try
        {
            // Each call appends one serialized object and a newline, giving one record per line.
            File.AppendAllText(_path, JsonSerializer.Serialize(value) + Environment.NewLine);
        }
        catch (IOException)
        {
            // Diagnostics must never affect the monitoring workflow.
        }
        catch (UnauthorizedAccessException)
        {
            // A test or packaged profile may be temporarily read-only.
        }
    }
}
