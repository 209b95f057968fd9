/*
 * Runs a settings window that edits a copy of the resident's shortcuts, sets whether the program
 * starts with the computer, and starts update checks. The constructor copies `res.Tasti` into
 * `lista`. Add, Remove and Defaults change only that copy, and `Riempi` rebuilds the grid from it.
 * The resident keeps its old shortcuts until `Salva` writes autostart, saves the list and hands it
 * to `res.Registra`. Annulla just closes, so unsaved edits are discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalreRio {
    class FinestraImpostazioni : FinestraScalabile {
        Residente res;
        CheckBox avvio;
        ListView elenco;
        /// <summary>
        /// Working copy of the shortcuts; row i of `elenco` always shows `lista[i]`, because
        /// `Riempi` adds rows in list order.
        /// </summary>
        List<Scorciatoia> lista;
        Label statoAgg;
        public string StatoAggiornamentiPerProva { get { return statoAgg.Text; } }

        public FinestraImpostazioni(Residente res) : base(560, 474) {
            this.res = res;
            Text = "GalreRio - Impostazioni"; Icon = Icona.Crea();
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;

            lista = new List<Scorciatoia>();
            // Each entry is rebuilt as a new `Scorciatoia`, so edits here do not alter the objects
            // held in `res.Tasti`.
            foreach (var s in res.Tasti) lista.Add(new Scorciatoia(s.Mod, s.Tasto, s.Cosa));

            { var gAvvio = new Label { Text = "Avvio" }; Posa(gAvvio, 20, 14, 500, 24, 11f, FontStyle.Bold); }
            avvio = new CheckBox();
            avvio.Text = "Avvia GalreRio all'accensione del computer";
            Posa(avvio, 22, 40, 500, 26);
            // The checkbox starts from the current autostart state, not from any saved setting.
            avvio.Checked = AvvioAutomatico.Attivo();

            { var gSco = new Label { Text = "Scorciatoie da tastiera" }; Posa(gSco, 20, 80, 500, 24, 11f, FontStyle.Bold); }

            elenco = new ListView();
            elenco.View = View.Details; elenco.FullRowSelect = true; elenco.HideSelection = false;
            elenco.MultiSelect = false; elenco.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // The columns must exist before `Posa`, because `Posa` records their widths at that
            // moment for later rescaling.
            elenco.Columns.Add("Tasti", 195); elenco.Columns.Add("Cosa fa", 180);
            Posa(elenco, 22, 108, 380, 200);

            var aggiungi = Pulsante("Aggiungi...", 414, 108); aggiungi.Click += (s, e) => Aggiungi();
            // With `MultiSelect` off, at most one row is selected, and its index is also its
            // position in `lista`.
            var rimuovi = Pulsante("Rimuovi", 414, 146); rimuovi.Click += (s, e) => { if (elenco.SelectedIndices.Count > 0) { lista.RemoveAt(elenco.SelectedIndices[0]); Riempi(); } };
            // This replaces the whole copy with the defaults; nothing is registered or saved until
            // Salva.
            var pred = Pulsante("Predefinite", 414, 184); pred.Click += (s, e) => { lista = Impostazioni.Predefinite(); Riempi(); };

            { var guida = new Label { ForeColor = Color.DimGray, Text = "Un clic sull'icona vicino all'orologio fa sempre la cattura." + Environment.NewLine + "Per riaprire questa finestra: GalreRio dal menu Start." };
              Posa(guida, 22, 314, 520, 52); }

            var cerca = new Button(); cerca.Text = "Cerca aggiornamenti"; cerca.FlatStyle = FlatStyle.System;
            Posa(cerca, 22, 372, 180, 32);
            statoAgg = new Label();
            statoAgg.ForeColor = Color.DimGray;
            statoAgg.TextAlign = ContentAlignment.MiddleLeft;
            statoAgg.Text = "Versione " + Aggiornamenti.Breve(Aggiornamenti.Mia);
            Posa(statoAgg, 212, 366, 330, 44, 9f);
            // The button stays disabled while the check runs. It is enabled again only by a status
            // text that does not start with one of the in-progress prefixes, so progress messages
            // keep it off. The `IsDisposed` checks cover status texts that arrive after the window
            // has closed.
            cerca.Click += (s, e) => { cerca.Enabled = false;
                res.CercaAggiornamenti(t => { if (!statoAgg.IsDisposed) statoAgg.Text = t;
                    if (!cerca.IsDisposed && !t.StartsWith("Controllo") && !t.StartsWith("Scarico") && !t.StartsWith("Installo")) cerca.Enabled = true; }); };

            var salva = Pulsante("Salva", 340, 428); salva.Click += (s, e) => Salva();
            var annulla = Pulsante("Annulla", 454, 428); annulla.Click += (s, e) => Close();

            // Enter triggers Salva and Esc triggers Annulla.
            AcceptButton = salva; CancelButton = annulla;
            Riempi();
            CentraSulMonitor();
        }

        Button Pulsante(string testo, int x, int y) {
            var b = new Button { Text = testo, FlatStyle = FlatStyle.System };
            return Posa(b, x, y, 106, 32);
        }

        /// <summary>
        /// Clears the grid and rebuilds it from `lista`, so grid indices and list indices stay
        /// aligned after every change.
        /// </summary>
        void Riempi() {
            elenco.Items.Clear();
            foreach (var s in lista) elenco.Items.Add(new ListViewItem(new string[] { s.Nome(), Scorciatoia.NomeAzione(s.Cosa) }));
        }

        /// <summary>
        /// Suspends the resident's hotkeys and mouse hook while the key dialog is open. Afterwards
        /// the `finally` re-registers `res.Tasti`, not `lista`, so unsaved additions do not become
        /// active, and the old shortcuts return even if the dialog throws.
        /// </summary>
        void Aggiungi() {
            res.Sospendi();
            try {
                using (var d = new DialogoTasto(lista)) {
                    if (d.ShowDialog(this) == DialogResult.OK && d.Scelta != null) { lista.Add(d.Scelta); Riempi(); }
                }
            } finally { res.Registra(res.Tasti); }
        }

        /// <summary>
        /// Order: autostart, then the file, then live registration. If some shortcuts could not be
        /// registered, the settings are still saved, a warning lists them, and the window stays
        /// open so the user can change them. Any exception is logged and shown, and the window also
        /// stays open.
        /// </summary>
        void Salva() {
            try {
                AvvioAutomatico.Imposta(avvio.Checked);
                Impostazioni.Scrivi(lista);
                var ko = res.Registra(lista);
                Programma.Registro("impostazioni salvate: avvio " + (avvio.Checked ? "si" : "no") + ", " + lista.Count + " scorciatoie");
                if (ko.Count > 0) {
                    MessageBox.Show(this, "Salvato, ma queste scorciatoie sono già usate da un altro programma e non funzioneranno:\n\n" + string.Join("\n", ko.ToArray()) + "\n\nChiudi l'altro programma o scegline un'altra.", "GalreRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Close();
            } catch (Exception ex) {
                Programma.Registro("ERRORE salvataggio impostazioni: " + ex);
                MessageBox.Show(this, "Non sono riuscita a salvare: " + ex.Message, "GalreRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
