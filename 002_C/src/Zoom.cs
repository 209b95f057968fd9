/*
 * Returns a monitor's scale factor as its horizontal DPI over 96, so 120 DPI gives 1.25. If the
 * per-monitor query fails or throws, it uses the desktop DPI.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreRio {
    static class Zoom {
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Point p, uint flag);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr mon, int tipo, out uint x, out uint y);

        // Fattore di scala del monitor dove si trova questo punto (100%, 125%, 150%...).
        public static float Di(Point p) {
            try {
                uint x, y;
                // Flag 2 picks the nearest monitor for off-screen points, and type 0 asks for
                // effective DPI.
                if (GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out x, out y) == 0 && x > 0) return x / 96f;
            } catch { }
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
        }
    }
}
