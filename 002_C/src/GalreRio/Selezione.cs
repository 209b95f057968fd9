/*
 * Shows a frozen capture full size over the rectangle schermo, dims it, and lets the user drag out
 * a region. The result ends up in Zona in form coordinates, clipped to the image. A click without
 * dragging picks the whole monitor under the pointer. Esc or a right click closes with Zona still
 * empty. The static Rettangolo normalizes two corners and is also used to draw annotations.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalreRio
{
    // La schermata di selezione: si trascina per scegliere la zona, un clic per lo schermo
    internal class Selezione : Form
    {
        /// <summary>
        /// Drawn at 0,0, so form coordinates and image coordinates coincide.
        /// </summary>
        private Bitmap img;
        private Rectangle schermo;
        private Point inizio;
        private bool trascina;
        private Rectangle sel;
        /// <summary>
        /// Stays Empty when the overlay is closed without a selection.
        /// </summary>
        public Rectangle Zona = Rectangle.Empty;

        public Selezione(Bitmap img, Rectangle schermo)
        {
            this.img = img;
            this.schermo = schermo;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = schermo;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Activating and focusing the overlay lets Esc reach OnKeyDown as soon as it appears.
            Activate();
            Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { Close(); return; }   // il clic destro annulla
            // Any button except the right one starts a drag.
            inizio = e.Location;
            trascina = true;
            sel = new Rectangle(e.Location, Size.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!trascina) return;
            sel = Rettangolo(inizio, e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!trascina) return;
            trascina = false;
            // It counts as a click only when both sides are under 4 pixels. A thin 2 × 300 drag is
            // still a zone.
            if (sel.Width < 4 && sel.Height < 4)
            {
                // Un clic senza trascinare: tutto lo schermo su cui si trova il puntatore
                Screen scr = Screen.FromPoint(new Point(e.X + schermo.Left, e.Y + schermo.Top));
                Rectangle piccolo = scr.Bounds;
                piccolo.Offset(-schermo.Left, -schermo.Top);
                Zona = piccolo;
            }
            else Zona = sel;
            // Clipping keeps Zona inside the captured pixels, including a monitor that reaches
            // past the image.
            Zona.Intersect(new Rectangle(Point.Empty, img.Size));
            Close();
        }

        /// <summary>
        /// Works for any drag direction: (50,30) and (10,10) give (10,10,40,20).
        /// </summary>
        public static Rectangle Rettangolo(Point a, Point b)
        {
            return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImageUnscaled(img, 0, 0);
            // Darkens the whole form with black at alpha 120, leaving a hole over the selection.
            using (Region r = new Region(new Rectangle(Point.Empty, Size)))
            {
                if (sel.Width > 0 && sel.Height > 0) r.Exclude(sel);   // il buio non copre la zona scelta
                using (SolidBrush buio = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                    g.FillRegion(buio, r);
            }
            if (sel.Width > 0 && sel.Height > 0)
            {
                using (Pen pen = new Pen(Color.FromArgb(255, 0, 150, 255), 2f))
                    g.DrawRectangle(pen, sel);
                string misura = sel.Width + " x " + sel.Height;
                using (Font f = new Font("Segoe UI", 11f, FontStyle.Bold))
                {
                    SizeF ms = g.MeasureString(misura, f);
                    // The size label goes 4 pixels above the selection, or just inside its top
                    // edge when it would leave the form.
                    float qx = sel.Left, qy = sel.Top - ms.Height - 4;
                    if (qy < 0) qy = sel.Top + 4;
                    g.FillRectangle(Brushes.Black, qx, qy, ms.Width + 8, ms.Height);
                    g.DrawString(misura, f, Brushes.White, qx + 4, qy);
                }
            }
            else
            {
                string suggerimento = "Trascina per scegliere la zona  -  clic = schermo intero  -  Esc = annulla";
                using (Font f = new Font("Segoe UI", 14f, FontStyle.Bold))
                {
                    // The hint is centred on the monitor under the cursor, 40 pixels below its
                    // top.
                    Rectangle finestra = Screen.FromPoint(Cursor.Position).Bounds;
                    finestra.Offset(-schermo.Left, -schermo.Top);
                    SizeF ms = g.MeasureString(suggerimento, f);
                    float qx = finestra.Left + (finestra.Width - ms.Width) / 2;
                    float qy = finestra.Top + 40;
                    using (SolidBrush riempi = new SolidBrush(Color.FromArgb(200, 20, 20, 20)))
                        g.FillRectangle(riempi, qx - 14, qy - 8, ms.Width + 28, ms.Height + 16);
                    g.DrawString(suggerimento, f, Brushes.White, qx, qy);
                }
            }
        }
    }
}
