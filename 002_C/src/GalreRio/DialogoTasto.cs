/*
 * Captures a new shortcut from a key press or from a middle or side mouse click, checks it, and on
 * confirmation stores it in Scelta with the action picked in the combo box. Keys reach OnKeyDown
 * because KeyPreview is on and ProcessDialogKey declines dialog navigation. Mouse clicks arrive
 * through ClicMouse. Both paths feed Prendi, which rebuilds mod and vk, shows the name, and
 * enables Aggiungi only when the combination passes its checks. While its handle exists, the
 * window is also registered for raw mouse input, which WndProc uses to name the mouse a button was
 * pressed on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreRio
{
    // Finestra per fissare la scorciatoia: premi la combinazione che serve
    internal class DialogoTasto : FinestraScalabile
    {
        /// <summary>
        /// Set only by Conferma, just before DialogResult becomes OK, so read it only after an OK
        /// result.
        /// </summary>
        public Scorciatoia Scelta;
        /// <summary>
        /// Shortcuts already configured. Prendi rejects a combination whose Mod and Tasto both
        /// match an entry, whatever that entry's action.
        /// </summary>
        private List<Scorciatoia> esistenti;
        private Label tasto;
        private Label avviso;
        private ComboBox cosa;
        private Button ok;
        /// <summary>
        /// Last combination seen by Prendi: mod holds the MOD_ flags below, vk the key code or a
        /// Scorciatoia mouse code. Both are overwritten even when the combination is refused, which
        /// is why Aggiungi is switched off on every capture.
        /// </summary>
        private uint mod, vk;
        private Label mouseInfo;

        /// <summary>
        /// Flags in the form RegisterHotKey takes. MOD_NOREPEAT is added only for the trial
        /// registration and never stored in mod.
        /// </summary>
        private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008, MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// KeyEventArgs has no flag for the Windows key, so these codes are polled directly in
        /// Prendi.
        /// </summary>
        private const int VK_LWIN = 0x5B, VK_RWIN = 0x5C;

        // Per il test automatico: rileggere che cosa c'è scritto nelle etichette
        public string TastoPerProva { get { return tasto.Text; } }
        public string AvvisoPerProva { get { return avviso.Text; } }
        public string MousePerProva { get { return mouseInfo.Text; } }
        public bool OkPerProva { get { return ok.Enabled; } }

        public DialogoTasto(List<Scorciatoia> esistenti) : base(460, 330)
        {
            this.esistenti = esistenti;
            Text = "Nuova scorciatoia";
            Icon = Icona.Crea();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Lets the form's OnKeyDown see each key before the focused control, so capture works
            // wherever the focus is.
            KeyPreview = true;
            BackColor = System.Drawing.Color.White;

            Label spiega = new Label();
            Posa(spiega, 20, 14, 420, 44, 10f, System.Drawing.FontStyle.Regular);
            spiega.Text = "Premi la combinazione di tasti che vuoi usare, oppure clicca qui sopra con il tasto del mouse (rotellina o tasti laterali):";

            tasto = new Label();
            tasto.BorderStyle = BorderStyle.FixedSingle;
            tasto.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            tasto.Text = "...";
            tasto.BackColor = System.Drawing.Color.FromArgb(240, 246, 255);
            Posa(tasto, 20, 62, 420, 44, 14f, System.Drawing.FontStyle.Bold);

            avviso = new Label();
            avviso.ForeColor = System.Drawing.Color.FromArgb(190, 30, 30);
            Posa(avviso, 20, 110, 420, 58, 10f, System.Drawing.FontStyle.Regular);

            Label cosaFa = new Label();
            cosaFa.Text = "Cosa fa:";
            Posa(cosaFa, 20, 176, 80, 22, 10f, System.Drawing.FontStyle.Regular);

            cosa = new ComboBox();
            cosa.DropDownStyle = ComboBoxStyle.DropDownList;
            cosa.Items.Add(Scorciatoia.NomeAzione(Azione.Zona));
            cosa.Items.Add(Scorciatoia.NomeAzione(Azione.Schermo));
            cosa.Items.Add(Scorciatoia.NomeAzione(Azione.Finestra));
            cosa.SelectedIndex = 0;
            cosa.TabStop = false;
            Posa(cosa, 100, 172, 340, 28, 10f, System.Drawing.FontStyle.Regular);

            mouseInfo = new Label();
            mouseInfo.ForeColor = System.Drawing.Color.DimGray;
            Posa(mouseInfo, 20, 210, 420, 62, 9f, System.Drawing.FontStyle.Regular);
            List<string> nomiMouse = MouseCollegati.Elenco();
            // Lists connected mice by name, in singular or plural form. WndProc later replaces
            // this text with the mouse a button was actually pressed on.
            mouseInfo.Text = nomiMouse.Count == 0
                ? "Mouse collegato: non riconosciuto per nome (va bene lo stesso)."
                : (nomiMouse.Count == 1 ? "Mouse collegato: " : "Mouse collegati: ")
                  + string.Join(", ", nomiMouse.ToArray());

            ok = new Button();
            ok.Text = "Aggiungi";
            ok.FlatStyle = FlatStyle.System;
            // Stays disabled until Prendi accepts a combination.
            ok.Enabled = false;
            ok.TabStop = false;
            ok.Click += (s, e) => Conferma();
            Posa(ok, 220, 282, 106, 32, 10f, System.Drawing.FontStyle.Regular);

            Button annulla = new Button();
            annulla.Text = "Annulla";
            annulla.FlatStyle = FlatStyle.System;
            annulla.TabStop = false;
            annulla.DialogResult = DialogResult.Cancel;
            Posa(annulla, 334, 282, 106, 32, 10f, System.Drawing.FontStyle.Regular);
            // Escape never reaches this CancelButton through the usual dialog-key path, because
            // ProcessDialogKey returns false. OnKeyDown cancels explicitly instead.
            CancelButton = annulla;

            // Il clic del mouse arriva dalla finestra o da un'etichetta
            MouseDown += ClicMouse;
            // Buttons are left out so clicking them is not read as a shortcut. The loop only
            // reaches the controls added above.
            foreach (Control c in Controls)
                if (!(c is Button)) c.MouseDown += ClicMouse;
        }

        /// <summary>
        /// Maps the middle button and the two side buttons to Scorciatoia's mouse codes and ignores
        /// every other button. Ctrl, Alt and Shift come as bit flags from GancioMouse.Modificatori.
        /// The Windows key is polled later inside Prendi.
        /// </summary>
        private void ClicMouse(object s, MouseEventArgs e)
        {
            uint key = 0;
            if (e.Button == MouseButtons.Middle) key = Scorciatoia.ROTELLINA;
            else if (e.Button == MouseButtons.XButton1) key = Scorciatoia.INDIETRO;
            else if (e.Button == MouseButtons.XButton2) key = Scorciatoia.AVANTI;
            if (key == 0) return;
            uint mods = GancioMouse.Modificatori();
            Prendi((Keys)key, (mods & Scorciatoia.CTRL) != 0, (mods & Scorciatoia.ALT) != 0, (mods & Scorciatoia.MAIUSC) != 0);
        }

        /// <summary>
        /// Sequential layout so the fields line up with the record RegisterRawInputDevices reads:
        /// usage page, usage, flags, target window.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort Pagina, Uso;
            public uint Flag;
            public IntPtr Finestra;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Il tasto del mouse lo leggo dai messaggi WM_INPUT, senza impostare nessun gancio
            try
            {
                // Usage page 0x01 with usage 0x02 and flags 0, aimed at this window's Handle, so
                // it must run after the handle exists. If registration fails, the exception is
                // swallowed and the label keeps the initial mouse list.
                RAWINPUTDEVICE[] dev = new RAWINPUTDEVICE[1];
                dev[0].Pagina = 0x01; dev[0].Uso = 0x02; dev[0].Flag = 0;
                dev[0].Finestra = Handle;
                RegisterRawInputDevices(dev, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Same page and usage with flag 0x01 and no window, undoing the registration made
                // in OnHandleCreated once the dialog closes.
                RAWINPUTDEVICE[] dev = new RAWINPUTDEVICE[1];
                dev[0].Pagina = 0x01; dev[0].Uso = 0x02; dev[0].Flag = 0x01;
                dev[0].Finestra = IntPtr.Zero;
                RegisterRawInputDevices(dev, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
            }
            catch { }
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x00FF)   // WM_INPUT
            {
                try
                {
                    // Header size: two 32-bit fields plus two pointer-sized fields, so 24 bytes
                    // with 8-byte pointers and 16 with 4-byte ones. The mouse data starts right
                    // after it.
                    int hdr = IntPtr.Size == 8 ? 24 : 16;
                    uint dim = 0;
                    // The first call, with a null buffer, only stores the needed size in dim. The
                    // second must return exactly that count, or the record is ignored.
                    GetRawInputData(m.LParam, 0x10000003, null, ref dim, (uint)hdr);
                    byte[] b = new byte[dim];
                    // Only records whose header type field, the first 4 bytes, is 0 are read
                    // further.
                    if (dim > 0 && GetRawInputData(m.LParam, 0x10000003, b, ref dim, (uint)hdr) == dim
                        && BitConverter.ToInt32(b, 0) == 0)
                    {
                        // Button flags sit 4 bytes into the mouse data. Only bits in mask 0x0150
                        // update the label, so movement and other buttons leave it unchanged.
                        ushort flagTasti = BitConverter.ToUInt16(b, hdr + 4);
                        if ((flagTasti & 0x0150) != 0)
                        {
                            // Device handle, pointer-sized, at offset 8 of the header, right after
                            // the two 32-bit fields.
                            IntPtr dev = IntPtr.Size == 8
                                ? new IntPtr(BitConverter.ToInt64(b, 8))
                                : new IntPtr(BitConverter.ToInt32(b, 8));
                            mouseInfo.Text = "Tasto premuto sul mouse: " + MouseCollegati.Descrivi(dev);
                        }
                    }
                }
                catch { }
            }
            // Every message, WM_INPUT included, still reaches the base handler.
            base.WndProc(ref m);
        }

        private static bool Giu(int v)
        {
            // The high bit set means the key is down at the moment of the call.
            return (GetAsyncKeyState(v) & 0x8000) != 0;
        }

        // Le frecce e il tasto Tab, altrimenti, servirebbero a muoversi tra i pulsanti
        protected override bool ProcessDialogKey(Keys k)
        {
            // Returning false also stops Escape and Enter from being handled as dialog keys, so
            // both reach OnKeyDown.
            return false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Only a bare Escape cancels. Escape with a modifier, for example Ctrl+Esc, goes to
            // Prendi like any other key.
            if (e.KeyCode == Keys.Escape && e.Modifiers == Keys.None) { DialogResult = DialogResult.Cancel; return; }
            Prendi(e.KeyCode, e.Control, e.Alt, e.Shift);
            // Keeps the key from reaching the focused control or producing a character.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Il tasto Stamp lo prendo anche al rilascio
            if (e.KeyCode == Keys.Snapshot)
                Prendi(e.KeyCode, e.Control, e.Alt, e.Shift);
        }

        /// <summary>
        /// Turns a key or mouse code plus modifier state into mod and vk, shows its name, and then
        /// decides whether Aggiungi can be enabled. A mouse code only has to be absent from
        /// esistenti. A keyboard combination must not be a plain typing key, must not duplicate an
        /// entry, and must be free system-wide. Example: Ctrl+Shift+S gives mod 0x0006 and vk 0x53,
        /// passes both typing checks, and is then tried with RegisterHotKey.
        /// </summary>
        private void Prendi(Keys k, bool ctrl, bool alt, bool maiusc)
        {
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin
                || k == Keys.LControlKey || k == Keys.RControlKey || k == Keys.LShiftKey || k == Keys.RShiftKey
                || k == Keys.LMenu || k == Keys.RMenu) return;   // il tasto da solo aspetta il secondo

            uint m = 0;
            if (ctrl) m |= MOD_CONTROL;
            if (alt) m |= MOD_ALT;
            if (maiusc) m |= MOD_SHIFT;
            if (Giu(VK_LWIN) || Giu(VK_RWIN)) m |= MOD_WIN;
            mod = m; vk = (uint)k;

            // Azione.Zona only serves to build the displayed name. The real action is read from
            // the combo box in Conferma.
            tasto.Text = new Scorciatoia(mod, vk, Azione.Zona).Nome();
            avviso.Text = "";
            // Each capture starts with the warning cleared and Aggiungi off, so a refused
            // combination never keeps an earlier acceptance.
            ok.Enabled = false;

            if (new Scorciatoia(m, vk, Azione.Zona).Mouse)
            {
                // Un tasto del mouse non passa da RegisterHotKey: basta che non sia già nell'elenco
                foreach (Scorciatoia x in esistenti)
                    if (x.Mod == mod && x.Tasto == vk) { avviso.Text = "Questa combinazione è già nell'elenco."; return; }
                // With no modifier the button loses its usual job, so the user is warned but the
                // combination is still accepted.
                if (m == 0 && vk == Scorciatoia.ROTELLINA)
                    avviso.Text = "Va bene, ma il clic della rotellina non farà più le altre cose (per esempio aprire un link in una nuova scheda). Con Ctrl + rotellina restano.";
                else if (m == 0)
                    avviso.Text = "Va bene, ma questo tasto non farà più Indietro/Avanti nel browser e nelle cartelle. Con Ctrl + tasto restano.";
                ok.Enabled = true;
                return;
            }

            // These keys don't type text, so they may be used alone or with Shift alone. For
            // example, F5 alone passes while A alone is refused.
            bool particolare = (k == Keys.Snapshot || k == Keys.Pause || k == Keys.Scroll || (k >= Keys.F1 && k <= Keys.F24) || k == Keys.Insert);
            if (m == 0 && !particolare)
            {
                avviso.Text = "Da solo questo tasto serve per scrivere: aggiungi Ctrl, Alt, Maiusc o Win.";
                return;
            }
            if (m == MOD_SHIFT && !particolare)
            {
                avviso.Text = "Maiusc da solo serve per scrivere: aggiungi Ctrl, Alt o Win.";
                return;
            }
            // The comparison uses mod without MOD_NOREPEAT, which is added only for the trial
            // below.
            foreach (Scorciatoia x in esistenti)
                if (x.Mod == mod && x.Tasto == vk) { avviso.Text = "Questa combinazione è già nell'elenco."; return; }
            // Trial registration with id 77. It fails when Windows or another program already
            // holds the combination. On success it is released at once, because the dialog only
            // tests availability.
            if (!RegisterHotKey(Handle, 77, mod | MOD_NOREPEAT, vk))
            {
                avviso.Text = "Questa combinazione è già usata da Windows o da un altro programma: scegline un'altra.";
                return;
            }
            UnregisterHotKey(Handle, 77);
            ok.Enabled = true;
        }

        private void Conferma()
        {
            // Indices follow the order the items were added: 1 is Schermo, 2 is Finestra, and any
            // other index gives Zona.
            Azione a = cosa.SelectedIndex == 1 ? Azione.Schermo : (cosa.SelectedIndex == 2 ? Azione.Finestra : Azione.Zona);
            Scelta = new Scorciatoia(mod, vk, a);
            DialogResult = DialogResult.OK;
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] d, uint n, uint dim);
        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr h, uint cosa, byte[] dati, ref uint dim, uint dimTesta);
    }
}
