/*
 * Lists the machine's display monitors with work areas converted to WPF device-independent units,
 * and resolves a saved monitor id or a window rectangle back to one monitor. GetMonitors
 * enumerates monitors through user32 and puts the primary first, then the rest by left and top
 * edge. Both lookup methods rebuild that list on every call. Ids come from list position, so they
 * can shift when monitors are added, removed or rearranged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// WorkArea is in device-independent units when a usable DPI source was given, otherwise in raw
/// device pixels.
/// </summary>
public sealed record DisplayMonitor(string Id, string DisplayName, bool IsPrimary, Rect WorkArea);

public static class DisplayMonitorService
{
    public const string PrimaryMonitorId = "Primary";

    public static IReadOnlyList<DisplayMonitor> GetMonitors(Visual? dpiSource = null)
    {
        var nativeMonitors = new List<NativeMonitorInfo>();
        // A zero device context and clip rectangle make Windows report every monitor; returning
        // true keeps the enumeration going.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            // GetMonitorInfo needs Size set to the structure size before the call; monitors whose
            // query fails are skipped.
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                nativeMonitors.Add(new NativeMonitorInfo(monitor, info));
            }

            return true;
        }, IntPtr.Zero);

        if (nativeMonitors.Count == 0)
        {
            // A single synthetic primary keeps the result non-empty, which the indexing in
            // GetSelectedOrPrimaryMonitor relies on.
            return [new DisplayMonitor(PrimaryMonitorId, "Primary Monitor", true, SystemParameters.WorkArea)];
        }

        var source = dpiSource is null ? null : PresentationSource.FromVisual(dpiSource);
        // Without a source attached to a composition target, the identity matrix leaves
        // coordinates in device pixels.
        var transform = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var primary = nativeMonitors.FirstOrDefault(item => (item.Info.Flags & MonitorFlags.Primary) == MonitorFlags.Primary);
        var ordered = nativeMonitors
            .OrderByDescending(item => primary is not null && item.Handle == primary.Handle)
            .ThenBy(item => item.Info.Monitor.Left)
            .ThenBy(item => item.Info.Monitor.Top)
            .ToList();
        var results = new List<DisplayMonitor>();
        for (var index = 0; index < ordered.Count; index++)
        {
            var item = ordered[index];
            var isPrimary = (item.Info.Flags & MonitorFlags.Primary) == MonitorFlags.Primary;
            // Numbering uses the sorted index, so a primary plus two other monitors gives the ids
            // Primary, Monitor2 and Monitor3.
            var id = isPrimary ? PrimaryMonitorId : $"Monitor{index + 1}";
            var name = isPrimary ? "Primary Monitor" : $"Monitor {index + 1}";
            results.Add(new DisplayMonitor(id, name, isPrimary, ToDeviceIndependentRect(item.Info.WorkArea, transform)));
        }

        return results;
    }

    public static DisplayMonitor GetSelectedOrPrimaryMonitor(string? selectedMonitorId, Visual? dpiSource = null)
    {
        var monitors = GetMonitors(dpiSource);
        // The saved id is matched ignoring case, then the primary is used, and finally the first
        // entry.
        return monitors.FirstOrDefault(monitor => string.Equals(monitor.Id, selectedMonitorId, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(monitor => monitor.IsPrimary)
            ?? monitors[0];
    }

    public static string GetMonitorIdForRect(Rect rect, Visual? dpiSource = null)
    {
        // The rectangle must be in the same units as the work areas, meaning the same dpiSource.
        // The monitor with the largest overlapping area wins, and if nothing overlaps, the primary
        // id is returned.
        var best = GetMonitors(dpiSource)
            .Select(monitor => new { Monitor = monitor, Intersection = Rect.Intersect(monitor.WorkArea, rect) })
            .Where(item => !item.Intersection.IsEmpty)
            .OrderByDescending(item => item.Intersection.Width * item.Intersection.Height)
            .FirstOrDefault();

        return best?.Monitor.Id ?? PrimaryMonitorId;
    }

    private static Rect ToDeviceIndependentRect(NativeRect rect, Matrix transform)
    {
        // A Rect built from two points takes their minimum and absolute extent, so the size stays
        // non-negative even if the transform flips an axis.
        var start = transform.Transform(new Point(rect.Left, rect.Top));
        var end = transform.Transform(new Point(rect.Right, rect.Bottom));
        return new Rect(start, end);
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clipRect, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Field order mirrors the native MONITORINFO layout, which marshaling depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public MonitorFlags Flags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [Flags]
    private enum MonitorFlags
    {
        None = 0,
        Primary = 1,
    }

    private sealed record NativeMonitorInfo(IntPtr Handle, MonitorInfo Info);
}
