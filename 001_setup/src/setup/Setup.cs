using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

// Installatore di GalreRio: un programmino da poco, a misura di utente.
//
// Si installa, e via con lo screenshot: niente libro dei comandi.
//
// Non chiede la password di amministratore: si installa nella tua cartella personale,
// aggiunge una voce al menu Start e all'avvio, e fa si' che il tasto Stampa non apra lo
// strumento di cattura di Windows. E' l'unica modifica al sistema, e si rimette a posto
// alla disinstallazione.
//
// Dopo l'installazione il programma si avvia da solo.
// Si disinstalla dalle Impostazioni di Windows.
internal static class Setup
{
    private const string Versione = "1.4";
    private const string Tastiera = @"Control Panel\Keyboard";
    private const string ValoreStampa = "PrintScreenKeyForSnippingEnabled";

    private static string cartella = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), @"Programs\GalreRio");
    private static string menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    private static string avvio = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    private static string chiave = "GalreRio";
    private static bool silenzioso;
    private static bool nonAvviare;
    private static bool tieniImpostazioni;
    // In aggiornamento puntiamo alla cartella della versione gia' installata, e aspettiamo
    // che il vecchio programma sia chiuso.
    private static bool aggiornamento;
    private static int attendi;

    // La chiave di disinstallazione nel registro: serve anche a ritrovare l'installazione
    // da un aggiornamento.
    private static string ChiaveDis
    {
        get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + chiave; }
    }

    [STAThread]
    private static int Main(string[] a)
    {
        Application.EnableVisualStyles();
        var disinstalla = false;
        for (var i = 0; i < a.Length; i++)
        {
            // Options are matched case-insensitively. An option that needs a value is ignored if
            // it comes last.
            var c = a[i].ToLowerInvariant();
            if (c == "/disinstalla") disinstalla = true;
            else if (c == "/silenzioso") silenzioso = true;
            else if (c == "/nonavviare") nonAvviare = true;
            else if (c == "/tieniimpostazioni") tieniImpostazioni = true;
            else if (c == "/cartella" && i + 1 < a.Length) cartella = a[++i];
            else if (c == "/menu" && i + 1 < a.Length) menu = a[++i];
            else if (c == "/avvio" && i + 1 < a.Length) avvio = a[++i];
            else if (c == "/chiave" && i + 1 < a.Length) chiave = a[++i];
            else if (c == "/attendi" && i + 1 < a.Length) int.TryParse(a[++i], out attendi);
            else if (c == "/aggiorna" && i + 1 < a.Length)
            {
                aggiornamento = true;
                // The key given here names the installation to update. A later /chiave would
                // replace it.
                chiave = a[++i];
            }
        }
        try
        {
            // This runs after argument parsing, so folder, menu and startup paths read from the
            // existing uninstall command replace both the defaults and any given on the command
            // line.
            if (aggiornamento) PrendiInstallazione();
            return disinstalla ? Disinstalla() : Installa();
        }
        catch (Exception e)
        {
            if (aggiornamento) Registro("ERRORE aggiornamento: " + e.Message);
            Dici((disinstalla ? "Disinstallazione" : "Installazione") + " non riuscita:\n" + e.Message,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Registro(string riga)
    {
        try
        {
            // The log lives in the install folder. Any failure is swallowed so that logging never
            // stops an install.
            File.AppendAllText(Path.Combine(cartella, "galrerio.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + riga + Environment.NewLine);
        }
        catch { }
    }

    private static void Dici(string testo, MessageBoxIcon icona)
    {
        if (silenzioso) Console.WriteLine(testo);
        else MessageBox.Show(testo, "GalreRio", MessageBoxButtons.OK, icona);
    }

    // Recupera dal registro dove si trova la versione installata: cartella, menu e avvio.
    // Poi aspetta che il vecchio programma si chiuda.
    private static void PrendiInstallazione()
    {
        // An update shows no dialogs: messages go to the console and errors to the log.
        silenzioso = true;
        using (var k = Registry.CurrentUser.OpenSubKey(ChiaveDis))
        {
            var comando = k == null ? null : k.GetValue("UninstallString") as string;
            if (comando == null)
                throw new Exception("installazione da aggiornare non trovata (" + chiave + ")");
            var p = Parti(comando);
            // Starts at 1 to skip the uninstaller's own path, which is the first piece.
            for (var i = 1; i < p.Length; i++)
            {
                var c = p[i].ToLowerInvariant();
                if (c == "/cartella" && i + 1 < p.Length) cartella = p[++i];
                else if (c == "/menu" && i + 1 < p.Length) menu = p[++i];
                else if (c == "/avvio" && i + 1 < p.Length) avvio = p[++i];
                else if (c == "/tieniimpostazioni") tieniImpostazioni = true;
            }
        }
        if (attendi > 0)
        {
            try
            {
                // If the process has already exited, GetProcessById throws and the catch moves on.
                // Otherwise the wait is capped at 15 seconds.
                var vecchio = Process.GetProcessById(attendi);
                vecchio.WaitForExit(15000);
            }
            catch { }
        }
    }

    // Spezza una riga di comando come fa Windows: i pezzi tra virgolette restano insieme.
    private static string[] Parti(string riga)
    {
        var r = new System.Collections.Generic.List<string>();
        var sb = new StringBuilder();
        var dentro = false;
        var iniziato = false;
        // Example: "C:\a b\Disinstalla.exe" /cartella "C:\c d" gives three pieces, C:\a
        // b\Disinstalla.exe, /cartella and C:\c d, with the quotes dropped. A bare "" still gives
        // an empty piece because it sets iniziato.
        foreach (var c in riga)
        {
            if (c == '"') { dentro = !dentro; iniziato = true; }
            else if (c == ' ' && !dentro)
            {
                if (iniziato) { r.Add(sb.ToString()); sb.Length = 0; iniziato = false; }
            }
            else { sb.Append(c); iniziato = true; }
        }
        if (iniziato) r.Add(sb.ToString());
        return r.ToArray();
    }

    // Aggiornare significa sostituire il programma in cartella: se e' aperto non si puo'.
    // Si chiudono solo le copie prese da questa cartella: quelle aperte altrove non ci
    // riguardano.
    private static void ChiudiProgramma()
    {
        foreach (var p in Process.GetProcessesByName("GalreRio"))
        {
            try
            {
                // Reading another process's main module can throw; such processes are skipped by
                // the catch.
                if (p.MainModule.FileName.StartsWith(cartella, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch { }
        }
    }

    // I file del programma sono incorporati in questo eseguibile: nessuna cartella accanto
    // da cui prenderli.
    private static void Estrai(string risorsa, string destinazione)
    {
        // The resource name must match the embedded resource name exactly, or null comes back.
        using (Stream f = Assembly.GetExecutingAssembly().GetManifestResourceStream(risorsa))
        {
            if (f == null) throw new Exception("Nell'installatore manca " + risorsa);
            using (var o = new FileStream(destinazione, FileMode.Create, FileAccess.Write))
                f.CopyTo(o);
        }
    }

    // Collegamento al programma nella cartella indicata (menu Start o avvio).
    private static void Collegamento(string dove, string exe, string argomenti)
    {
        Directory.CreateDirectory(dove);
        var tipo = Type.GetTypeFromProgID("WScript.Shell");
        var sh = Activator.CreateInstance(tipo);
        var scorci = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh,
            new object[] { Path.Combine(dove, "GalreRio.lnk") });
        var d = scorci.GetType();
        d.InvokeMember("TargetPath", BindingFlags.SetProperty, null, scorci, new object[] { exe });
        d.InvokeMember("Arguments", BindingFlags.SetProperty, null, scorci, new object[] { argomenti });
        d.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, scorci,
            new object[] { Path.GetDirectoryName(exe) });
        d.InvokeMember("IconLocation", BindingFlags.SetProperty, null, scorci,
            new object[] { exe + ",0" });
        d.InvokeMember("Description", BindingFlags.SetProperty, null, scorci,
            new object[] { "Screenshot con frecce, riquadri e scritte, subito negli appunti" });
        d.InvokeMember("Save", BindingFlags.InvokeMethod, null, scorci, null);
    }

    private static int Installa()
    {
        if (!silenzioso)
        {
            var r = MessageBox.Show("Installo GalreRio " + Versione + " su questo computer?\n\n" +
                "Screenshot con frecce, riquadri e scritte, subito pronti da incollare.\n" +
                "Si installa solo per te, senza password di amministratore.",
                "GalreRio", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Exit codes: 0 done, 1 error, 2 cancelled by the user.
            if (r != DialogResult.OK) return 2;
        }
        ChiudiProgramma();
        Directory.CreateDirectory(cartella);
        var exe = Path.Combine(cartella, "GalreRio.exe");
        Estrai("GalreRio.exe", exe);
        Estrai("LEGGIMI.txt", Path.Combine(cartella, "LEGGIMI.txt"));
        var disinstalla = Path.Combine(cartella, "Disinstalla.exe");
        // The installer copies itself as the uninstaller, so the UninstallString runs this same
        // code with /disinstalla.
        File.Copy(Application.ExecutablePath, disinstalla, true);
        // La cartella nasce da un download: va tolta la voce di sicurezza da ogni file.
        foreach (var f in Directory.GetFiles(cartella))
            try { File.Delete(f + ":Zone.Identifier"); } catch { }

        Collegamento(menu, exe, "");
        // In aggiornamento si tocca l'avvio solo se c'era: chi aveva scelto di non avviarsi
        // se lo tiene, come deve fare un programma a misura di persona.
        if (!aggiornamento || File.Exists(Path.Combine(avvio, "GalreRio.lnk")))
            Collegamento(avvio, exe, "");

        using (var k = Registry.CurrentUser.CreateSubKey(ChiaveDis))
        {
            // Il tasto Stampa di partenza va ricordato per ridarlo alla disinstallazione.
            if (k.GetValue("ZalreviaStampaPrima") == null)
            {
                object prima = null;
                using (var t = Registry.CurrentUser.OpenSubKey(Tastiera))
                    if (t != null) prima = t.GetValue(ValoreStampa);
                // "assente" records that the value did not exist, so uninstalling deletes it
                // instead of writing a number.
                k.SetValue("ZalreviaStampaPrima", prima == null ? "assente" : prima.ToString());
            }
            using (var t = Registry.CurrentUser.CreateSubKey(Tastiera))
                t.SetValue(ValoreStampa, 0, RegistryValueKind.DWord);

            // Every path is quoted so spaces survive. Parti reads this same string back during an
            // update.
            var comando = "\"" + disinstalla + "\" /disinstalla /cartella \"" + cartella +
                          "\" /menu \"" + menu + "\" /avvio \"" + avvio + "\" /chiave \"" + chiave + "\"";
            // The flag is carried in the command so that an update, which reads it back, keeps the
            // choice.
            if (tieniImpostazioni) comando += " /tieniimpostazioni";
            long bytes = 0;
            foreach (var f in Directory.GetFiles(cartella)) bytes += new FileInfo(f).Length;

            k.SetValue("DisplayName", "GalreRio");
            k.SetValue("DisplayVersion", Versione);
            k.SetValue("Publisher", "Studio Esempio");
            k.SetValue("DisplayIcon", exe + ",0");
            k.SetValue("InstallLocation", cartella);
            k.SetValue("URLInfoAbout", "https://www.studioesempio.example");
            k.SetValue("UninstallString", comando);
            // Same command as UninstallString, with the flag that suppresses dialogs.
            k.SetValue("QuietUninstallString", comando + " /silenzioso");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, rounded up: 1,500,000 bytes gives 1464.8, stored as
            // 1465.
            k.SetValue("EstimatedSize", (int)Math.Ceiling(bytes / 1024.0), RegistryValueKind.DWord);
        }
        if (aggiornamento) Registro("aggiornamento installato: versione " + Versione + " in " + cartella);
        if (!nonAvviare)
        {
            // Dopo un aggiornamento il programma lo sa dall'argomento --aggiornato.
            var avvia = new ProcessStartInfo(exe, aggiornamento ? "--aggiornato" : "");
            avvia.WorkingDirectory = cartella;
            avvia.UseShellExecute = true;
            Process.Start(avvia);
        }
        Dici("GalreRio è installato.\n\nPremi STAMPA (o Ctrl+Stampa), trascina sulla zona che ti serve, " +
             "aggiungi frecce, riquadri e scritte: l'immagine è già negli appunti, incollala con Ctrl+V.\n\n" +
             "Per cambiare i tasti o l'avvio automatico: tasto destro sull'icona vicino all'orologio > Impostazioni.\n\n" +
             "Si disinstalla da Impostazioni di Windows > App installate.", MessageBoxIcon.Information);
        return 0;
    }

    private static int Disinstalla()
    {
        if (!silenzioso && MessageBox.Show("Vuoi disinstallare GalreRio?", "GalreRio",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 2;
        ChiudiProgramma();
        foreach (var dove in new[] { menu, avvio })
        {
            var l = Path.Combine(dove, "GalreRio.lnk");
            // Shortcuts are deleted only if present, so a startup entry the user removed causes no
            // error.
            if (File.Exists(l)) File.Delete(l);
        }
        using (var k = Registry.CurrentUser.OpenSubKey(ChiaveDis))
        {
            var prima = k == null ? null : k.GetValue("ZalreviaStampaPrima") as string;
            using (var t = Registry.CurrentUser.CreateSubKey(Tastiera))
            {
                // Three cases: "assente" deletes the value, a number is written back, and anything
                // else (or no saved value) leaves the key as it is.
                if (prima == "assente") t.DeleteValue(ValoreStampa, false);
                else if (prima != null && int.TryParse(prima, out var n))
                    t.SetValue(ValoreStampa, n, RegistryValueKind.DWord);
            }
        }
        // The key is deleted only after the original Stampa value has been read from it. With
        // false, a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(ChiaveDis, false);
        if (!tieniImpostazioni)
        {
            var dati = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "GalreRio");
            try { if (Directory.Exists(dati)) Directory.Delete(dati, true); } catch { }
        }
        // Prima il messaggio: i due secondi di attesa di cmd partono quando stiamo per uscire.
        Dici("GalreRio è stato disinstallato.", MessageBoxIcon.Information);
        // Un programma non puo' cancellarsi mentre e' in esecuzione: la cartella si elimina
        // dopo, da fuori.
        var p = new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + cartella + "\"");
        p.WindowStyle = ProcessWindowStyle.Hidden;
        p.CreateNoWindow = true;
        p.UseShellExecute = false;
        // Lo stiamo eseguendo dalla cartella che il comando cancellerà: se cmd partisse con
        // quella come directory di lavoro la terrebbe occupata e rmdir non riuscirebbe.
        // La cartella di Windows non corre questo rischio.
        p.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A double quote would close the quoted path early and a percent sign could be expanded by
        // cmd, so with either character in the path the folder is simply not removed.
        if (cartella.IndexOfAny(new[] { '"', '%' }) < 0)
            Process.Start(p);
        return 0;
    }
}
