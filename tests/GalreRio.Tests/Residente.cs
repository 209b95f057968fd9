/*
 * Tests for the resident part on an X display: registering hotkeys, reporting those already taken,
 * a pressed hotkey opening a capture, a Ctrl+middle-click shortcut swallowed by the mouse hook,
 * and the key-choice dialog. AltroProgramma acts as a second X client that grabs keys through
 * libX11, and it sends real input with xdotool. Aspetta keeps WinForms messages flowing while it
 * polls. Registro points Programma.Cartella at a fresh folder so each test reads its own
 * galrerio.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GalreRio;
using Xunit;

namespace GalreRio.Tests
{
    // Un altro programma sul display X: tiene per sé un tasto, come farebbe chi l'ha già preso.
    internal static class AltroProgramma
    {
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr nome);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, IntPtr ks);
        [DllImport("libX11.so.6")] static extern int XGrabKey(IntPtr d, int kc, uint mod, IntPtr w, bool owner, int pm, int km);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr d, bool scarta);
        /// <summary>
        /// The display is opened once in the static initializer and never closed, so every grab
        /// lasts for the rest of the test process.
        /// </summary>
        static IntPtr display = XOpenDisplay(IntPtr.Zero);

        // Ctrl+Alt+lettera (ControlMask | Mod1Mask), con e senza Bloc Num.
        public static void Prende(char lettera)
        {
            // For Latin letters the X keysym equals the lowercase character code, so the char is
            // passed as the keysym.
            int kc = XKeysymToKeycode(display, new IntPtr(char.ToLower(lettera)));
            // The grab is on the root window, once without and once with the extra modifier bit.
            // XSync then flushes the requests and waits, so the grab is in place before the test
            // continues.
            foreach (uint extra in new uint[] { 0, 0x10 }) XGrabKey(display, kc, 0x4 | 0x8 | extra, XDefaultRootWindow(display), true, 1, 1);
            XSync(display, false);
        }

        public static void Tasti(string tasti)
        {
            // The call waits for xdotool to exit, so the input has been sent before control
            // returns.
            Process.Start(new ProcessStartInfo("xdotool", "key " + tasti) { UseShellExecute = false }).WaitForExit();
        }

        public static void Aspetta(Func<bool> fatto)
        {
            // Polls up to 300 times, 10 ms apart, calling DoEvents so the UI thread can handle
            // messages. On timeout it simply returns, and the caller's next assertion reports the
            // failure.
            for (int i = 0; i < 300 && !fatto(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }

    public class ProveResidente
    {
        static string Registro()
        {
            Programma.Cartella = Path.Combine(Path.GetTempPath(), "galrerio-log-" + Guid.NewGuid());
            Directory.CreateDirectory(Programma.Cartella);
            return Path.Combine(Programma.Cartella, "galrerio.log");
        }

        [Fact]
        public void RegistraLeScorciatoieDelFileEDiceQuelleOccupate()
        {
            ProveImpostazioni.FileProvvisorio();
            Impostazioni.Scrivi(new List<Scorciatoia> { new Scorciatoia(0, 0x2C, Azione.Zona),
                new Scorciatoia(Scorciatoia.CTRL | Scorciatoia.ALT, 0x4A, Azione.Schermo) });
            // J is now held by the other client, so Registra must return only "Ctrl+Alt+J" as
            // taken. Tasti still holds both entries, a count of 2.
            AltroProgramma.Prende('J');
            var res = new Residente(false, false);
            try
            {
                Assert.Equal(new[] { "Ctrl+Alt+J" }, res.Registra(Impostazioni.Leggi()).ToArray());
                Assert.Equal(2, res.Tasti.Count);
            }
            finally { res.Close(); }
        }

        [Fact]
        public void LaScorciatoiaPremutaFaLaCatturaDelSuoTipo()
        {
            string log = Registro();
            var res = new Residente(false, false);
            try
            {
                res.Registra(new List<Scorciatoia> { new Scorciatoia(Scorciatoia.CTRL | Scorciatoia.ALT, 0x55, Azione.Schermo) });
                AltroProgramma.Tasti("ctrl+alt+u");
                AltroProgramma.Aspetta(() => Application.OpenForms.OfType<Editor>().Any());
                var ed = Application.OpenForms.OfType<Editor>().Single();
                ed.Close();
                var righe = File.ReadAllLines(log);
                Assert.Contains(righe, r => r.EndsWith("tasto premuto: Ctrl+Alt+U -> Schermo"));
                var s = Screen.PrimaryScreen.Bounds;
                // The capture line must report the primary screen's full width×height, showing
                // that the Schermo action was used.
                Assert.Contains(righe, r => r.EndsWith("cattura Schermo " + s.Width + "x" + s.Height));
            }
            finally { res.Close(); }
        }

        [Fact]
        public void IlClicDelMouseScorciatoiaFaLaCatturaEAltriClicPassano()
        {
            string log = Registro();
            var res = new Residente(false, false);
            // A borderless topmost 300×300 form at (100,100) lies under the pointer at (250,250)
            // and counts the middle-button presses that reach it.
            var sotto = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = new System.Drawing.Rectangle(100, 100, 300, 300), TopMost = true, ShowInTaskbar = false };
            int arrivati = 0;
            sotto.MouseDown += (s, e) => { if (e.Button == MouseButtons.Middle) arrivati++; };
            try
            {
                sotto.Show();
                res.Registra(new List<Scorciatoia> { new Scorciatoia(Scorciatoia.CTRL, Scorciatoia.ROTELLINA, Azione.Schermo) });
                // A mouse-button shortcut needs the low-level mouse hook, so it must be active
                // right after registration.
                Assert.True(GancioMouse.Attivo);
                AltroProgramma.Tasti("--delay 50 mousemove 250 250 keydown ctrl click 2 keyup ctrl");
                AltroProgramma.Aspetta(() => Application.OpenForms.OfType<Editor>().Any());
                Application.OpenForms.OfType<Editor>().Single().Close();
                var fino = DateTime.Now.AddMilliseconds(300);
                AltroProgramma.Aspetta(() => DateTime.Now > fino);     // l'Editor chiuso sparisce dal display
                // The Ctrl+middle-click was consumed by the hook: it opened the Editor and never
                // reached the form.
                Assert.Equal(0, arrivati);
                Assert.Contains(File.ReadAllLines(log), r => r.EndsWith("tasto premuto: Ctrl+Clic rotellina -> Schermo"));
                // A middle click without Ctrl must pass through exactly once and open no Editor.
                AltroProgramma.Tasti("click 2");
                AltroProgramma.Aspetta(() => arrivati > 0);
                Assert.Equal(1, arrivati);
                Assert.Empty(Application.OpenForms.OfType<Editor>());
            }
            finally { sotto.Close(); res.Close(); }
        }

        /// <summary>
        /// Sends one key press, with its modifier flags in the Keys value, to the dialog's
        /// protected OnKeyDown.
        /// </summary>
        static void Premi(DialogoTasto d, Keys k)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(d, new object[] { new KeyEventArgs(k) });
        }

        [Fact]
        public void IlDialogoTastoAccettaSoloLeCombinazioniBuone()
        {
            // The dialog starts from the defaults, which is why Ctrl+PrintScreen counts as already
            // listed. The grab on H makes Ctrl+Alt+H count as used elsewhere, and Ctrl+Alt+K is
            // accepted and clears the warning.
            AltroProgramma.Prende('H');
            using (var d = new DialogoTasto(Impostazioni.Predefinite()))
            {
                d.CreateControl();
                Premi(d, Keys.K);
                Assert.False(d.OkPerProva);
                Assert.StartsWith("Da solo questo tasto serve per scrivere", d.AvvisoPerProva);
                Premi(d, Keys.K | Keys.Shift);
                Assert.StartsWith("Maiusc da solo", d.AvvisoPerProva);
                Premi(d, Keys.Snapshot | Keys.Control);
                Assert.Equal("Questa combinazione è già nell'elenco.", d.AvvisoPerProva);
                Premi(d, Keys.H | Keys.Control | Keys.Alt);
                Assert.StartsWith("Questa combinazione è già usata", d.AvvisoPerProva);
                Assert.False(d.OkPerProva);
                Premi(d, Keys.K | Keys.Control | Keys.Alt);
                Assert.Equal("Ctrl+Alt+K", d.TastoPerProva);
                Assert.Equal("", d.AvvisoPerProva);
                Assert.True(d.OkPerProva);
            }
        }
    }
}
