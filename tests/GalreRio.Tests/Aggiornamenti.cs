/*
 * Tests for the update check and the uninstaller, both driven as the real program would drive
 * them. The first test writes small version files of key=value lines (versione, file, sha256) into
 * a temp folder and passes their file URIs to Aggiornamenti.Esegui. It checks the last message
 * reported for each case that must stop. Midway it creates an uninstall registry entry so the
 * later cases get past the installer check. The second test calls the non-public Setup.Main by
 * reflection against fake folders, checks what is removed, restored or kept, and finally restores
 * XDG_CONFIG_HOME and deletes its registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using GalreRio;
using Microsoft.Win32;
using Xunit;

namespace GalreRio.Tests
{
    public class ProveAggiornamenti
    {
        /// <summary>
        /// The path under HKCU where throwaway uninstall entries are made; a GUID is added to each
        /// key name so runs never share an entry.
        /// </summary>
        const string Disinstallazioni = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Writes the text to a file named nome, runs Esegui on that file's URI with true as the
        /// second argument, and collects every message through the callback. Every case here is
        /// expected to stop, so a true result fails at once; only the last message is returned.
        /// </summary>
        static string Esito(string cartella, string nome, string testo)
        {
            string f = Path.Combine(cartella, nome);
            File.WriteAllText(f, testo);
            var detto = new List<string>();
            Assert.False(Aggiornamenti.Esegui(new Uri(f).AbsoluteUri, true, detto.Add));
            return detto.Last();
        }

        [Fact]
        public void OgniAggiornamentoSbagliatoSiFerma()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galrerio-agg-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // The Setup assembly itself is the file offered for download: its own file URI and its
            // real SHA-256 give a hash that matches.
            string setup = typeof(global::Setup).Assembly.Location, url = new Uri(setup).AbsoluteUri, sha;
            // BitConverter gives "AB-CD-…", so removing the dashes leaves plain uppercase hex, the
            // form written after sha256=.
            using (var s = File.OpenRead(setup)) sha = BitConverter.ToString(SHA256.Create().ComputeHash(s)).Replace("-", "");
            // The trailing separator matters because the same string is later stored as
            // InstallLocation in the registry entry.
            Programma.Cartella = dir + Path.DirectorySeparatorChar;

            // A version file announcing 1.4 gives the "already the latest version" message, even
            // though its file and hash are both valid.
            Assert.Equal("Hai già l'ultima versione (1.4).", Esito(dir, "a.txt", "versione=1.4\nfile=" + url + "\nsha256=" + sha));
            // Without a sha256 line the file counts as incomplete.
            Assert.EndsWith("il file della versione sul sito è incompleto", Esito(dir, "b.txt", "versione=1.5\nfile=" + url));
            // The hash is valid here, so the only problem left is the host, and the rejected URL
            // is quoted at the end of the message.
            Assert.EndsWith("non è su obvolix.example: https://altro.example/s.exe", Esito(dir, "c.txt", "versione=1.5\nfile=https://altro.example/s.exe\nsha256=" + sha));
            // At this point there is no uninstall entry pointing at Programma.Cartella, so the
            // update stops before any download.
            Assert.Contains("non è installata con l'installatore", Esito(dir, "d.txt", "versione=1.5\nfile=" + url + "\nsha256=" + sha));

            string chiave = "GalreRio-prova-" + Guid.NewGuid();
            // With DisplayName and InstallLocation matching Programma.Cartella, the remaining
            // cases pass the installer check and reach the hash and signature steps.
            using (var k = Registry.CurrentUser.CreateSubKey(Disinstallazioni + chiave))
            {
                k.SetValue("DisplayName", "GalreRio");
                k.SetValue("InstallLocation", Programma.Cartella);
            }
            try
            {
                // sha256=00 cannot equal the computed hash, so the check stops on the fingerprint
                // mismatch.
                Assert.EndsWith("non corrisponde all'impronta pubblicata sul sito", Esito(dir, "e.txt", "versione=1.5\nfile=" + url + "\nsha256=00"));
                // Counts the setup copies already in the temp folder. The signature case must not
                // leave a new one behind.
                int prima = Directory.GetFiles(Path.GetTempPath(), "GalreRio-Setup-1.5-*").Length;
                Assert.EndsWith("non ha la firma di ObvoLix (Windows dice 0x800B0100)", Esito(dir, "f.txt", "versione=1.5\nfile=" + url + "\nsha256=" + sha));
                // The same count afterwards shows that the copy rejected for its signature was
                // removed from the temp folder.
                Assert.Equal(prima, Directory.GetFiles(Path.GetTempPath(), "GalreRio-Setup-1.5-*").Length);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Disinstallazioni + chiave, false); }
        }

        /// <summary>
        /// Builds the silent uninstall command line, appends any extra switches, invokes the static
        /// non-public Main through reflection and requires exit code 0.
        /// </summary>
        static void Disinstalla(string cartella, string menu, string avvio, string chiave, params string[] altro)
        {
            var a = new[] { "/disinstalla", "/silenzioso", "/cartella", cartella, "/menu", menu, "/avvio", avvio, "/chiave", chiave }.Concat(altro).ToArray();
            Assert.Equal(0, typeof(global::Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { a }));
        }

        [Fact]
        public void LaDisinstallazioneTogliePoiRimetteEPulisce()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galrerio-dis-" + Guid.NewGuid());
            // A fake installation: a program folder, Start menu and startup folders each with a
            // shortcut, and a settings folder at dati/GalreRio, each holding a placeholder file.
            string prog = Path.Combine(dir, "prog"), menu = Path.Combine(dir, "menu"), avvio = Path.Combine(dir, "avvio"), dati = Path.Combine(dir, "dati", "GalreRio");
            foreach (var d in new[] { prog, menu, avvio, dati }) Directory.CreateDirectory(d);
            foreach (var f in new[] { Path.Combine(prog, "GalreRio.exe"), Path.Combine(menu, "GalreRio.lnk"), Path.Combine(avvio, "GalreRio.lnk"), Path.Combine(dati, "impostazioni.txt") })
                File.WriteAllText(f, "x");
            string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // With XDG_CONFIG_HOME pointing at dir/dati, the settings folder the uninstaller
            // removes is the one under this test's folder. The previous value is saved in xdg for
            // the finally block.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "dati"));
            string chiave = "GalreRio-prova-" + Guid.NewGuid();
            try
            {
                // The uninstall entry records "1" as the earlier PrintScreen value while the
                // current value is set to 0, so the assertion below shows the uninstaller restored
                // it.
                using (var k = Registry.CurrentUser.CreateSubKey(Disinstallazioni + chiave)) k.SetValue("ZalreviaStampaPrima", "1");
                using (var t = Registry.CurrentUser.CreateSubKey(@"Control Panel\Keyboard")) t.SetValue("PrintScreenKeyForSnippingEnabled", 0, RegistryValueKind.DWord);
                Disinstalla(prog, menu, avvio, chiave);
                Assert.False(File.Exists(Path.Combine(menu, "GalreRio.lnk")) || File.Exists(Path.Combine(avvio, "GalreRio.lnk")));
                using (var t = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard")) Assert.Equal(1, t.GetValue("PrintScreenKeyForSnippingEnabled"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Disinstallazioni + chiave));
                Assert.False(Directory.Exists(dati));
                // The program folder is still there when Main returns and goes away afterwards. It
                // is polled up to 50 × 100 ms, about 5 seconds.
                Assert.True(Directory.Exists(prog));
                for (int i = 0; i < 50 && Directory.Exists(prog); i++) System.Threading.Thread.Sleep(100);
                Assert.False(Directory.Exists(prog));

                // Chi tiene le impostazioni le ritrova; "assente" toglie il valore di Stampa.
                Directory.CreateDirectory(dati);
                // The first run deleted the key, so it is created again before the second
                // uninstall.
                using (var k = Registry.CurrentUser.CreateSubKey(Disinstallazioni + chiave)) k.SetValue("ZalreviaStampaPrima", "assente");
                Disinstalla(prog, menu, avvio, chiave, "/tieniimpostazioni");
                Assert.True(Directory.Exists(dati));
                using (var t = Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard")) Assert.Null(t.GetValue("PrintScreenKeyForSnippingEnabled"));

                // Senza /silenzioso, chi legge con calma l'ultimo messaggio: la cartella si toglie solo dopo.
                string prog2 = Path.Combine(dir, "prog2");
                Directory.CreateDirectory(prog2);
                // The static field is forced to false so this run shows its dialogs; the command
                // line below also leaves out /silenzioso.
                typeof(global::Setup).GetField("silenzioso", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Form primo = null; int attesa = 0; bool cera = false;
                // A WinForms timer ticks every 100 ms while Main runs its modal dialogs. The first
                // modal form gets Yes. Any later one is left open for 30 ticks, about 3 seconds,
                // then the timer records whether prog2 still exists and closes it with OK.
                using (var t = new Timer { Interval = 100 })
                {
                    t.Tick += (s, e) =>
                    {
                        var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                        if (f == null) return;
                        if (primo == null) { primo = f; f.DialogResult = DialogResult.Yes; }
                        else if (f != primo && ++attesa == 30) { cera = Directory.Exists(prog2); f.DialogResult = DialogResult.OK; }
                    };
                    t.Start();
                    Assert.Equal(0, typeof(global::Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
                        new object[] { new[] { "/disinstalla", "/cartella", prog2, "/menu", menu, "/avvio", avvio, "/chiave", chiave } }));
                }
                // cera true means the folder still existed while the last message was open.
                Assert.True(cera);
                for (int i = 0; i < 50 && Directory.Exists(prog2); i++) System.Threading.Thread.Sleep(100);
                Assert.False(Directory.Exists(prog2));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                Registry.CurrentUser.DeleteSubKeyTree(Disinstallazioni + chiave, false);
            }
        }
    }
}
