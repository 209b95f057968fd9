using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalreRio {
    // L'icona del programma, disegnata qui: un riquadro blu con una freccia bianca.
    static class Icona {
        public static Icon Crea() {
            using (var b = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var fondo = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        g.FillRectangle(fondo, 2, 2, 28, 28);
                    using (var freccia = new Pen(Color.White, 4f)) {
                        freccia.CustomEndCap = new AdjustableArrowCap(3f, 3f, true);
                        g.DrawLine(freccia, 8, 24, 22, 10);
                    }
                }
                return Icon.FromHandle(b.GetHicon());
            }
        }
    }
}
