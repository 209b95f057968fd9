/*
 * Serves as the program entry point. It sets DPI awareness, then runs one of several test commands
 * if the first argument names one. Otherwise it allows a single running instance through a named
 * mutex and starts the resident form. A second launch instead finds the running instance's window
 * by its title and posts it a registered message asking it to open its settings. Also holds the
 * log writer and Scorciatoia, which pairs modifier flags and a virtual key code with an action and
 * gives them Italian display names.
 */
using System;
using System.Windows.Forms;

namespace GalreRio
{
    static class Programma
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindow(string classe, string titolo);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string s);
        // chi c'è già capisce che l'altro vuole vedere le impostazioni
        public static readonly uint MsgImpostazioni = RegisterWindowMessage("GalreRio_ApriImpostazioni");
        /// <summary>
        /// Appends a timestamped line to galrerio.log in the program folder. Any failure is
        /// ignored, so logging never stops the program.
        /// </summary>
        public static void Registro(string riga)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(Cartella, "galrerio.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + riga + Environment.NewLine); } catch { }
        }
        /// <summary>
        /// Folder of the executable, where the log is written.
        /// </summary>
        public static string Cartella = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Window title that a second launch passes to FindWindow to reach the running instance.
        /// </summary>
        public const string TitoloResidente = "GalreRio_finestra_residente";
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // altrimenti Windows ridimensiona la finestra (per esempio quella della foto) e sposta le coordinate
            try { if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware(); }
            catch { try { SetProcessDPIAware(); } catch { } }
            // Visual styles must be enabled before any form exists, including those opened by the
            // test commands.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Test commands run and return before the mutex is taken, so they work while an
            // instance is running. For example, "--prova-finestre x 150" passes a scale of 1.5,
            // and without a third argument it passes 0.
            if (args.Length >= 2 && args[0] == "--prova") { Prova.Esegui(args[1]); return; }
            if (args.Length >= 2 && args[0] == "--prova-finestre") { Prova.Finestre(args[1], args.Length >= 3 ? int.Parse(args[2]) / 100f : 0); return; }
            if (args.Length >= 3 && args[0] == "--prova-editor") { Prova.FotoEditor(args[1], args[2]); return; }
            if (args.Length >= 4 && args[0] == "--prova-maniglie") { Prova.Maniglie(args[1], args[2], args[3]); return; }
            if (args.Length >= 2 && args[0] == "--prova-mouse") { Prova.Mouse(args[1]); return; }
            if (args.Length >= 2 && args[0] == "--prova-firma")
            { var err = Aggiornamenti.Firma(args[1]); Registro("prova firma " + args[1] + ": " + (err == null ? "valida, ObvoLix" : err)); return; }
            if (args.Length >= 3 && args[0] == "--prova-salva") { Prova.Salva(args[1], args[2]); return; }
            if (args.Length >= 2 && args[0] == "--prova-aggiornamento")
            { var ok = Aggiornamenti.Esegui(args[1], true, s => Registro("prova aggiornamento: " + s)); Registro("prova aggiornamento: " + (ok ? "installatore lanciato, chiudo" : "niente da installare")); return; }
            bool primaCopia;
            // Creates the mutex already owned; primaCopia is false if the name already exists. The
            // using block keeps it held for the whole Application.Run, so every later launch sees
            // it.
            using (new System.Threading.Mutex(true, "GalreRio_unica_istanza", out primaCopia))
            {
                bool aggiornato = args.Length > 0 && args[0] == "--aggiornato";
                // Se c'è già un GalreRio (può capitare dopo un aggiornamento), non ne aggiungiamo un altro: nascerebbe un secondo icona
                if (!primaCopia)
                {
                    // Dopo un aggiornamento ripartiamo solo se quello di prima si è chiuso: altrimenti resta quello
                    if (aggiornato) { Registro("ripartito dopo l'aggiornamento, ma c'è già un GalreRio acceso: resta quello"); return; }
                    Registro("già in esecuzione: apro le impostazioni di quello acceso");
                    // A null class makes FindWindow match on the title alone.
                    var h = FindWindow(null, TitoloResidente);
                    // Logs the PostMessage result and the message id, to help trace why the other
                    // instance did not react.
                    if (h != IntPtr.Zero) Registro("messaggio a " + h + ": " + PostMessage(h, MsgImpostazioni, IntPtr.Zero, IntPtr.Zero) + " (" + MsgImpostazioni + ")");
                    else Registro("finestra di quello acceso non trovata");
                    return;
                }
                bool impostazioni = args.Length > 0 && args[0] == "--impostazioni";
                // --subito and --impostazioni are recognised only as the first argument, so only
                // one of them takes effect.
                Application.Run(new Residente(args.Length > 0 && args[0] == "--subito", impostazioni) { Aggiornato = aggiornato });
            }
        }
    }

    // Una scorciatoia: un tasto (o più tasti insieme) e che cosa fa.
    class Scorciatoia
    {
        // Modificatori, con gli stessi valori di MOD_ALT, MOD_CONTROL, MOD_SHIFT e MOD_WIN.
        public const uint ALT = 0x1, CTRL = 0x2, MAIUSC = 0x4, WIN = 0x8;
        // Codici dei tasti del mouse (VK_MBUTTON, VK_XBUTTON1, VK_XBUTTON2)
        public const uint ROTELLINA = 0x04, INDIETRO = 0x05, AVANTI = 0x06;
        /// <summary>
        /// Mod combines the flag values above; Tasto is a Windows virtual-key code.
        /// </summary>
        public uint Mod, Tasto;
        public Azione Cosa;
        public Scorciatoia(uint mod, uint tasto, Azione cosa) { Mod = mod; Tasto = tasto; Cosa = cosa; }

        // I tasti del mouse vanno sul gancio.
        public bool Mouse { get { return Tasto == ROTELLINA || Tasto == INDIETRO || Tasto == AVANTI; } }
        /// <summary>
        /// Modifiers always come in the order Ctrl, Alt, Maiusc, Win. For example, Mod 0x3 with
        /// Tasto 0x2C gives "Ctrl+Alt+Stampa".
        /// </summary>
        public string Nome()
        {
            string s = "";
            if ((Mod & CTRL) != 0) s += "Ctrl+";
            if ((Mod & ALT) != 0) s += "Alt+";
            if ((Mod & MAIUSC) != 0) s += "Maiusc+";
            if ((Mod & WIN) != 0) s += "Win+";
            return s + NomeTasto(Tasto);
        }
        // Nomi in italiano per i tasti che nessuno di noi saprebbe tradurre da Keys al volo.
        public static string NomeTasto(uint vk)
        {
            // Keys uses the same numbers as virtual-key codes, so the cast picks the matching
            // name.
            Keys k = (Keys)vk;
            switch (k)
            {
                case Keys.MButton: return "Clic rotellina";
                case Keys.XButton1: return "Tasto mouse indietro";
                case Keys.XButton2: return "Tasto mouse avanti";
                case Keys.Snapshot: return "Stampa";
                case Keys.Pause: return "Pausa";
                case Keys.Scroll: return "Bloc Scorr";
                case Keys.Insert: return "Ins";
                case Keys.Delete: return "Canc";
                case Keys.Home: return "Home";
                case Keys.End: return "Fine";
                case Keys.PageUp: return "Pag Su";
                case Keys.PageDown: return "Pag Giù";
                case Keys.Space: return "Spazio";
                case Keys.Up: return "Freccia su";
                case Keys.Down: return "Freccia giù";
                case Keys.Left: return "Freccia sinistra";
                case Keys.Right: return "Freccia destra";
            }
            // Top-row digits map to "0" through "9", and keypad digits map to, for example,
            // "Tastierino 3".
            if (k >= Keys.D0 && k <= Keys.D9) return ((int)(k - Keys.D0)).ToString();
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Tastierino " + ((int)(k - Keys.NumPad0)).ToString();
            // Any other key falls back to its Keys enum name.
            return k.ToString();
        }
        /// <summary>
        /// Any action other than Schermo or Finestra, including Zona, is shown as the zone choice.
        /// </summary>
        public static string NomeAzione(Azione a)
        {
            if (a == Azione.Schermo) return "Tutto lo schermo";
            if (a == Azione.Finestra) return "Finestra attiva";
            return "Scegli la zona";
        }
    }
}
