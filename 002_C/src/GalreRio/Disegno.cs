/*
 * Holds the annotations placed on a screenshot and paints them. Oggetto keeps the geometry of each
 * kind. Disegno.Oggetto renders one onto any Graphics. Componi flattens a background plus the
 * whole list into a new bitmap, drawing the list in order. Appunti puts a finished bitmap on the
 * clipboard.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreRio
{
    // Un oggetto disegnato sopra lo screenshot: una freccia, un riquadro, una scritta o un'immagine
    internal class Oggetto
    {
        /// <summary>
        /// Arrows and boxes use A and B. Text uses A as its origin and R as its bounds. Images draw
        /// Img into R.
        /// </summary>
        public Tipo Tipo;
        public Point A, B;
        public Color Colore;
        public string Testo;
        public Bitmap Img;
        public Rectangle R;

        /// <summary>
        /// For arrows and boxes, the rectangle between A and B grows by 12 pixels on every side so
        /// thick strokes and arrow heads stay inside. A(10,10) and B(50,30) give (-2,-2,64,44).
        /// </summary>
        public Rectangle Limiti()
        {
            if (Tipo == Tipo.Immagine || Tipo == Tipo.Testo) return R;
            Rectangle r = Selezione.Rettangolo(A, B);
            r.Inflate(12, 12);
            return r;
        }

        public void Sposta(int dx, int dy)
        {
            // All three positions move whatever the type, so Limiti stays right after a move.
            A.Offset(dx, dy); B.Offset(dx, dy); R.Offset(dx, dy);
        }
    }

    // Disegna gli oggetti (anche con Graphics usato altrove) e li inserisce nell'immagine
    internal static class Disegno
    {
        public static readonly Font Carattere = new Font("Segoe UI", 26, FontStyle.Bold, GraphicsUnit.Pixel);

        public static void Oggetto(Graphics g, Oggetto o)
        {
            // Each kind is drawn twice: first a wider, partly transparent white stroke, then the
            // coloured one on top, giving an outline that shows on any background.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            switch (o.Tipo)
            {
                case Tipo.Freccia:
                    // Arrow caps scale with pen width. The white head is about 3.6 × 9 ≈ 32 pixels
                    // and the coloured one 4 × 6 = 24, so the white head frames the coloured head.
                    using (Pen bordo = new Pen(Color.FromArgb(230, 255, 255, 255), 9f))
                    using (Pen colore = new Pen(o.Colore, 6f))
                    using (AdjustableArrowCap puntaBordo = new AdjustableArrowCap(3.6f, 3.6f, true))
                    using (AdjustableArrowCap puntaColore = new AdjustableArrowCap(4f, 4f, true))
                    {
                        bordo.StartCap = LineCap.Round; colore.StartCap = LineCap.Round;
                        bordo.CustomEndCap = puntaBordo;
                        colore.CustomEndCap = puntaColore;
                        g.DrawLine(bordo, o.A, o.B);
                        g.DrawLine(colore, o.A, o.B);
                    }
                    break;
                case Tipo.Riquadro:
                    Rectangle r = Selezione.Rettangolo(o.A, o.B);
                    using (Pen bordo = new Pen(Color.FromArgb(200, 255, 255, 255), 7f))
                    using (Pen colore = new Pen(o.Colore, 4f))
                    {
                        bordo.LineJoin = LineJoin.Round; colore.LineJoin = LineJoin.Round;
                        g.DrawRectangle(bordo, r);
                        g.DrawRectangle(colore, r);
                    }
                    break;
                case Tipo.Testo:
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        // The text becomes a path so it can be outlined. The white 6-pixel stroke
                        // goes first, so the fill then covers its inner half.
                        p.AddString(o.Testo, Carattere.FontFamily, (int)FontStyle.Bold, Carattere.Size, o.A, StringFormat.GenericDefault);
                        using (Pen bordo = new Pen(Color.White, 6) { LineJoin = LineJoin.Round })
                            g.DrawPath(bordo, p);
                        using (SolidBrush colore = new SolidBrush(o.Colore))
                            g.FillPath(colore, p);
                    }
                    break;
                case Tipo.Immagine:
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(o.Img, o.R);
                    using (Pen bordo = new Pen(Color.FromArgb(160, 0, 0, 0), 1f))
                        g.DrawRectangle(bordo, o.R);
                    break;
            }
        }

        public static Rectangle LimitiTesto(Graphics g, string testo, Point a)
        {
            SizeF ms = g.MeasureString(testo, Carattere);
            // Adds 6 and 4 pixels to the measured size, using the same font that drawing uses.
            return new Rectangle(a.X, a.Y, (int)ms.Width + 6, (int)ms.Height + 4);
        }

        public static Bitmap Componi(Bitmap fondo, System.Collections.Generic.List<Oggetto> oggetti)
        {
            // Always a fresh 32-bit ARGB bitmap that the caller owns. fondo and the objects are
            // left untouched, and later objects in the list cover earlier ones.
            Bitmap b = new Bitmap(fondo.Width, fondo.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.DrawImageUnscaled(fondo, 0, 0);
                foreach (Oggetto o in oggetti) Oggetto(g, o);
            }
            return b;
        }

        public static void Appunti(Bitmap b)
        {
            // Negli appunti porto l'immagine in due modi (formato normale e PNG con le trasparenze)
            DataObject d = new DataObject();
            d.SetImage(b);
            System.IO.MemoryStream png = new System.IO.MemoryStream();
            b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            d.SetData("PNG", false, png);
            // Up to five attempts, because the clipboard can be held by another process and raise
            // ExternalException. The first four wait 60 ms and retry. On the fifth the filter is
            // false, so the exception propagates. Passing true keeps the data after this program
            // exits.
            for (int i = 0; i < 5; i++)
            {
                try { Clipboard.SetDataObject(d, true); break; }
                catch (System.Runtime.InteropServices.ExternalException) when (i < 4) { System.Threading.Thread.Sleep(60); }
            }
        }
    }
}
