using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GalreRio
{
    // Quali mouse sono collegati al computer e come si chiamano: il nome del prodotto e del produttore
    // che ogni periferica HID si porta dietro, e il numero dei tasti.
    static class MouseCollegati
    {
        const uint RIDI_DEVICENAME = 0x20000007;
        const uint RIM_TYPEMOUSE = 0;

        [StructLayout(LayoutKind.Sequential)]
        struct RAWINPUTDEVICELIST { public IntPtr Dispositivo; public uint Tipo; }

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] l, ref uint n, uint dim);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetRawInputDeviceInfo(IntPtr h, uint cosa, StringBuilder dati, ref uint dim);
        [DllImport("user32.dll")]
        static extern uint GetRawInputDeviceInfo(IntPtr h, uint cosa, byte[] dati, ref uint dim);
        // Per aprire il dispositivo dal suo percorso
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(string nome, uint accesso, uint condivisione, IntPtr sic, uint come, uint flag, IntPtr modello);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        // I testi che ogni periferica HID si è portata dietro dalla fabbrica
        [DllImport("hid.dll")]
        static extern bool HidD_GetProductString(IntPtr h, byte[] buf, int dim);
        [DllImport("hid.dll")]
        static extern bool HidD_GetManufacturerString(IntPtr h, byte[] buf, int dim);

        // Nome riconoscibile del mouse col numero dei tasti; "mouse" se il nome non si legge.
        public static string Descrivi(IntPtr disp)
        {
            string n = Nome(disp);
            int tasti = Tasti(disp);
            return (n == null ? "mouse" : n) + (tasti > 0 ? " (" + tasti + " tasti)" : "");
        }

        static string Percorso(IntPtr disp)
        {
            uint dim = 0;
            GetRawInputDeviceInfo(disp, RIDI_DEVICENAME, (StringBuilder)null, ref dim);
            if (dim == 0) return null;
            var nome = new StringBuilder((int)dim + 1);
            return GetRawInputDeviceInfo(disp, RIDI_DEVICENAME, nome, ref dim) == uint.MaxValue ? null : nome.ToString();
        }

        public static string Nome(IntPtr disp)
        {
            // Il mouse del Desktop remoto si riconosce dal percorso.
            string p = Percorso(disp);
            if (string.IsNullOrEmpty(p)) return null;
            if (p.IndexOf("RDP_MOU", StringComparison.OrdinalIgnoreCase) >= 0) return "mouse del Desktop remoto";
            IntPtr h = CreateFile(p, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); // 0 = non serve leggerci, solo interrogarlo
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return null;
            try
            {
                string prodotto = Testo(h, true), produttore = Testo(h, false);
                if (prodotto == null) return null;                       // senza il nome del prodotto non lo si descrive
                return produttore != null && prodotto.IndexOf(produttore, StringComparison.OrdinalIgnoreCase) < 0 ? produttore + " " + prodotto : prodotto;
            }
            finally { CloseHandle(h); }
        }

        static string Testo(IntPtr h, bool prodotto)
        {
            var buf = new byte[512];
            bool ok = prodotto ? HidD_GetProductString(h, buf, buf.Length) : HidD_GetManufacturerString(h, buf, buf.Length);
            if (!ok) return null;
            string t = Encoding.Unicode.GetString(buf);
            int z = t.IndexOf('\0');
            if (z >= 0) t = t.Substring(0, z);
            t = t.Trim();
            return t.Length > 0 ? t : null;
        }

        // Quanti tasti dichiara il mouse (RID_DEVICE_INFO_MOUSE.dwNumberOfButtons)
        public static int Tasti(IntPtr disp)
        {
            const uint RIDI_DEVICEINFO = 0x2000000B;
            var buf = new byte[32];                     // cbSize, dwType e poi il mouse: dwNumberOfButtons è al byte 12
            BitConverter.GetBytes(32).CopyTo(buf, 0);   // cbSize
            uint dim = 32;
            if (GetRawInputDeviceInfo(disp, RIDI_DEVICEINFO, buf, ref dim) == uint.MaxValue) return 0;
            if (BitConverter.ToInt32(buf, 4) != RIM_TYPEMOUSE) return 0;
            return BitConverter.ToInt32(buf, 12);
        }

        // I mouse collegati, senza doppioni, col numero dei tasti.
        public static List<string> Elenco()
        {
            var elenco = new List<string>();
            try
            {
                uint n = 0;
                uint dim = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
                GetRawInputDeviceList(null, ref n, dim);
                if (n == 0) return elenco;
                var lista = new RAWINPUTDEVICELIST[n];
                if (GetRawInputDeviceList(lista, ref n, dim) == uint.MaxValue) return elenco;
                foreach (var d in lista)
                {
                    if (d.Tipo != RIM_TYPEMOUSE) continue;
                    string nome = Nome(d.Dispositivo);
                    if (nome == null || nome.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0 || nome.IndexOf("tastiera", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string voce = nome + (Tasti(d.Dispositivo) > 0 ? " (" + Tasti(d.Dispositivo) + " tasti)" : "");
                    if (!elenco.Contains(voce)) elenco.Add(voce);
                }
            }
            catch (Exception e) { Programma.Registro("mouse collegati non letti: " + e.Message); }
            return elenco;
        }
    }
}
