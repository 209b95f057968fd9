using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GalreRio {
    // L'icona del programma, disegnata qui: un riquadro blu con una freccia bianca.
    static class Icona {
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

        public static Icon Crea() {
            // A new 32×32 bitmap starts transparent, so the 2-pixel margin round the 28×28 square
            // stays see-through.
            using (var b = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var fondo = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(fondo, 2, 2, 28, 28);
                    using (var freccia = new Pen(Color.White, 4f))
                    using (var punta = new AdjustableArrowCap(3f, 3f, true)) {
                        freccia.CustomEndCap = punta;
                        // The cap goes on the end point, so the arrow runs from (8,24) up to its
                        // tip at (22,10).
                        g.DrawLine(freccia, 8, 24, 22, 10);
                    }
                }
                // L'icona fatta dall'handle non lo possiede: se ne tiene una copia e l'handle si libera.
                IntPtr h = b.GetHicon();
                using (var i = Icon.FromHandle(h)) {
                    var copia = (Icon)i.Clone();
                    DestroyIcon(h);
                    return copia;
                }
            }
        }
    }
}
