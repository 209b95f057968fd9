/*
 * UI tests for the Editor. They feed mouse input to its Tela by invoking protected Control
 * handlers through reflection, click toolbar buttons found by their text, and check pixels of the
 * saved PNG and JPEG. They also check the clipboard after one edit, and the zoom of an inserted
 * photo using a real wheel event sent by xdotool. Test parallelization is turned off for the whole
 * assembly because these tests share the clipboard, the open forms and static settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalreRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreRio.Tests
{
    public class ProveEditor
    {
        // Il mouse sulla tela come lo riceve l'Editor: gli eventi della Tela.
        internal static void Evento(Control c, string metodo, MouseButtons b, int x, int y)
        {
            // The method is looked up on Control and invoked on c, so any override in the actual
            // control runs. The click count is always 1 and the wheel delta 0.
            typeof(Control).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(b, 1, x, y, 0) });
        }

        /// <summary>
        /// A drag is a single step: press at da, one move straight to a, release at a.
        /// </summary>
        internal static void Trascina(Control c, Point da, Point a)
        {
            Evento(c, "OnMouseDown", MouseButtons.Left, da.X, da.Y);
            Evento(c, "OnMouseMove", MouseButtons.Left, a.X, a.Y);
            Evento(c, "OnMouseUp", MouseButtons.Left, a.X, a.Y);
        }

        // Il pulsante della barra dell'Editor che porta quella parola.
        internal static Button Pulsante(Control c, string parola)
        {
            // Depth-first search through nested controls. A button matches when its text ends with
            // the word, so any prefix is allowed. The first match wins; null if none.
            foreach (Control x in c.Controls)
            {
                if (x is Button && x.Text.EndsWith(parola)) return (Button)x;
                var b = Pulsante(x, parola);
                if (b != null) return b;
            }
            return null;
        }

        [Fact]
        public void FrecceRiquadriEScritteSiSalvanoInPngEJpg()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galrerio-editor-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            var fondo = new Bitmap(400, 300);
            using (var g = Graphics.FromImage(fondo)) g.Clear(Color.White);
            using (var ed = new Editor(fondo))
            {
                ed.Show();
                Tela t = ed.TelaPerProva;
                Trascina(t, new Point(20, 200), new Point(150, 60));            // freccia rossa
                Pulsante(ed, "Riquadro").PerformClick();
                Trascina(t, new Point(200, 40), new Point(380, 140));           // riquadro
                Pulsante(ed, "Scritta").PerformClick();
                Evento(t, "OnMouseDown", MouseButtons.Left, 40, 230);           // la casella della scritta
                // Pressing with the text tool must add exactly one child control to the tela, and
                // it must be a TextBox.
                var casella = Assert.IsType<TextBox>(Assert.Single(t.Controls.Cast<Control>()));
                casella.Text = "Ciao";
                Evento(t, "OnMouseDown", MouseButtons.Left, 300, 280);          // un clic fuori la fissa

                string png = Path.Combine(dir, "a.png"), jpg = Path.Combine(dir, "a.jpg");
                Assert.True(ed.SalvaIn(png));
                Assert.True(ed.SalvaIn(jpg));
                using (var p = new Bitmap(png))
                using (var j = new Bitmap(jpg))
                {
                    Assert.Equal(new Size(400, 300), p.Size);
                    Assert.Equal(new Size(400, 300), j.Size);
                    // (85,130) is the midpoint of the arrow from (20,200) to (150,60). (290,40)
                    // lies on the top edge of the box dragged from (200,40) to (380,140). (290,90)
                    // is its centre and stays white, so the box is not filled.
                    Assert.Equal(Color.FromArgb(230, 30, 40).ToArgb(), p.GetPixel(85, 130).ToArgb());   // sulla freccia
                    Assert.Equal(Color.FromArgb(230, 30, 40).ToArgb(), p.GetPixel(290, 40).ToArgb());   // sul riquadro
                    Assert.Equal(Color.White.ToArgb(), p.GetPixel(290, 90).ToArgb());                  // dentro il riquadro
                    int scritta = 0;
                    // Scans an 80×40 area starting at the text click point and counts pixels with
                    // green below 100. The white background has green 255, so only drawn text
                    // counts.
                    for (int x = 40; x < 120; x++) for (int y = 230; y < 270; y++) if (p.GetPixel(x, y).G < 100) scritta++;
                    Assert.True(scritta > 50, "la scritta non c'è");
                    // JPEG is lossy, so the arrow is checked only as strongly red rather than as
                    // an exact colour.
                    Assert.True(j.GetPixel(85, 130).R > 180 && j.GetPixel(85, 130).G < 90);
                }
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void OgniModificaVaNegliAppuntiERileggerliNonFerma()
        {
            using (var ed = new Editor(new Bitmap(320, 200)))
            {
                ed.Show();
                Trascina(ed.TelaPerProva, new Point(20, 150), new Point(200, 40));
                IDataObject dati = Clipboard.GetDataObject();
                // A single drag on a fresh editor is enough: the clipboard holds a "GalreRio"
                // entry equal to "1" and a PNG stream of the full 320×200 image.
                Assert.Equal("1", dati.GetData("GalreRio"));
                using (var png = new Bitmap((Stream)dati.GetData("PNG")))
                    Assert.Equal(new Size(320, 200), png.Size);
            }
        }

        [Fact]
        public void LaRotellaSopraUnaFotoLaIngrandisce()
        {
            var fondo = new Bitmap(600, 400);
            string foto = Path.Combine(Path.GetTempPath(), "galrerio-foto-" + Guid.NewGuid() + ".png");
            new Bitmap(200, 100).Save(foto, System.Drawing.Imaging.ImageFormat.Png);
            using (var ed = new Editor(fondo))
            {
                ed.Show();
                ed.InserisciFilePerProva(foto);
                Rectangle prima = ed.SceltaPerProva.R;
                // A point inside the inserted photo's selection is converted to screen
                // coordinates, because xdotool moves the real pointer.
                Point p = ed.TelaPerProva.PointToScreen(new Point(prima.X + 50, prima.Y + 30));
                // In X, button 4 is wheel-up; the wait then requires the selection to grow, and
                // its width must end at exactly 220.
                AltroProgramma.Tasti("mousemove " + p.X + " " + p.Y + " click 4");
                AltroProgramma.Aspetta(() => ed.SceltaPerProva.R.Width > prima.Width);
                Assert.Equal(220, ed.SceltaPerProva.R.Width);
            }
            File.Delete(foto);
        }
    }
}
