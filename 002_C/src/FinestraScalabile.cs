/*
 * Lays out a form in 96-DPI design units and scales the form and its controls itself by `Fattore`.
 * Each `Posa` stores a control's unscaled rectangle, font size and ListView column widths in
 * `voci`, then applies the scaled values. `Scala` reapplies every stored entry when the factor
 * changes. `WndProc` calls `Scala` on a DPI change and moves the window to the suggested position.
 * Only controls placed through `Posa` are rescaled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreRio {
    class FinestraScalabile : Form {
        /// <summary>
        /// Keeps design values unscaled, so repeated rescaling always starts from the original
        /// numbers and rounding does not accumulate.
        /// </summary>
        class Voce { public Control C; public Rectangle R; public float Pt; public FontStyle Stile; public int[] Colonne; }

        Size base_;
        public float Fattore { get; private set; }
        readonly List<Voce> voci = new List<Voce>();

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int L, T, R, B; }

        protected FinestraScalabile(int larghezza, int altezza) {
            AutoScaleMode = AutoScaleMode.None;   // lo facciamo noi, prevedibilmente
            base_ = new Size(larghezza, altezza);
            // The starting factor comes from `Zoom.Di` for the monitor point under the cursor.
            Fattore = Zoom.Di(Cursor.Position);
            Font = Carattere(10f, FontStyle.Regular);
            ClientSize = new Size(S(larghezza), S(altezza));
        }

        /// <summary>
        /// Math.Round uses banker's rounding: 106 × 1.5 = 159, and 106 × 1.25 = 132.5 becomes 132.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * Fattore); }

        /// <summary>
        /// Converts points to pixels and then scales: 10 pt is about 13.3 px at factor 1 and 20 px
        /// at factor 1.5.
        /// </summary>
        Font Carattere(float pt, FontStyle stile) { return new Font("Segoe UI", pt * 96f / 72f * Fattore, stile, GraphicsUnit.Pixel); }

        protected T Posa<T>(T c, int x, int y, int w, int h, float pt = 10f, FontStyle stile = FontStyle.Regular) where T : Control {
            var v = new Voce { C = c, R = new Rectangle(x, y, w, h), Pt = pt, Stile = stile };
            var l = c as ListView;
            if (l != null) {
                // Captures the column widths as they are at call time; columns added after `Posa`
                // are never rescaled.
                v.Colonne = new int[l.Columns.Count];
                for (int i = 0; i < v.Colonne.Length; i++) v.Colonne[i] = l.Columns[i].Width;
            }
            voci.Add(v);
            Controls.Add(c);
            Applica(v);
            return c;
        }

        void Applica(Voce v) {
            v.C.Bounds = new Rectangle(S(v.R.X), S(v.R.Y), S(v.R.Width), S(v.R.Height));
            v.C.Font = Carattere(v.Pt, v.Stile);
            var l = v.C as ListView;
            if (l != null && v.Colonne != null)
                for (int i = 0; i < v.Colonne.Length && i < l.Columns.Count; i++) l.Columns[i].Width = S(v.Colonne[i]);
        }

        public void Scala(float fattore) {
            // Ignores non-positive factors and changes smaller than 0.001, so an identical DPI
            // notice does not rebuild every font.
            if (fattore <= 0 || Math.Abs(fattore - Fattore) < 0.001f) return;
            Fattore = fattore;
            SuspendLayout();
            Font vecchio = Font;   // i caratteri della misura di prima non servono più
            Font = Carattere(10f, FontStyle.Regular);
            ClientSize = new Size(S(base_.Width), S(base_.Height));
            // `Applica` creates a new Font for each control, so the control's previous font is
            // disposed once it has been replaced.
            foreach (var v in voci) { Font f = v.C.Font; Applica(v); f.Dispose(); }
            vecchio.Dispose();
            ResumeLayout();
        }

        /// <summary>
        /// Centres the window on the working area of the monitor under the cursor; `Math.Max` keeps
        /// the top-left corner on that monitor when the window is larger than the area.
        /// </summary>
        protected void CentraSulMonitor() {
            StartPosition = FormStartPosition.Manual;
            Rectangle s = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(s.Left + Math.Max(0, (s.Width - Width) / 2), s.Top + Math.Max(0, (s.Height - Height) / 2));
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x02E0) {        // cambio DPI di questo monitor
                // The low word of WParam is the new DPI, so 144 gives a factor of 1.5. The
                // rectangle pointed to by LParam supplies only the new top-left corner; the size
                // comes from `Scala`.
                float nuovo = (m.WParam.ToInt32() & 0xFFFF) / 96f;
                var r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                Scala(nuovo);
                Location = new Point(r.L, r.T);
                // The message is fully handled here, so `base.WndProc` is skipped.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
