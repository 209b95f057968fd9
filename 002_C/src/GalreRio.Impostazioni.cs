/*
 * Loads and saves the shortcut list as a text file in the user's roaming application data folder,
 * one "tasto=" line per shortcut holding the modifiers, the key code and the action name.
 * Predefinite supplies Print Screen and Ctrl+Print Screen, and is used when the file is missing or
 * any line fails to parse. Scrivi writes the same format that Leggi reads.
 */
using System;
using System.Collections.Generic;

namespace GalreRio
{
    static class Impostazioni
    {
        public static List<Scorciatoia> Predefinite()
        {
            return new List<Scorciatoia> {
                new Scorciatoia(0, 0x2C, Azione.Zona),          // Stampa
                new Scorciatoia(Scorciatoia.CTRL, 0x2C, Azione.Zona) }; // Ctrl+Stampa
        }

        public static List<Scorciatoia> Leggi()
        {
            try
            {
                // Only a missing file yields the defaults. An existing file with no valid lines
                // yields an empty list.
                if (!System.IO.File.Exists(File_)) return Predefinite();
                var l = new List<Scorciatoia>();
                foreach (var riga in System.IO.File.ReadAllLines(File_))
                {
                    if (!riga.StartsWith("tasto=")) continue;
                    string dati = riga.Substring(6);
                    // Drops the key name that Scrivi appends after '#'. For example, "2,44,Zona
                    // # Ctrl+Stampa" becomes "2,44,Zona    ", which splits into 2, 44 and Zona.
                    int c = dati.IndexOf('#'); if (c >= 0) dati = dati.Substring(0, c);
                    var p = dati.Split(',');
                    // Lines with fewer than three fields are skipped. A bad number or action name
                    // throws instead, which discards the whole file in favour of the defaults.
                    if (p.Length < 3) continue;
                    // The action name is matched ignoring case.
                    var cosa = (Azione)Enum.Parse(typeof(Azione), p[2].Trim(), true);
                    l.Add(new Scorciatoia(uint.Parse(p[0].Trim()), uint.Parse(p[1].Trim()), cosa));
                }
                return l;
            }
            catch (Exception e) { Programma.Registro("ERRORE lettura impostazioni: " + e.Message); return Predefinite(); }
        }

        public static void Scrivi(List<Scorciatoia> l)
        {
            // Creates the GalreRio folder first, because WriteAllLines needs it to exist.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File_));
            var righe = new List<string>();
            righe.Add("# GalreRio - scorciatoie: tasto=modificatori,codice tasto,azione (Zona, Schermo, Finestra)");
            foreach (var s in l) righe.Add("tasto=" + s.Mod + "," + s.Tasto + "," + s.Cosa + "    # " + s.Nome());
            System.IO.File.WriteAllLines(File_, righe.ToArray());
        }

        public static string File_ = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalreRio\\impostazioni.txt");
    }
}
