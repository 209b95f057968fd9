using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GalreRio
{
    // Controllo e aggiornamento della propria copia.
    //
    // Si legge dal sito la versione e l'indirizzo dell'installatore; il file scaricato deve avere l'impronta
    // pubblicata e una firma valida secondo Windows (WinVerifyTrust), fatta proprio da ObvoLix.
    // Si aggiorna solo una copia messa con l'installatore, trovata fra i programmi installati di Windows.
    static class Aggiornamenti
    {
        public const string Sito = "https://www.obvolix.example/";
        // righe nome=valore con versione, file, impronta e novità
        public const string Indirizzo = "https://www.obvolix.example/assets/download/galrerio-aggiornamento.txt";
        public const string Pagina = "https://www.obvolix.example/programmi-gratuiti/galrerio/";

        // La versione di questa copia, da confrontare come numeri, non come testo.
        public static Version Mia { get { return Normale(Assembly.GetExecutingAssembly().GetName().Version.ToString()); } }

        public static Version Normale(string s)
        {
            var pezzi = s.Trim().Split('.');
            int[] n = new int[4];
            for (int i = 0; i < 4 && i < pezzi.Length; i++) int.TryParse(pezzi[i], out n[i]);
            return new Version(n[0], n[1], n[2], n[3]);
        }

        // La versione scritta breve, senza gli zeri in fondo.
        public static string Breve(Version v)
        {
            if (v.Revision > 0) return v.ToString(4);
            if (v.Build > 0) return v.ToString(3);
            return v.ToString(2);
        }

        // Solo il nostro sito, con https; con --prova anche un file qualsiasi sul disco, per verificare
        // l'aggiornamento senza metterlo online.
        static bool Permesso(string url, bool prova)
        {
            // The trailing slash in Sito matters, because a host that only begins with the same
            // name doesn't match.
            if (url.StartsWith(Sito, StringComparison.OrdinalIgnoreCase)) return true;
            return prova && url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase);
        }

        static WebClient Client()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } // senza la 1.3 la chiamata esce in TLS 1.2
            var w = new WebClient();
            w.Headers[HttpRequestHeader.UserAgent] = "GalreRio/" + Breve(Mia);
            w.Encoding = System.Text.Encoding.UTF8; // novità in italiano: senza, si legge in ANSI e le lettere accentate escono storpiate
            return w;
        }

        public class Info { public string Versione, File, Sha, Novita; }

        // Righe "nome=valore"; le righe con # e quelle senza = si saltano.
        public static Info Leggi(string indirizzo, bool prova)
        {
            if (!Permesso(indirizzo, prova)) throw new Exception("indirizzo non permesso: " + indirizzo);
            string testo;
            // Only https addresses get the tick value, so each check asks for a fresh copy rather
            // than a cached one. Local file addresses used with --prova are left unchanged.
            using (var w = Client()) testo = w.DownloadString(indirizzo + (indirizzo.StartsWith("https") ? "?t=" + DateTime.Now.Ticks : ""));
            var i = new Info();
            foreach (var riga0 in testo.Split('\n'))
            {
                var riga = riga0.Trim();
                int p = riga.IndexOf('=');
                // p < 1 skips lines with no '=' and lines with an empty name. A repeated name
                // overwrites the earlier value, and unknown names are ignored.
                if (riga.StartsWith("#") || p < 1) continue;
                string nome = riga.Substring(0, p).Trim().ToLowerInvariant(), valore = riga.Substring(p + 1).Trim();
                if (nome == "versione") i.Versione = valore;
                else if (nome == "file") i.File = valore;
                else if (nome == "sha256") i.Sha = valore;
                else if (nome == "novita") i.Novita = valore;
            }
            // Novita is optional. The other three values are required.
            if (i.Versione == null || i.File == null || i.Sha == null) throw new Exception("il file della versione sul sito è incompleto");
            // The installer address must pass the same rule as the list address before anything is
            // downloaded.
            if (!Permesso(i.File, prova)) throw new Exception("l'installatore non è su obvolix.example: " + i.File);
            return i;
        }

        // Scarica il pacchetto, controlla l'impronta e poi la firma del file. Restituisce il percorso del pacchetto.
        public static string Scarica(Info i)
        {
            // The ticks keep repeated downloads of the same version from landing on an earlier
            // file.
            string percorso = Path.Combine(Path.GetTempPath(), "GalreRio-Setup-" + i.Versione + "-" + DateTime.Now.Ticks + ".exe");
            using (var w = Client()) w.DownloadFile(i.File, percorso);
            string hash;
            // The hex comes out uppercase without dashes, so the comparison ignores case to accept
            // a lowercase published hash.
            using (var fs = File.OpenRead(percorso)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!string.Equals(hash, i.Sha, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so that the hash error is the one reported.
                try { File.Delete(percorso); } catch { }
                throw new Exception("il file scaricato non corrisponde all'impronta pubblicata sul sito");
            }
            string errore = Firma(percorso);
            if (errore != null)
            {
                try { File.Delete(percorso); } catch { }
                throw new Exception("il file scaricato non ha la firma di ObvoLix (" + errore + ")");
            }
            return percorso;
        }

        // Firma del file secondo Windows e chi ha firmato. null vuol dire "valida e di ObvoLix".
        const string Firmatario = "CN=ObvoLix di Mario Rossi";
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid azione, ref WINTRUST_DATA dati);
        public static string Firma(string percorso)
        {
            var fl = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), Percorso = percorso };
            // The file info goes into unmanaged memory because WINTRUST_DATA holds only a pointer
            // to it. DestroyStructure frees the marshalled path string before FreeHGlobal frees
            // the block, and both run only after the call returns.
            IntPtr ptrFl = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fl, ptrFl, false);
                var dati = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    Interfaccia = 2,          // WTD_UI_NONE: nessuna finestra né domanda a chi lavora
                    Revoca = 0,               // WTD_REVOKE_NONE: senza collegarsi a Internet a chiedere se il certificato è stato revocato
                    Tipo = 1,                 // WTD_CHOICE_FILE
                    File = ptrFl,
                    Flag = WTD_REVOCATION_CHECK_NONE,
                };
                var guid = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                // An hwnd of -1 (INVALID_HANDLE_VALUE) means there is no interactive user. Any
                // result other than 0 is a failure and is reported in hex.
                int r = WinVerifyTrust(new IntPtr(-1), guid, ref dati);
                if (r != 0) return "Windows dice 0x" + r.ToString("X8");
            }
            finally { Marshal.DestroyStructure(ptrFl, typeof(WINTRUST_FILE_INFO)); Marshal.FreeHGlobal(ptrFl); }
            // A trusted signature is not enough: the signer's subject must also contain
            // Firmatario, matched as a substring and ignoring case.
            try
            {
                string chi = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(percorso).Subject;
                if (chi.IndexOf(Firmatario, StringComparison.OrdinalIgnoreCase) < 0) return "firmato da " + chi;
            }
            catch (Exception e) { return "firma non leggibile: " + e.Message; }
            return null;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO { public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string Percorso; public IntPtr hFile; public IntPtr Soggetto; }

        const uint WTD_REVOCATION_CHECK_NONE = 1u << 4;
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order and sizes must match the native WINTRUST_DATA exactly, because the
            /// layout is sequential and cbStruct is taken from this struct.
            /// </summary>
            public uint cbStruct; public IntPtr Politica, Sip; public uint Interfaccia, Revoca, Tipo;
            public IntPtr File; public uint Stato; public IntPtr hStato, Url; public uint Flag, Contesto; public IntPtr Impostazioni;
        }

        // La chiave di disinstallazione di questa copia, cercata per cartella e nome del programma; null se non è installata.
        public static string Installazione()
        {
            // The trailing backslash is trimmed on both sides, so "C:\x\" equals "C:\x". Only HKCU
            // is searched, so an entry elsewhere yields null.
            string qui = Path.GetFullPath(Programma.Cartella).TrimEnd('\\');
            using (var radice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (radice == null) return null;
                foreach (var nome in radice.GetSubKeyNames())
                using (var k = radice.OpenSubKey(nome))
                {
                    string dove = k == null ? null : k.GetValue("InstallLocation") as string;
                    string etichetta = k == null ? null : k.GetValue("DisplayName") as string;
                    // DisplayName must match exactly, including case.
                    if (dove != null && etichetta == "GalreRio" && string.Equals(Path.GetFullPath(dove).TrimEnd('\\'), qui, StringComparison.OrdinalIgnoreCase))
                        return nome;
                }
            }
            return null;
        }

        // Controlla, scarica, installa. Restituisce true se il pacchetto è partito: da quel momento il
        // chiamante deve chiudersi.
        public static bool Esegui(string indirizzo, bool prova, Action<string> avvisa)
        {
            try
            {
                avvisa("Controllo sul sito obvolix.example...");
                var info = Leggi(indirizzo, prova);
                // Comparing as Version makes 1.10 newer than 1.9. An equal or older version stops
                // here.
                if (Normale(info.Versione) <= Mia) { avvisa("Hai già l'ultima versione (" + Breve(Mia) + ")."); return false; }
                string chiave = Installazione();
                // This check runs before the download, so a copy that can't be updated fetches
                // nothing.
                if (chiave == null) { avvisa("C'è la versione " + info.Versione + ", ma questa copia non è installata con l'installatore: scaricala da obvolix.example."); return false; }
                avvisa("Scarico la versione " + info.Versione + "...");
                string setup = Scarica(info);
                avvisa("Installo la versione " + info.Versione + ": GalreRio si chiude e riparte da solo.");
                Applica(setup, chiave);
                return true;
            }
            catch (Exception e) { avvisa("Aggiornamento non riuscito: " + e.Message); return false; }
        }

        // L'installatore riceve la chiave da aggiornare e il processo di cui aspettare la chiusura.
        public static void Applica(string setup, string chiave)
        {
            // Escaping the quotes keeps the key a single quoted argument.
            string chiaveSicura = chiave == null ? null : chiave.Replace("\"", "\\\"");
            // The current process id lets the installer wait for this process to exit before
            // replacing its files.
            var p = new System.Diagnostics.ProcessStartInfo(setup, "/aggiorna \"" + chiaveSicura + "\" /attendi " + System.Diagnostics.Process.GetCurrentProcess().Id);
            p.UseShellExecute = false;
            System.Diagnostics.Process.Start(p);
        }
    }
}
