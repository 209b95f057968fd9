/*
 * Hidden resident form that owns the global shortcuts, the tray icon and the capture flow. With
 * zero opacity, no taskbar button and `Hide` on load, its handle serves only to receive hotkey
 * messages and the `Programma.MsgImpostazioni` request. `Registra` replaces the shortcut list,
 * registering keyboard entries with id = index + 1 and mouse entries through `GancioMouse`, and
 * `WndProc` maps an id back to its list entry. `Cattura` grabs the whole virtual screen, picks an
 * area by action and opens an `Editor` on it. Update checks run on a background thread and post
 * their status back through `BeginInvoke`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreRio {
    class Residente : Form {
        const uint MOD_NOREPEAT = 0x4000;
        NotifyIcon icona;
        ToolStripItem voceCattura;
        /// <summary>
        /// `inCorso` blocks re-entrant captures. `subito` and `apriSubito` trigger a capture or the
        /// settings window right after load.
        /// </summary>
        bool inCorso, subito, apriSubito;
        /// <summary>
        /// Highest hotkey id possibly registered; `Sospendi` unregisters ids 1 through this value.
        /// </summary>
        int registrati;
        FinestraImpostazioni aperta;
        bool cercando;
        public bool Aggiornato;
        public Action<Scorciatoia> PerProvaMouse;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        List<Scorciatoia> tasti = new List<Scorciatoia>();

        public Residente(bool subito, bool apriImpostazioni) {
            this.subito = subito;
            apriSubito = apriImpostazioni;
            Text = Programma.TitoloResidente;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Opacity = 0;
            icona = new NotifyIcon();
            icona.Icon = Icona.Crea();
            icona.Text = "GalreRio";
            var menu = new ContextMenuStrip();
            // Kept so `Registra` can append the first working shortcut to this item's text.
            voceCattura = menu.Items.Add("Cattura ora", null, (s, e) => Cattura(Azione.Zona));
            menu.Items.Add("Impostazioni...", null, (s, e) => ApriImpostazioni());
            menu.Items.Add("Cerca aggiornamenti", null, (s, e) => CercaAggiornamenti(t =>
                icona.ShowBalloonTip(6000, "GalreRio", t, ToolTipIcon.Info)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Esci", null, (s, e) => { icona.Visible = false; Application.Exit(); });
            icona.ContextMenuStrip = menu;
            icona.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Cattura(Azione.Zona); };
            icona.Visible = true;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            Hide();
            var ko = Registra(Impostazioni.Leggi());
            if (ko.Count > 0)
                icona.ShowBalloonTip(8000, "GalreRio", "Già usati da un altro programma: " + string.Join(", ", ko.ToArray()) +
                    ". Chiudi l'altro programma o cambia scorciatoia (tasto destro sull'icona > Impostazioni).", ToolTipIcon.Warning);
            if (Aggiornato) {
                Programma.Registro("ripartito dopo l'aggiornamento: versione " + Aggiornamenti.Breve(Aggiornamenti.Mia));
                icona.ShowBalloonTip(8000, "GalreRio aggiornato",
                    "Ora hai la versione " + Aggiornamenti.Breve(Aggiornamenti.Mia) + ". Le tue impostazioni sono rimaste come prima.", ToolTipIcon.Info);
            }
            // `BeginInvoke` defers these actions until `OnLoad` has returned and the message loop
            // is running.
            if (subito) BeginInvoke((MethodInvoker)(() => Cattura(Azione.Zona)));
            if (apriSubito) BeginInvoke((MethodInvoker)ApriImpostazioni);
        }

        /// <summary>
        /// `RegisterHotKey` binds to `Handle`, so the handle is created first in case this runs
        /// before the form has loaded. Calling `Sospendi` first clears the previous ids and the
        /// mouse hook. Returns the names that could not be activated.
        /// </summary>
        public List<string> Registra(List<Scorciatoia> nuove) {
            if (!IsHandleCreated) CreateHandle();
            Sospendi();
            tasti = nuove;
            var ko = new List<string>();
            var ok = new List<string>();
            for (int i = 0; i < tasti.Count; i++) {
                if (tasti[i].Mouse) continue;
                // The id is index + 1, and `WndProc` subtracts 1. For the list [mouse entry,
                // Ctrl+X], Ctrl+X gets id 2 and `registrati` becomes 2.
                if (RegisterHotKey(Handle, i + 1, tasti[i].Mod | MOD_NOREPEAT, tasti[i].Tasto)) ok.Add(tasti[i].Nome());
                else ko.Add(tasti[i].Nome());
            }
            registrati = tasti.Count;
            // Mouse presses reach the hook callback and are posted to the UI thread before
            // `PremutoMouse` runs.
            bool mouse = GancioMouse.Attiva(tasti, s =>
                BeginInvoke((MethodInvoker)(() => PremutoMouse(s))));
            foreach (var s in tasti) if (s.Mouse) { if (mouse) ok.Add(s.Nome()); else ko.Add(s.Nome()); }
            if (!mouse) Programma.Registro("ERRORE: Windows non ha accettato l'aggancio del mouse");
            Programma.Registro("scorciatoie: ok [" + string.Join(", ", ok.ToArray()) + "] occupate [" + string.Join(", ", ko.ToArray()) + "]");
            {
                string tip = ok.Count > 0 ? "GalreRio - " + ok[0] : "GalreRio - nessuna scorciatoia";
                // Falls back to the plain name when the text is too long for the tray icon's
                // tooltip.
                icona.Text = tip.Length > 63 ? "GalreRio" : tip;
                voceCattura.Text = ok.Count > 0 ? "Cattura ora (" + ok[0] + ")" : "Cattura ora";
                return ko;
            }
        }

        public void Sospendi() {
            for (int i = 1; i <= registrati; i++) UnregisterHotKey(Handle, i);
            registrati = 0;
            GancioMouse.Disattiva();
        }

        /// <summary>
        /// While a check is running, a second call returns at once and its callback is never
        /// invoked. `avvisa` logs each status and posts it to the UI thread, ignoring failures from
        /// `BeginInvoke`. When `Esegui` returns true, the icon is hidden and the application exits.
        /// </summary>
        public void CercaAggiornamenti(Action<string> stato) {
            if (cercando) return;
            cercando = true;
            Action<string> avvisa = t => {
                Programma.Registro("aggiornamenti: " + t);
                try { BeginInvoke((MethodInvoker)(() => stato(t))); } catch { }
            };
            new System.Threading.Thread(() => {
                bool partito = Aggiornamenti.Esegui(Aggiornamenti.Indirizzo, false, avvisa);
                // Reset on the worker thread once `Esegui` returns, whatever its result.
                cercando = false;
                if (partito) BeginInvoke((MethodInvoker)(() => { icona.Visible = false; Application.Exit(); }));
            }) { IsBackground = true }.Start();
        }

        void PremutoMouse(Scorciatoia s) {
            Programma.Registro("tasto premuto: " + s.Nome() + " -> " + s.Cosa + (PerProvaMouse != null ? " (prova)" : ""));
            // When `PerProvaMouse` is set, the press is handed to it and no capture happens.
            if (PerProvaMouse != null) { PerProvaMouse(s); return; }
            Cattura(s.Cosa);
        }

        public List<Scorciatoia> Tasti { get { return tasti; } }

        /// <summary>
        /// Replaces the list without registering anything and hides the tray icon.
        /// </summary>
        public void SoloPerProva(List<Scorciatoia> l) {
            tasti = l;
            icona.Visible = false;
        }

        void ApriImpostazioni() {
            // Only one settings window exists at a time; a second request restores and activates
            // the open one.
            if (aperta != null && !aperta.IsDisposed) { aperta.WindowState = FormWindowState.Normal; aperta.Activate(); return; }
            aperta = new FinestraImpostazioni(this);
            aperta.Show();
            aperta.Activate();
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x0312) {
                // WParam carries the registered id, for example id 3 maps to `tasti[2]`. An id
                // outside the list still captures, using the area action.
                int i = m.WParam.ToInt32() - 1;
                bool ok = i >= 0 && i < tasti.Count;
                Azione cosa = ok ? tasti[i].Cosa : Azione.Zona;
                Programma.Registro("tasto premuto: " + (ok ? tasti[i].Nome() : "?") + " -> " + cosa);
                Cattura(cosa);
            } else if (m.Msg == (int)Programma.MsgImpostazioni) {
                Programma.Registro("richiesta di aprire le impostazioni");
                // Exceptions are logged here so they do not escape `WndProc`.
                try { ApriImpostazioni(); } catch (Exception ex) { Programma.Registro("ERRORE impostazioni: " + ex); }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// `inCorso` rejects a capture requested while another is running, for example a hotkey
        /// pressed during the modal selection dialog.
        /// </summary>
        void Cattura(Azione cosa) {
            if (inCorso) return;
            inCorso = true;
            Bitmap intero = null;
            try {
                Rectangle vr = SystemInformation.VirtualScreen;
                Rectangle finestra = Rectangle.Empty;
                if (cosa == Azione.Finestra) {
                    // The foreground window is read before anything is drawn, so it is still the
                    // user's window.
                    IntPtr h = GetForegroundWindow();
                    if (h != IntPtr.Zero) {
                        RECT rc;
                        // Uses the DWM rectangle when that call returns success (0); otherwise it
                        // falls back to `GetWindowRect`.
                        if (DwmGetWindowAttribute(h, 9, out rc, Marshal.SizeOf(typeof(RECT))) == 0 || GetWindowRect(h, out rc))
                            finestra = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B);
                    }
                }
                intero = new Bitmap(vr.Width, vr.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(intero))
                    g.CopyFromScreen(vr.Left, vr.Top, 0, 0, vr.Size);
                Rectangle scelta;
                if (cosa == Azione.Schermo) {
                    Rectangle mon = Screen.FromPoint(Cursor.Position).Bounds;
                    // Screen coordinates become bitmap coordinates by subtracting the
                    // virtual-screen origin: with `vr.Left` at -1920, a monitor at x 0 starts at
                    // bitmap x 1920.
                    scelta = new Rectangle(mon.Left - vr.Left, mon.Top - vr.Top, mon.Width, mon.Height);
                } else if (cosa == Azione.Finestra && finestra.Width > 2 && finestra.Height > 2) {
                    // Clipped to the bitmap so a window partly off screen still gives a valid
                    // `Clone` rectangle.
                    scelta = Rectangle.Intersect(new Rectangle(finestra.Left - vr.Left, finestra.Top - vr.Top, finestra.Width, finestra.Height),
                        new Rectangle(0, 0, vr.Width, vr.Height));
                } else {
                    using (var s = new Selezione(intero, vr)) { s.ShowDialog(); scelta = s.Zona; }
                }
                // An area under 3 pixels in width or height, such as a cancelled selection, ends
                // the capture without opening the editor.
                if (scelta.Width < 3 || scelta.Height < 3) { intero.Dispose(); Programma.Registro("cattura annullata"); return; }
                var pezzo = intero.Clone(scelta, PixelFormat.Format32bppArgb);
                intero.Dispose();
                Programma.Registro("cattura " + cosa + " " + scelta.Width + "x" + scelta.Height);
                var ed = new Editor(pezzo);
                ed.Show();
                ed.Activate();
            } catch (Exception ex) {
                Programma.Registro("ERRORE cattura: " + ex);
            } finally {
                if (intero != null) intero.Dispose();
                inCorso = false;
            }
        }

        /// <summary>
        /// Releases hotkeys and the mouse hook and removes the tray icon before the form closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            Sospendi();
            icona.Visible = false;
            base.OnFormClosed(e);
        }
    }
}
