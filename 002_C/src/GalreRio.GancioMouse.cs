/*
 * Installs a global low-level mouse hook so that middle, back and forward button presses bound to
 * a shortcut run an action instead of reaching the application under the cursor. Attiva keeps only
 * the mouse shortcuts, stores the callback and installs the hook only if at least one remains.
 * Disattiva removes the hook and clears the held-button flags. Chiamata turns each button message
 * into a Scorciatoia key code and reads the current modifiers. On a press that matches a
 * shortcut's code and modifiers exactly, it calls the action and consumes the message, remembering
 * the button so that its release is consumed too; anything else goes on through CallNextHookEx.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalreRio
{
    static class GancioMouse
    {
        /// <summary>
        /// Signature of the hook procedure. The instance is kept in the static field procedura so
        /// it stays reachable while native code can call it; a collected delegate would crash the
        /// hook.
        /// </summary>
        delegate IntPtr Procedura(int codice, IntPtr w, IntPtr l);

        /// <summary>
        /// Win32 id of the low-level mouse hook.
        /// </summary>
        const int WH_MOUSE_LL = 14;
        const int WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C;
        /// <summary>
        /// Values found in the high word of the mouse data for the back (1) and forward (2) side
        /// buttons.
        /// </summary>
        const int XBUTTON1 = 1, XBUTTON2 = 2;
        const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

        static Procedura procedura;
        static IntPtr gancio;
        /// <summary>
        /// Holds only the mouse shortcuts; it is replaced on every Attiva.
        /// </summary>
        static List<Scorciatoia> elenco = new List<Scorciatoia>();
        static Action<Scorciatoia> azione;
        // I tasti a cui abbiamo risposto col pulsante già abbassato: al rilascio li fermiamo di nuovo.
        static readonly bool[] trattenuto = new bool[8];

        [StructLayout(LayoutKind.Sequential)]
        struct MSLLHOOKSTRUCT
        {
            public int X;
            public int Y;
            public uint DatiMouse;
            public uint Flag;
            public uint Ora;
            public IntPtr Extra;
        }

        /// <summary>
        /// Attiva can succeed without installing a hook when there are no mouse shortcuts, so this
        /// can be false after a successful Attiva.
        /// </summary>
        public static bool Attivo { get { return gancio != IntPtr.Zero; } }

        // Prende le scorciatoie che sono tasti del mouse. Se non ce ne sono non mette il gancio.
        public static bool Attiva(List<Scorciatoia> scorciatoie, Action<Scorciatoia> cosaFare)
        {
            // Removes any earlier hook and resets the held flags first, so calling Attiva again
            // never leaves two hooks installed.
            Disattiva();
            elenco = new List<Scorciatoia>();
            foreach (var s in scorciatoie) if (s.Mouse) elenco.Add(s);
            // Having nothing to watch is not a failure. In that case azione keeps its previous
            // value.
            if (elenco.Count == 0) return true;
            azione = cosaFare;
            procedura = Chiamata;
            // Low-level hooks are global, so the thread id is 0 and the module is this process's
            // own.
            gancio = SetWindowsHookEx(WH_MOUSE_LL, procedura, GetModuleHandle(null), 0);
            // False means SetWindowsHookEx returned no handle.
            return gancio != IntPtr.Zero;
        }

        public static void Disattiva()
        {
            if (gancio != IntPtr.Zero) { UnhookWindowsHookEx(gancio); gancio = IntPtr.Zero; }
            for (int i = 0; i < trattenuto.Length; i++) trattenuto[i] = false;
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState is set while the key is physically down.
        /// </summary>
        static bool Giu(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        // Quali tasti modificatori sono tenuti giù in questo momento, nel nostro linguaggio.
        public static uint Modificatori()
        {
            // The generic virtual keys cover both left and right keys. For example, holding Ctrl
            // and Shift gives CTRL|MAIUSC = 0x2|0x4 = 0x6.
            uint m = 0;
            if (Giu(VK_CONTROL)) m |= Scorciatoia.CTRL;
            if (Giu(VK_MENU)) m |= Scorciatoia.ALT;
            if (Giu(VK_SHIFT)) m |= Scorciatoia.MAIUSC;
            if (Giu(VK_LWIN) || Giu(VK_RWIN)) m |= Scorciatoia.WIN;
            return m;
        }

        static IntPtr Chiamata(int codice, IntPtr w, IntPtr l)
        {
            try
            {
                // A negative code must be passed on without being processed.
                if (codice >= 0)
                {
                    // wParam carries the mouse message id.
                    int evento = w.ToInt32();
                    uint tasto = 0;
                    bool premuto = false;
                    // The middle button needs no structure read; its message alone identifies it.
                    if (evento == WM_MBUTTONDOWN || evento == WM_MBUTTONUP) { tasto = Scorciatoia.ROTELLINA; premuto = evento == WM_MBUTTONDOWN; }
                    else if (evento == WM_XBUTTONDOWN || evento == WM_XBUTTONUP)
                    {
                        var s = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(MSLLHOOKSTRUCT));
                        // The high word tells which side button. For example, mouse data
                        // 0x00020000 gives 2, which is XBUTTON2 and maps to AVANTI; any other
                        // value leaves tasto 0 and the event passes through.
                        int quale = (int)((s.DatiMouse >> 16) & 0xFFFF);
                        tasto = quale == XBUTTON2 ? Scorciatoia.AVANTI : (quale == XBUTTON1 ? Scorciatoia.INDIETRO : 0);
                        premuto = evento == WM_XBUTTONDOWN;
                    }
                    if (tasto != 0)
                    {
                        if (premuto)
                        {
                            uint mod = Modificatori();
                            // The first match wins, and modifiers must match exactly, so Ctrl plus
                            // middle click does not fire a shortcut bound to a plain middle click.
                            foreach (var s in elenco)
                                if (s.Tasto == tasto && s.Mod == mod)
                                {
                                    // tasto here is 4, 5 or 6, which fits within the eight flags.
                                    trattenuto[tasto] = true;
                                    if (azione != null) azione(s);
                                    return new IntPtr(1); // il clic non arriva all'applicazione di sotto
                                }
                        }
                        else if (trattenuto[tasto])
                        {
                            // il rilascio si prende solo se anche il pulsante è stato fermato, altrimenti l'altra app resta con un pulsante abbassato
                            trattenuto[tasto] = false;
                            return new IntPtr(1);
                        }
                    }
                }
            }
            catch { }
            // The empty catch keeps exceptions from escaping into native code. Every event not
            // consumed above is forwarded to the next hook.
            return CallNextHookEx(gancio, codice, w, l);
        }

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookEx(int id, Procedura p, IntPtr modulo, uint thread);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr h, int codice, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string nome);
    }
}
