/*
 * Restores and saves window geometry across runs. WindowLayoutService.Attach creates one Tracker
 * per window. The Tracker reads the stored layout, fits it to the current screens with
 * FitToScreens and applies it before the window is shown. Once the window has opened, moves,
 * resizes and state changes queue a background capture of the normal-state geometry. On Closed it
 * writes that geometry, with the maximized flag, through WindowLayoutStore.Set. Set does a
 * read-modify-write under an in-process lock plus an exclusive lock file, then writes a temporary
 * file and moves it over the destination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;

namespace SelroVia.Desktop;

/// <summary>Persisted geometry for one primary window.</summary>
public sealed record WindowLayout
{
    /// <summary>
    /// X and Y are the window position in screen pixels, taken from Window.Position; the sizes
    /// below are in scaled units.
    /// </summary>
    public int X { get; init; }
    public int Y { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    /// <summary>
    /// Defaults to 1, so an entry without a scaling value still passes IsValid.
    /// </summary>
    public double Scaling { get; init; } = 1;
    /// <summary>
    /// The frame values are the extra size of the decorations beyond the client area; FitToScreens
    /// adds them back when converting to pixels.
    /// </summary>
    public double FrameWidth { get; init; }
    public double FrameHeight { get; init; }
    public bool Maximized { get; init; }
    /// <summary>
    /// Derived, so it is not serialized. X and Y are widened to long before Math.Abs, because
    /// Math.Abs(int.MinValue) throws. For example, Width 0 or Scaling 0.05 makes a layout invalid.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Math.Abs((long)X) <= 1_000_000 &&
        Math.Abs((long)Y) <= 1_000_000 &&
        double.IsFinite(Width) && Width is > 0 and <= 65_536 &&
        double.IsFinite(Height) && Height is > 0 and <= 65_536 &&
        double.IsFinite(Scaling) && Scaling is >= 0.1 and <= 10 &&
        double.IsFinite(FrameWidth) && FrameWidth is >= 0 and <= 512 &&
        double.IsFinite(FrameHeight) && FrameHeight is >= 0 and <= 512;
}

/// <summary>Small atomic keyed store, safe for concurrent SelroVia process instances.</summary>
public sealed partial class WindowLayoutStore
{
    /// <summary>
    /// Web defaults give camel-case property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// Serializes Get and Set within this process; the lock file in Set covers other processes.
    /// </summary>
    private readonly object gate = new();
    private string path;

    public WindowLayoutStore(string path) => this.path = path;

    /// <summary>
    /// Returns null when the key has no entry.
    /// </summary>
    public WindowLayout? Get(string key)
    {
        lock (gate)
            return Read(true).GetValueOrDefault(key);
    }

    public void Set(string key, WindowLayout layout)
    {
        // Invalid layouts are dropped silently, so this method never stores them.
        if (!layout.IsValid)
            return;
        lock (gate)
        {
            // Another local instance may hold the lock file below while it reads and moves; retry
            // briefly after losing that race.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // Declared outside the try so the finally block can delete a leftover temporary
                // file.
                string? temporary = null;
                try
                {
                    // Resolved to a full path so the lock and temporary files sit in the same
                    // directory as the destination.
                    var destination = Path.GetFullPath(path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // The exclusive lock file keeps other instances from reading and moving in
                    // between; while another holds it, opening throws IOException.
                    using var guard = new FileStream(destination + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // Reading while holding the lock file keeps entries for other keys written
                    // meanwhile by another instance.
                    var values = Read(false);
                    values[key] = layout;
                    // The GUID suffix makes each attempt's temporary name unique.
                    temporary = $"{destination}.tmp-{Guid.NewGuid():N}";
                    File.WriteAllText(
                        temporary,
                        JsonSerializer.Serialize(values, JsonOptions));
                    // The move replaces any existing file, so readers see either the old content
                    // or the new content.
                    File.Move(temporary, destination, true);
                    return;
                }
                catch (IOException) when (attempt < 4)
                {
                    // Attempts 0 to 3 sleep and retry, at most 4 × 40 ms. An IOException on the
                    // fifth attempt, or an UnauthorizedAccessException on any attempt, falls to
                    // the handler below.
                    Thread.Sleep(40);
                }
                catch (Exception exception)
                    when (exception is IOException or UnauthorizedAccessException)
                {
                    // A broken cache must not prevent the app from writing normally.
                    Trace.WriteLine("Fensteranordnung konnte nicht gespeichert werden: " +
                        exception.Message);
                    // Failure is only traced; the loop ends without retrying.
                    return;
                }
                finally
                {
                    // Also runs after a successful return. By then the file has been moved away,
                    // so deleting the missing path does nothing.
                    if (temporary != null)
                    {
                        try
                        {
                            File.Delete(temporary);
                        }
                        catch (Exception exception)
                            when (exception is IOException or UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
        }
    }
}

/// <summary>Saves each visible primary window in display-independent units.</summary>
public sealed class WindowLayoutService
{
    /// <summary>
    /// Shared by every Tracker this service creates.
    /// </summary>
    private WindowLayoutStore store;

    public WindowLayoutService(WindowLayoutStore store) => this.store = store;

    /// <summary>
    /// Stores layouts under the per-user local application data folder.
    /// </summary>
    public static WindowLayoutService CreateDefault() => new(new WindowLayoutStore(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelroVia",
            "window-layout.json")));

    /// <summary>
    /// Validates a persisted logical layout against the current monitor setup and
    /// applies it before the window is shown.
    /// </summary>
    public void Attach(Window window, string key)
        => new Tracker(window, key, store).Attach();

    /// <summary>
    /// Clamps a normal-window layout into usable monitor work area. A larger
    /// monitor may grow it; a smaller or disconnected display never leaves it
    /// off-screen or larger than the visible logical work area.
    /// </summary>
    public static WindowLayout FitToScreens(
        WindowLayout layout,
        IReadOnlyList<Screen> screens,
        double minWidth,
        double minHeight)
    {
        // Screens with an empty working area or unusable scaling are ignored; with none left, the
        // layout is returned unchanged.
        var usable = screens
            .Where(x => x.WorkingArea.Width > 0 &&
                x.WorkingArea.Height > 0 &&
                double.IsFinite(x.Scaling) && x.Scaling > 0)
            .ToArray();
        if (usable.Length == 0)
            return layout;
        // Rebuilds the saved outer rectangle in pixels. For example, Width 800, FrameWidth 16 and
        // Scaling 1.5 give ceil(816 × 1.5) = 1224.
        var saved = new PixelRect(
            layout.X,
            layout.Y,
            (int)Math.Ceiling((layout.Width + layout.FrameWidth) * layout.Scaling),
            (int)Math.Ceiling((layout.Height + layout.FrameHeight) * layout.Scaling));
        // The overlap area is computed as a long so large rectangles cannot overflow int; sorting
        // descending puts the screen holding most of the window first.
        var overlaps = usable
            .Select(screen => (screen, area:
                (long)screen.WorkingArea.Intersect(saved).Width *
                screen.WorkingArea.Intersect(saved).Height))
            .OrderByDescending(x => x.area)
            .ToArray();
        // With no overlap, the primary screen is chosen, or else the first usable one.
        var overlapping = overlaps[0].area > 0;
        var screen = overlapping
            ? overlaps[0].screen
            : usable.FirstOrDefault(x => x.IsPrimary) ?? usable[0];
        var area = screen.WorkingArea;
        // The largest logical client size that fits, never below 1. For example, 1920 pixels at
        // scaling 1.25 gives 1536, minus a 16 frame gives 1520.
        var maxLogicalWidth = Math.Max(1, area.Width / screen.Scaling - layout.FrameWidth);
        var maxLogicalHeight = Math.Max(1, area.Height / screen.Scaling - layout.FrameHeight);
        // The lower bound uses Math.Min so Clamp never gets a minimum above its maximum, which
        // would throw.
        var width = Math.Clamp(
            layout.Width,
            Math.Min(minWidth, maxLogicalWidth),
            maxLogicalWidth);
        var height = Math.Clamp(
            layout.Height,
            Math.Min(minHeight, maxLogicalHeight),
            maxLogicalHeight);
        // The outer size in pixels at the chosen screen's scaling.
        var outerWidth = (int)Math.Ceiling((width + layout.FrameWidth) * screen.Scaling);
        var outerHeight = (int)Math.Ceiling((height + layout.FrameHeight) * screen.Scaling);
        // An overlapping window keeps its saved position; otherwise it is centered. For example,
        // area X 0, width 1920 and outer width 1224 give 348.
        var x = overlapping
            ? layout.X
            : area.X + (area.Width - outerWidth) / 2;
        var y = overlapping
            ? layout.Y
            : area.Y + (area.Height - outerHeight) / 2;
        // Math.Max handles a window wider than the area by pinning it to the area's left or top
        // edge. Scaling switches to the chosen screen's value.
        return layout with
        {
            X = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - outerWidth)),
            Y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - outerHeight)),
            Width = width,
            Height = height,
            Scaling = screen.Scaling
        };
    }

    /// <summary>
    /// Follows one window, keeping its last normal-state geometry and its maximized flag
    /// separately.
    /// </summary>
    private sealed class Tracker
    {
        private Window window;
        private string key;
        private WindowLayoutStore store;
        /// <summary>
        /// Starts as the fitted stored layout, or null; afterwards holds the last valid
        /// normal-state capture.
        /// </summary>
        private WindowLayout? normal;
        private bool maximized;
        private bool opened;
        private bool closed;
        /// <summary>
        /// Collapses bursts of events into a single posted capture.
        /// </summary>
        private bool captureQueued;

        public Tracker(Window window, string key, WindowLayoutStore store)
        {
            this.window = window;
            this.key = key;
            this.store = store;
        }

        public void Attach()
        {
            normal = store.Get(key);
            if (normal != null)
            {
                normal = FitToScreens(normal, window.Screens.All, window.MinWidth,
                    window.MinHeight);
                // Manual placement is needed for the Position set below to be used.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Lowered so a layout clamped below the minimum on a small screen is not enlarged
                // again.
                window.MinWidth = Math.Min(window.MinWidth, normal.Width);
                window.MinHeight = Math.Min(window.MinHeight, normal.Height);
                window.Position = new PixelPoint(normal.X, normal.Y);
                window.Width = normal.Width;
                window.Height = normal.Height;
                maximized = normal.Maximized;
                window.WindowState = maximized ? WindowState.Maximized : WindowState.Normal;
            }
            // Events that arrive before Opened are ignored through the opened flag.
            window.Opened += OnOpened;
            window.PositionChanged += OnPositionChanged;
            window.Resized += OnResized;
            window.PropertyChanged += OnPropertyChanged;
            window.Closing += OnClosing;
            window.Closed += OnClosed;
        }

        private void OnOpened(object? sender, EventArgs e)
        {
            // Set before capturing, because CaptureNormal and QueueCapture do nothing until the
            // window has opened.
            opened = true;
            CaptureNormal();
        }

        private void OnPositionChanged(object? sender, PixelPointEventArgs e) => QueueCapture();

        private void OnResized(object? sender, WindowResizedEventArgs e) => QueueCapture();

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != Window.WindowStateProperty)
                return;
            // Minimizing keeps the previous maximized flag.
            if (window.WindowState != WindowState.Minimized)
                maximized = window.WindowState == WindowState.Maximized;
            QueueCapture();
        }

        private void QueueCapture()
        {
            if (!opened || closed || captureQueued)
                return;
            captureQueued = true;
            // Animated transitions briefly report intermediate geometry; save only
            // after the platform has finished and settled.
            Dispatcher.UIThread.Post(() =>
            {
                // Cleared first so events arriving during the capture can queue another one.
                captureQueued = false;
                // The window may close between posting and running.
                if (!closed)
                    CaptureNormal();
            }, DispatcherPriority.Background);
        }

        private void CaptureNormal()
        {
            // Only the normal state is captured, so maximized or minimized bounds never replace
            // the normal geometry.
            if (!opened || window.WindowState != WindowState.Normal)
                return;
            // Prefers the client size, falling back to Width and Height when it is zero.
            var client = window.ClientSize;
            var bounds = new Size(
                client.Width > 0 ? client.Width : window.Width,
                client.Height > 0 ? client.Height : window.Height);
            // Without a frame size, the decoration comes out as 0.
            var frame = window.FrameSize ?? bounds;
            var layout = new WindowLayout
            {
                X = window.Position.X,
                Y = window.Position.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                Scaling = window.DesktopScaling,
                FrameWidth = Decoration(frame.Width - bounds.Width, normal?.FrameWidth ?? 0),
                FrameHeight = Decoration(frame.Height - bounds.Height, normal?.FrameHeight ?? 0)
            };
            // An invalid capture is discarded and the previous geometry kept.
            if (layout.IsValid)
                normal = layout;
        }

        /// <summary>
        /// Accepts a finite difference from 0 to 512, else keeps the previous value. For example,
        /// 816 − 800 = 16 is kept, while −3 keeps the previous value.
        /// </summary>
        private static double Decoration(double value, double previous) =>
            double.IsFinite(value) && value is >= 0 and <= 512 ? value : previous;

        /// <summary>
        /// Captures synchronously, since queued captures are skipped once the window has closed.
        /// </summary>
        private void OnClosing(object? sender, WindowClosingEventArgs e) => CaptureNormal();

        private void OnClosed(object? sender, EventArgs e)
        {
            // Set first so a capture still pending in the dispatcher does nothing.
            closed = true;
            // Saves only if the window opened and geometry exists, adding the current maximized
            // flag.
            if (opened && normal != null)
                store.Set(key, normal with { Maximized = maximized });
            // Detaches every handler so the window raises no further events into this tracker.
            window.Opened -= OnOpened;
            window.PositionChanged -= OnPositionChanged;
            window.Resized -= OnResized;
            window.PropertyChanged -= OnPropertyChanged;
            window.Closing -= OnClosing;
            window.Closed -= OnClosed;
        }
    }
}
