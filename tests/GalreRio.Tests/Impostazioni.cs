/*
 * Tests for the settings file: shortcuts written by Scrivi must read back with the same names and
 * actions, and a damaged file must yield the default list. FileProvvisorio points
 * Impostazioni.File_ at a path inside a new GUID-named temp folder, so the tests never touch real
 * settings.
 */
using System.Collections.Generic;
using System.IO;
using GalreRio;
using Xunit;

namespace GalreRio.Tests
{
    public class ProveImpostazioni
    {
        /// <summary>
        /// The folder is not created here. The first test calls Scrivi straight away, while the
        /// second creates the folder itself before writing its damaged file.
        /// </summary>
        internal static string FileProvvisorio()
        {
            string f = Path.Combine(Path.GetTempPath(), "galrerio-" + System.Guid.NewGuid(), "impostazioni.txt");
            Impostazioni.File_ = f;
            return f;
        }

        [Fact]
        public void LeScorciatoieScritteSiRileggonoUguali()
        {
            FileProvvisorio();
            Impostazioni.Scrivi(new List<Scorciatoia> {
                new Scorciatoia(Scorciatoia.CTRL | Scorciatoia.ALT, 0x4B, Azione.Finestra),
                new Scorciatoia(0, Scorciatoia.AVANTI, Azione.Schermo) });
            var l = Impostazioni.Leggi();
            Assert.Equal(2, l.Count);
            Assert.Equal("Ctrl+Alt+K", l[0].Nome());
            Assert.Equal(Azione.Finestra, l[0].Cosa);
            Assert.Equal("Tasto mouse avanti", l[1].Nome());
            Assert.Equal(Azione.Schermo, l[1].Cosa);
        }

        [Fact]
        public void UnFileRovinatoDaLePredefinite()
        {
            string f = FileProvvisorio();
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // One line looks well formed and the other has a non-numeric first field. The expected
            // result is exactly the two default names in that order, with nothing taken from the
            // file.
            File.WriteAllText(f, "tasto=2,44,Zona\ntasto=x,44,Nessuna\n");
            var l = Impostazioni.Leggi();
            Assert.Equal(new[] { "Stampa", "Ctrl+Stampa" }, l.ConvertAll(s => s.Nome()).ToArray());
        }
    }
}
