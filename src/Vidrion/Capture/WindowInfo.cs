/*
 * Lists top-level, visible, titled windows of other processes that can be offered as capture
 * sources. It enumerates every top-level window once and filters out the shell window, hidden,
 * owned and tool windows, cloaked windows, untitled ones and this process's own windows. Process
 * names are looked up once per process id and cached for the rest of the pass. The result is
 * sorted by process name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Vidrion.Capture
{
    public sealed record WindowInfo(nint Handle, uint ProcessId, string ProcessName, string Title)
    {
        public string Display => $"{ProcessName}  —  {Title}";

        public static List<WindowInfo> EnumerateCapturable()
        {
            var result = new List<WindowInfo>();
            // Windows owned by this process are excluded, so the app never lists itself.
            uint self = (uint)Environment.ProcessId;
            nint shell = Native.GetShellWindow();

            // Caches process names per pid so that a process with many windows is only opened once
            // per enumeration.
            var names = new Dictionary<uint, string>();

            Native.EnumWindows((hwnd, _) =>
            {
                if (hwnd == shell) return true;
                if (!Native.IsWindowVisible(hwnd)) return true;
                if (Native.GetAncestor(hwnd, 3) != hwnd) return true; // skip owned/child windows
                if ((Native.GetWindowLongPtrW(hwnd, -20).ToInt64() & 0x80) != 0) return true; // skip tool windows

                // A window is skipped only when the attribute query succeeds (returns 0) and
                // reports a nonzero value; if the query fails, the window is kept.
                if (Native.DwmGetWindowAttribute(hwnd, 14, out int cloaked, 4) == 0 && cloaked != 0)
                    return true;

                string title = Native.GetWindowTitle(hwnd);
                if (string.IsNullOrWhiteSpace(title)) return true;

                Native.GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == self) return true;

                if (!names.TryGetValue(pid, out var pname))
                {
                    // If the process has exited or cannot be opened, the name becomes "?", and
                    // that is cached for every window of the same pid.
                    try
                    {
                        using var process = Process.GetProcessById((int)pid);
                        pname = process.ProcessName;
                    }
                    catch { pname = "?"; }
                    names[pid] = pname;
                }

                result.Add(new WindowInfo(hwnd, pid, pname, title));
                return true;
            }, 0);

            // OrderBy is a stable sort, so windows of the same process keep the order in which
            // EnumWindows reported them.
            return result.OrderBy(w => w.ProcessName, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
