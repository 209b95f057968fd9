/*
 * Test harness that drives the program's own forms and checks the results. Each public method is a
 * separate test: it builds forms, keeps them far offscreen or under a test window, and pumps
 * messages with Application.DoEvents so the forms lay out and paint. It then saves what they draw
 * to PNG files and writes a summary to esito.txt or the console. Editor tests send mouse messages
 * directly to the canvas through Mouse and Trascina. The Mouse(string) test injects real system
 * input, but only after SottoIlCursore confirms that the Trappola window is under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GalreRio
{
    /// <summary>
    /// The private helpers are shared by the public entry points. Each entry point creates and
    /// closes its own forms, so the tests do not depend on each other's state.
    /// </summary>
    static class Prova
    {
        /// <summary>
        /// SendMessage delivers a message synchronously to one window handle. SendInput, below,
        /// injects input system-wide, which is why its callers check the window under the cursor
        /// first.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] i, int dim);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out PUNTO p);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(PUNTO p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint f);

        /// <summary>
        /// Loads an image, places six fixed annotations on it, and saves two files. The editor
        /// window's own rendering goes to uscita. The composed image goes to the same path with
        /// ".png" replaced by "-risultato.png". If uscita contains no ".png", both saves target the
        /// same path and the second one overwrites the first.
        /// </summary>
        public static void FotoEditor(string sorgente, string uscita)
        {
            // The clone is taken inside the using block so the source file is released once the
            // copy exists. Height is capped at 590 rows: a 1280x800 source becomes 1280x590, while
            // a 1280x400 source keeps its size.
            Bitmap sfondo; using (var o = new Bitmap(sorgente)) sfondo = o.Clone(new Rectangle(0, 0, o.Width, Math.Min(o.Height, 590)), PixelFormat.Format32bppArgb);

            var e = new Editor(sfondo);
            {
                var oggetti = new List<Oggetto>();
                oggetti.Add(new Oggetto { Tipo = Tipo.Riquadro, A = new Point(1034, 12), B = new Point(1216, 70), Colore = Color.FromArgb(255, 200, 0) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Freccia, A = new Point(900, 150), B = new Point(1040, 78), Colore = Color.FromArgb(255, 200, 0) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Testo, A = new Point(690, 140), Testo = "Questo lo facciamo verde?", Colore = Color.FromArgb(255, 200, 0) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Riquadro, A = new Point(64, 520), B = new Point(384, 556), Colore = Color.FromArgb(20, 170, 60) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Freccia, A = new Point(520, 470), B = new Point(392, 524), Colore = Color.FromArgb(20, 170, 60) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Testo, A = new Point(470, 428), Testo = "Questo va benissimo", Colore = Color.FromArgb(20, 170, 60) });

                e.PerProva(oggetti);
                e.ShowInTaskbar = false;
                // The form is shown far offscreen so it never appears to the user. DoEvents then
                // lets it lay out and paint before DrawToBitmap captures it.
                e.Location = new Point(-6000, -6000);
                e.Show();
                Application.DoEvents();
                using (var im = new Bitmap(e.Width, e.Height))
                {
                    e.DrawToBitmap(im, new Rectangle(0, 0, im.Width, im.Height));
                    im.Save(uscita, ImageFormat.Png);
                }
                // The composed bitmap is disposed by the using block. The editor screenshot and
                // this image are produced independently from the same objects.
                using (var comp = Disegno.Componi(sfondo, oggetti))
                    comp.Save(uscita.Replace(".png", "-risultato.png"), ImageFormat.Png);
                e.Close();
            }
        }

        /// <summary>
        /// lParam packs client coordinates with Y in the high word and X in the low 16 bits; for
        /// example, (30,20) gives 0x0014001E. X is masked so a negative value cannot spill into the
        /// Y half. wParam carries the button-state flags, such as 0x0001 for the left button held.
        /// </summary>
        static void Mouse(Control c, uint msg, Point p, int tasti)
        {
            SendMessage(c.Handle, msg, new IntPtr(tasti), new IntPtr((p.Y << 16) | (p.X & 0xffff)));
            Application.DoEvents();
        }

        /// <summary>
        /// Simulates a left-button drag on the editor canvas. The model points are scaled by
        /// ScalaPerProva and rounded to canvas pixels, so with a scale of 0.5, (800,400) becomes
        /// (400,200). The sequence is a move, a button down, ten moves with the button held, and a
        /// button up. When the start and end points are equal, this is effectively a click.
        /// </summary>
        static void Trascina(Editor ed, Point daModello, Point aModello, string fotoAMeta)
        {
            float s = ed.ScalaPerProva;
            Tela t = ed.TelaPerProva;
            Point da = new Point((int)Math.Round(daModello.X * s), (int)Math.Round(daModello.Y * s));
            Point a = new Point((int)Math.Round(aModello.X * s), (int)Math.Round(aModello.Y * s));
            Mouse(t, 0x0200, da, 0);
            Mouse(t, 0x0201, da, 0x0001);
            for (int i = 1; i <= 10; i++)
            {
                // Multiplying before dividing keeps integer steps accurate: with da.X=100 and
                // a.X=400, step 5 gives 100+300*5/10 = 250. Step 10 lands exactly on a.
                Mouse(t, 0x0200, new Point(da.X + (a.X - da.X) * i / 10, da.Y + (a.Y - da.Y) * i / 10), 0x0001);
                // The halfway snapshot captures the editor while the button is still held, so it
                // shows the drag preview.
                if (i == 5 && fotoAMeta != null) Foto(ed, fotoAMeta);
            }
            Mouse(t, 0x0202, a, 0);
        }

        /// <summary>
        /// DoEvents runs first so any repaint queued by the last message is drawn before the
        /// capture.
        /// </summary>
        static void Foto(Form f, string file)
        {
            Application.DoEvents();
            using (var im = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(im, new Rectangle(0, 0, im.Width, im.Height)); im.Save(file, ImageFormat.Png); }
        }

        /// <summary>
        /// For example, a rectangle at 10,20 sized 300x200 yields "10,20 300x200 (rapporto 1.500)".
        /// The ratio uses double division, so a height of zero produces an infinity or NaN text
        /// rather than an exception.
        /// </summary>
        static string Descrivi(Rectangle r) { return r.X + "," + r.Y + " " + r.Width + "x" + r.Height + " (rapporto " + (r.Width / (double)r.Height).ToString("0.000") + ")"; }

        /// <summary>
        /// Inserts a photo into the editor, then exercises its handles step by step, logging the
        /// selection's rectangle after each step and saving screenshots along the way. The steps
        /// are a corner resize, a resize from the opposite corner, a resize with Shift, a move, a
        /// click outside, and a click back on the photo. Finally it closes the editor and inspects
        /// the clipboard image.
        /// </summary>
        public static void Maniglie(string sfondo, string foto, string cartella)
        {
            Directory.CreateDirectory(cartella);
            Bitmap so; using (var sf = new Bitmap(sfondo)) so = sf.Clone(new Rectangle(0, 0, sf.Width, sf.Height), PixelFormat.Format32bppArgb);

            var ed = new Editor(so); ed.ShowInTaskbar = false; ed.Location = new Point(-6000, -6000); ed.Show(); Application.DoEvents();
            var esito = new List<string>();
            ed.InserisciFilePerProva(foto);
            var f = ed.SceltaPerProva;
            // If nothing is selected after the insert, the remaining steps have nothing to act on,
            // so the test closes the editor and stops.
            if (f == null) { Console.WriteLine("ERRORE: la foto inserita non risulta scelta"); ed.Close(); return; }
            var r0 = f.R;
            esito.Add("1 inserita: " + Descrivi(r0));
            Foto(ed, Path.Combine(cartella, "1-inserita.png"));

            Trascina(ed, new Point(r0.Right, r0.Bottom), new Point(r0.Right + 300, r0.Bottom + 60), Path.Combine(cartella, "2-anteprima-mentre-trascino.png"));
            esito.Add("2 ingrandita (angolo basso-destra): " + Descrivi(f.R) + "  stato: " + ed.StatoPerProva);
            Foto(ed, Path.Combine(cartella, "3-ingrandita.png"));

            // Each step reads f.R again, so it starts from wherever the previous drag left the
            // photo.
            Trascina(ed, new Point(f.R.Left, f.R.Top), new Point(f.R.Left + 350, f.R.Top + 120), null);
            esito.Add("3 rimpicciolita (angolo alto-sinistra): " + Descrivi(f.R));
            Foto(ed, Path.Combine(cartella, "4-rimpicciolita.png"));

            // The Shift flag is reset right after this drag so that the later move and clicks are
            // not affected.
            ed.MaiuscPerProva = true;
            Trascina(ed, new Point(f.R.Right, f.R.Top), new Point(f.R.Right + 200, f.R.Top + 40), null);
            ed.MaiuscPerProva = false;
            esito.Add("4 con Maiusc (angolo alto-destra): " + Descrivi(f.R));

            var mezzo = new Point(f.R.X + f.R.Width / 2, f.R.Y + f.R.Height / 2);
            Trascina(ed, mezzo, new Point(mezzo.X + 120, mezzo.Y + 90), null);
            var r3 = f.R;
            esito.Add("5 spostata: " + Descrivi(r3));
            Foto(ed, Path.Combine(cartella, "5-prima-di-fissarla.png"));

            // The point 60 units up and left of the photo is clamped to at least 5, so it stays on
            // the canvas. Passing the same start and end turns it into a click.
            var fuori = new Point(Math.Max(5, r3.X - 60), Math.Max(5, r3.Y - 60));
            Trascina(ed, fuori, fuori, null);
            esito.Add("6 clic fuori: scelta = " + (ed.SceltaPerProva == null ? "nessuna (fissata)" : "ANCORA SCELTA"));
            Foto(ed, Path.Combine(cartella, "6-fissata.png"));

            // This clicks 10 units inside the stored corner of the photo, then checks that the
            // same object reference is selected again.
            Trascina(ed, new Point(r3.X + 10, r3.Y + 10), new Point(r3.X + 10, r3.Y + 10), null);
            esito.Add("7 clic sopra di nuovo: scelta = " + (ed.SceltaPerProva == f ? "sì" : "NO"));

            // The check expects an image on the clipboard once the editor has closed. If there is
            // none, an error line is logged instead of the pixel samples.
            ed.Close(); Application.DoEvents();
            var im = Clipboard.GetImage();
            if (im == null) esito.Add("ERRORE: negli appunti non c'è un'immagine");
            else using (var b = new Bitmap(im))
                {
                    b.Save(Path.Combine(cartella, "7-risultato-dagli-appunti.png"), ImageFormat.Png);
                    esito.Add("8 appunti: " + b.Width + "x" + b.Height + " (sfondo " + so.Width + "x" + so.Height + ")");
                    // The samples use r3's coordinates directly, so they are only meaningful when
                    // the clipboard image matches the background's size, which is logged just
                    // above. The indices are clamped to stay inside the image.
                    var qa = b.GetPixel(Math.Min(b.Width - 1, r3.X + 2), Math.Min(b.Height - 1, r3.Y + 2));
                    var qc = b.GetPixel(Math.Min(b.Width - 1, r3.X + r3.Width / 2), Math.Min(b.Height - 1, r3.Y + r3.Height / 2));
                    var prima = b.GetPixel(Math.Max(0, r3.X - 12), Math.Max(0, r3.Y - 12));
                    esito.Add("   pixel angolo foto " + qa + ", centro foto " + qc + ", appena fuori " + prima);
                }
            File.WriteAllLines(Path.Combine(cartella, "esito.txt"), esito.ToArray());
            foreach (var x in esito) Console.WriteLine(x);
        }

        /// <summary>
        /// Sends a button press and release in one SendInput call, so the two events are injected
        /// back to back. Tipo 0 selects mouse input, and dati fills mouseData, which carries the
        /// X-button number. X and Y stay zero and no move flag is set, so the cursor does not move.
        /// </summary>
        static void Clic(uint giu, uint su, uint dati)
        {
            var i = new INPUT[2];
            i[0].Tipo = 0; i[0].D.M.Flag = giu; i[0].D.M.Dati = dati;
            i[1].Tipo = 0; i[1].D.M.Flag = su; i[1].D.M.Dati = dati;
            SendInput(2, i, Marshal.SizeOf(typeof(INPUT)));
        }
        /// <summary>
        /// Tipo 1 selects keyboard input, and flag 2 is KEYEVENTF_KEYUP, which marks a key release.
        /// </summary>
        static void Tasto(ushort vk, bool su)
        {
            var i = new INPUT[1];
            i[0].Tipo = 1; i[0].D.K.Vk = vk; i[0].D.K.Flag = su ? 2u : 0;
            SendInput(1, i, Marshal.SizeOf(typeof(INPUT)));
        }

        /// <summary>
        /// The window under the cursor is walked up to its root window (GA_ROOT = 2), so a hit on
        /// any child control of the trap still counts.
        /// </summary>
        static bool SottoIlCursore(IntPtr trappola)
        {
            PUNTO p; GetCursorPos(out p);
            return GetAncestor(WindowFromPoint(p), 2) == trappola;
        }

        /// <summary>
        /// Runs in two parts. First, it sends a middle-button press and a forward side-button press
        /// straight to an offscreen DialogoTasto and logs what the dialog records. Second, it
        /// registers a Ctrl+middle-click shortcut and a forward-button shortcut, places Trappola
        /// under the cursor, and injects real clicks from a background thread. For each step it
        /// logs whether a shortcut fired and whether the click reached the trap.
        /// </summary>
        public static void Mouse(string cartella)
        {
            Directory.CreateDirectory(cartella);
            var esito = new List<string>();
            var partita = new List<string>();

            esito.Add("mouse collegati: " + string.Join(" | ", MouseCollegati.Elenco().ToArray()));

            var dialogo = new DialogoTasto(Impostazioni.Predefinite());
            dialogo.StartPosition = FormStartPosition.Manual;
            dialogo.Location = new Point(-6000, -6000);
            dialogo.Show(); Application.DoEvents();
            // 0x0207 is WM_MBUTTONDOWN, sent with MK_MBUTTON (0x0010) at client point (40,40).
            SendMessage(dialogo.Handle, 0x0207, new IntPtr(0x0010), new IntPtr((40 << 16) | 40));
            Application.DoEvents();
            esito.Add("finestra, clic rotellina: '" + dialogo.TastoPerProva + "' ok=" + dialogo.OkPerProva + " avviso='" + dialogo.AvvisoPerProva + "'");
            Foto(dialogo, Path.Combine(cartella, "nuova-scorciatoia-rotellina.png"));

            // 0x020B is WM_XBUTTONDOWN. The high word of wParam is 2 (XBUTTON2, the forward
            // button) and the low word is MK_XBUTTON2 (0x40).
            SendMessage(dialogo.Handle, 0x020B, new IntPtr(0x00020040), new IntPtr((40 << 16) | 40));
            Application.DoEvents();
            esito.Add("finestra, tasto laterale avanti: '" + dialogo.TastoPerProva + "' ok=" + dialogo.OkPerProva);
            esito.Add("finestra, riga mouse: '" + dialogo.MousePerProva + "'");
            Foto(dialogo, Path.Combine(cartella, "nuova-scorciatoia-laterale.png"));
            dialogo.Close();

            var res = new Residente(false, false);
            res.SoloPerProva(new List<Scorciatoia>());
            res.PerProvaMouse = s => partita.Add(s.Nome() + " -> " + s.Cosa);
            var tut = new List<Scorciatoia>();
            tut.Add(new Scorciatoia(Scorciatoia.CTRL, Scorciatoia.ROTELLINA, Azione.Zona));
            tut.Add(new Scorciatoia(0, Scorciatoia.AVANTI, Azione.Schermo));
            // Registra returns the shortcuts it could not take, and their count is logged as
            // occupied.
            var ko = res.Registra(tut);
            esito.Add("aggancio attivo: " + GancioMouse.Attivo + ", occupate: " + ko.Count);

            var trap = new Trappola();
            trap.Show(); trap.Activate(); trap.BringToFront();
            // This pumps messages for about 300 ms so the trap window is actually shown and
            // activated before it is checked.
            for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(10); }
            IntPtr ht = trap.Handle;
            trap.Location = new Point(System.Windows.Forms.Cursor.Position.X - 150, System.Windows.Forms.Cursor.Position.Y - 150);
            trap.Update();
            Application.DoEvents();
            // If the trap is not under the cursor, no input is sent, so nothing can reach another
            // program. The hook is removed before returning.
            if (!SottoIlCursore(ht))
            {
                esito.Add("FERMATA: sotto il cursore non c'è la trappola, nessun clic mandato (per non toccare altri programmi)");
                trap.Close(); GancioMouse.Disattiva();
                File.WriteAllLines(Path.Combine(cartella, "esito.txt"), esito.ToArray());
                return;
            }

            var nomi = new string[] { "Ctrl + clic rotellina (scorciatoia)", "clic rotellina senza Ctrl (non è scorciatoia: deve passare)",
                                      "tasto laterale avanti (scorciatoia)", "tasto laterale avanti dopo aver tolto l'aggancio (deve passare)" };
            // passo is shared between threads. It is -1 until the worker starts, and the worker
            // sets it before each injected click. Handlers on the UI thread then use it to index
            // partitaIn and trappolaIn.
            int passo = -1;
            bool fine = false, saltato = false;
            // Repositioning has to run on the UI thread that owns the trap, so the worker calls it
            // through Invoke.
            MethodInvoker sotto = () => { trap.Location = new Point(System.Windows.Forms.Cursor.Position.X - 150, System.Windows.Forms.Cursor.Position.Y - 150); trap.Update(); };
            // The injection runs on a worker thread so the UI thread stays free to pump messages
            // in the wait loop below. Both the mouse hook and the trap window need those messages
            // processed.
            var filo = new Thread(() =>
            {
                Thread.Sleep(300);
                passo = 0; trap.Invoke(sotto); if (!SottoIlCursore(ht)) { saltato = true; fine = true; return; }
                // Step 0 presses Ctrl (0x11), middle-clicks (0x0020 down, 0x0040 up), and releases
                // Ctrl, which should match the Ctrl+middle-click shortcut.
                Tasto(0x11, false); Clic(0x0020, 0x0040, 0); Tasto(0x11, true);
                Thread.Sleep(400);
                passo = 1; trap.Invoke(sotto); if (!SottoIlCursore(ht)) { saltato = true; fine = true; return; }
                Clic(0x0020, 0x0040, 0);
                Thread.Sleep(400);
                passo = 2; trap.Invoke(sotto); if (!SottoIlCursore(ht)) { saltato = true; fine = true; return; }
                // 0x0080 and 0x0100 are the X-button down and up flags. A mouseData of 2 selects
                // XBUTTON2, the forward button.
                Clic(0x0080, 0x0100, 2);
                Thread.Sleep(400);
                // Before step 3 the hook is suspended on the UI thread, so this same forward click
                // is expected to pass through to the trap.
                passo = 3; trap.Invoke((MethodInvoker)res.Sospendi); trap.Invoke(sotto); if (!SottoIlCursore(ht)) { saltato = true; fine = true; return; }
                Clic(0x0080, 0x0100, 2);
                Thread.Sleep(400);
                fine = true;
            });
            // The placeholder texts stay in place for any step where neither a shortcut nor the
            // trap saw anything.
            var partitaIn = new string[] { "nessuna", "nessuna", "nessuna", "nessuna" };
            var trappolaIn = new string[] { "niente", "niente", "niente", "niente" };
            res.PerProvaMouse = s => { if (passo >= 0) partitaIn[passo] = s.Nome() + " -> " + s.Cosa;
                                       };
            trap.MouseDown += (s, e) => { if (passo >= 0) trappolaIn[passo] = e.Button.ToString(); };
            var messaggi = new List<string>();
            trap.Messaggio = x => messaggi.Add("passo " + passo + ": " + x);
            filo.IsBackground = true; filo.Start();
            // The wait is at most 10 seconds for the worker to finish. The next loop then pumps
            // for about 400 ms more, so late messages still get recorded.
            var scadenza = DateTime.Now.AddSeconds(10);
            while (!fine && DateTime.Now < scadenza) { Application.DoEvents(); Thread.Sleep(5); }
            for (int i = 0; i < 40; i++) { Application.DoEvents(); Thread.Sleep(10); }
            // Only the steps actually reached are reported, capped at the four defined steps. If
            // passo is still -1, nothing is added here.
            for (int q = 0; q <= Math.Min(passo, 3); q++) esito.Add(nomi[q] + ": partita=" + partitaIn[q] + ", arrivato alla trappola=" + trappolaIn[q]);
            esito.Add("messaggi del mouse ricevuti dalla trappola: " + (messaggi.Count == 0 ? "nessuno" : string.Join(" | ", messaggi.ToArray())));
            if (saltato) { PUNTO p; GetCursorPos(out p); esito.Add("FERMATA al passo " + passo + ": il cursore (" + p.X + "," + p.Y + ") non era più sulla trappola (" + trap.Bounds + "), clic successivi non mandati"); }
            trap.Close(); GancioMouse.Disattiva();
            File.WriteAllLines(Path.Combine(cartella, "esito.txt"), esito.ToArray());
        }

        /// <summary>
        /// Saves the editor's image as PNG and JPG through SalvaIn. It then checks the PNG against
        /// Disegno.Componi applied to the same background and objects, and reports the JPG's size
        /// and the byte lengths of both files.
        /// </summary>
        public static void Salva(string sorgente, string cartella)
        {
            Directory.CreateDirectory(cartella);
            Bitmap sfondo; using (var o = new Bitmap(sorgente)) sfondo = o.Clone(new Rectangle(0, 0, o.Width, o.Height), PixelFormat.Format32bppArgb);

            var e = new Editor(sfondo);
            {
                var oggetti = new List<Oggetto>();
                oggetti.Add(new Oggetto { Tipo = Tipo.Freccia, A = new Point(100, 300), B = new Point(400, 150), Colore = Color.FromArgb(230, 30, 40) });
                oggetti.Add(new Oggetto { Tipo = Tipo.Testo, A = new Point(420, 120), Testo = "Salvata da GalreRio", Colore = Color.FromArgb(20, 170, 60) });

                e.PerProva(oggetti);
                e.ShowInTaskbar = false;
                e.Location = new Point(-6000, -6000);
                e.Show();
                Application.DoEvents();
                string png = Path.Combine(cartella, "salvata.png");
                string jpg = Path.Combine(cartella, "salvata.jpg");
                var esito = new List<string>();
                esito.Add("png: " + e.SalvaIn(png) + ", jpg: " + e.SalvaIn(jpg));

                using (var comp = Disegno.Componi(sfondo, oggetti))
                using (var dalPng = new Bitmap(png))
                {
                    int diversi = 0;
                    // Every third pixel in both directions is compared by exact ARGB value, so a
                    // 900x600 image gets 300*200 = 60000 checks.
                    for (int y = 0; y < comp.Height; y += 3)
                        for (int x = 0; x < comp.Width; x += 3)
                            if (comp.GetPixel(x, y).ToArgb() != dalPng.GetPixel(x, y).ToArgb()) diversi++;
                    esito.Add("png " + dalPng.Width + "x" + dalPng.Height + " pixel diversi dall'immagine composta (1 su 9 controllati): " + diversi);
                }
                using (var dalJpg = new Bitmap(jpg)) esito.Add("jpg " + dalJpg.Width + "x" + dalJpg.Height + ", " + new FileInfo(jpg).Length + " byte; png " + new FileInfo(png).Length + " byte");
                Foto(e, Path.Combine(cartella, "editor-con-salva.png"));
                e.Close();
                File.WriteAllLines(Path.Combine(cartella, "esito.txt"), esito.ToArray());
            }
        }

        /// <summary>
        /// Adds Ctrl+Shift+S (0x53) for Schermo and Alt+Print Screen (0x2C) for Finestra to the
        /// defaults, then renders the settings window and the new-shortcut dialog to PNG. A zoom of
        /// zero or less means no scaling and no file suffix; 1.25 gives "impostazioni-125.png".
        /// </summary>
        public static void Finestre(string cartella, float zoom)
        {
            var res = new Residente(false, false);
            var le = Impostazioni.Predefinite(); le.Add(new Scorciatoia(Scorciatoia.CTRL | Scorciatoia.MAIUSC, 0x53, Azione.Schermo)); le.Add(new Scorciatoia(Scorciatoia.ALT, 0x2C, Azione.Finestra));
            res.SoloPerProva(le);
            var fs = new FinestraScalabile[] { new FinestraImpostazioni(res), new DialogoTasto(le) };
            string suf = zoom > 0 ? "-" + (int)Math.Round(zoom * 100) : "";
            var nomi = new string[] { "impostazioni" + suf + ".png", "nuova-scorciatoia" + suf + ".png" };
            for (int i = 0; i < fs.Length; i++)
            {
                if (zoom > 0) fs[i].Scala(zoom);

                fs[i].StartPosition = FormStartPosition.Manual;
                fs[i].Location = new Point(-4000, -4000);
                fs[i].ShowInTaskbar = false; fs[i].Show(); Application.DoEvents();
                using (var im = new Bitmap(fs[i].Width, fs[i].Height)) { fs[i].DrawToBitmap(im, new Rectangle(0, 0, im.Width, im.Height)); im.Save(Path.Combine(cartella, nomi[i]), ImageFormat.Png); }
                fs[i].Close();
            }
            Console.WriteLine("ok finestre");
        }

        /// <summary>
        /// A borderless, topmost 300x300 window centred on the cursor, used as a safe target for
        /// injected clicks. Presi records each MouseDown button, and Messaggio, when set, receives
        /// the raw mouse messages.
        /// </summary>
        class Trappola : Form
        {
            public List<string> Presi = new List<string>();
            public Action<string> Messaggio;
            public Trappola()
            {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
                StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(255, 230, 230);
                Bounds = new Rectangle(System.Windows.Forms.Cursor.Position.X - 150, System.Windows.Forms.Cursor.Position.Y - 150, 300, 300);
                MouseDown += (s, e) => Presi.Add(e.Button.ToString());
            }
            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // This forwards WM_MOUSEACTIVATE (0x0021) and the button messages from 0x0201 to
                // 0x020E, skipping the wheel message 0x020A. For X-button down and up, the button
                // number from the high word of wParam is appended, giving for example "0x020B/x2".
                if (Messaggio != null && (m.Msg == 0x0021 || (m.Msg >= 0x0201 && m.Msg <= 0x020e && m.Msg != 0x020a)))
                    Messaggio("0x" + m.Msg.ToString("X4") + (m.Msg == 0x020B || m.Msg == 0x020C ? "/x" + (m.WParam.ToInt64() >> 16) : ""));
                // The base handler always runs afterwards, so normal processing such as the
                // MouseDown event still happens.
                base.WndProc(ref m);
            }
        }
        /// <summary>
        /// Captures the top-left 600x340 region of the primary screen, draws three annotations on
        /// it, saves the result as PNG, and passes it to Disegno.Appunti.
        /// </summary>
        public static void Esegui(string uscita)
        {
            var r = Screen.PrimaryScreen.Bounds;
            var sfondo = new Bitmap(600, 340, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(sfondo)) g.CopyFromScreen(r.Left, r.Top, 0, 0, sfondo.Size);
            var oggetti = new List<Oggetto>();
            oggetti.Add(new Oggetto { Tipo = Tipo.Freccia, A = new Point(60, 280), B = new Point(260, 120), Colore = Color.FromArgb(230, 30, 40) });
            oggetti.Add(new Oggetto { Tipo = Tipo.Riquadro, A = new Point(300, 60), B = new Point(560, 200), Colore = Color.FromArgb(30, 110, 230) });
            oggetti.Add(new Oggetto { Tipo = Tipo.Testo, A = new Point(310, 220), Testo = "Prova GalreRio", Colore = Color.FromArgb(20, 170, 60) });
            using (var comp = Disegno.Componi(sfondo, oggetti))
            {
                comp.Save(uscita, ImageFormat.Png);
                Disegno.Appunti(comp);
            }
            sfondo.Dispose();
            Console.WriteLine("ok " + uscita);
        }

        /// <summary>
        /// Mirrors the Win32 INPUT structure. Tipo selects which member of the union D is read, and
        /// Marshal.SizeOf of this struct is passed to SendInput as the element size.
        /// </summary>
        struct INPUT
        {
            public uint Tipo;
            public INPUTDATI D;
        }

        /// <summary>
        /// Both members start at offset 0, forming a union whose size is that of the larger member,
        /// MOUSEINPUT.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct INPUTDATI
        {
            [FieldOffset(0)] public MOUSEINPUT M;
            [FieldOffset(0)] public KEYBDINPUT K;
        }

        /// <summary>
        /// The field order follows KEYBDINPUT: virtual key, scan code, flags, time, extra info.
        /// </summary>
        struct KEYBDINPUT
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flag;
            public uint Ora;
            public IntPtr Extra;
        }

        /// <summary>
        /// The field order follows MOUSEINPUT: dx, dy, mouseData, flags, time, extra info.
        /// </summary>
        struct MOUSEINPUT
        {
            public int X;
            public int Y;
            public uint Dati;
            public uint Flag;
            public uint Ora;
            public IntPtr Extra;
        }

        /// <summary>
        /// Matches the Win32 POINT structure and is passed by value to WindowFromPoint.
        /// </summary>
        struct PUNTO
        {
            public int X;
            public int Y;
        }
    }
}
