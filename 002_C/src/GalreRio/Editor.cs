using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GalreRio {
  // La finestra dell'editor: sullo screenshot si mettono FRECCE, RIQUADRI, SCRITTE e FOTO,
  // e ogni modifica si copia subito negli appunti.
  //   * Foto: Ctrl+V, il pulsante o il trascinamento le aggiungono; si spostano col mouse,
  //     la misura si tira dagli angoli (Maiusc per cambiare le proporzioni) o con la
  //     rotella, Canc le toglie, Invio le fissa.
  class Editor : Form {
    const int MisuraMinima = 16;   // la misura minima della foto, in pixel della schermata
    readonly Bitmap fondo;      // a dimensione piena della schermata
    readonly List<Oggetto> oggetti = new List<Oggetto>();
    Tipo strumento = Tipo.Freccia;
    bool modoSposta;
    Color colore = Color.FromArgb(230, 30, 40);
    float scala = 1f;           // fattore di disegno: pixel dello schermo per pixel reale
                                 // dell'immagine
    Tela tela;
    Panel area;
    Label stato;
    TextBox scrivi;             // la casella dove si battono le scritte
    Point puntoTesto;
    Oggetto nuovo, preso, scelta;   // preso: l'oggetto che si sta spostando. scelta: la foto
                                     // alla quale si guardano le maniglie, senza spostarla
    Point ultimo;               // l'ultimo punto, per lo spostamento
    int angolo = -1;            // l'angolo della foto che si sta tirando, o -1
    Rectangle rInizio;          // la misura della foto all'inizio del ritocco
    readonly Dictionary<string, Button> pulsanti = new Dictionary<string, Button>();
    readonly List<Button> colori = new List<Button>();
    public bool MaiuscPerProva;   // per i test: come se Maiusc fosse tenuto premuto
    static Bitmap negliAppunti;   // la copia data agli appunti, che la tengono fino alla copia dopo

    public Editor(Bitmap img) {
      fondo = img;
      Text = "GalreRio  -  l'immagine è già copiata: Ctrl+V dove ti serve";
      Icon = Icona.Crea();
      KeyPreview = true;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.FromArgb(40, 42, 46);
      AllowDrop = true;

      var sc = Screen.FromPoint(Cursor.Position).WorkingArea;
      // Lo spazio che resta per la tela: se l'immagine non entra nello schermo, insieme
      // alla barra degli strumenti e a quella di stato, si rimpicciolisce.
      float maxL = sc.Width - 80, maxH = sc.Height - 170;
      // Never over 1, so small screenshots are not enlarged. With a 1920 × 1040 working area and a
      // 2560 × 1440 image, 1840 / 2560 = 0.72 and 870 / 1440 = 0.60, so scala is 0.60.
      scala = Math.Min(1f, Math.Min(maxL / img.Width, maxH / img.Height));

      var barra = new FlowLayoutPanel {
        Dock = DockStyle.Top, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
        Padding = new Padding(8), BackColor = Color.FromArgb(28, 30, 33)
      };
      barra.Controls.Add(Pulsante("Freccia", "➜  Freccia", delegate { Scegli(Tipo.Freccia, false); }));
      barra.Controls.Add(Pulsante("Riquadro", "▢  Riquadro", delegate { Scegli(Tipo.Riquadro, false); }));
      barra.Controls.Add(Pulsante("Testo", "T  Scritta", delegate { Scegli(Tipo.Testo, false); }));
      // Sposta keeps the current tool and only sets modoSposta.
      barra.Controls.Add(Pulsante("Sposta", "✋  Sposta", delegate { Scegli(strumento, true); }));
      barra.Controls.Add(Spazio());
      Color[] cols = { Color.FromArgb(230, 30, 40), Color.FromArgb(255, 200, 0),
        Color.FromArgb(20, 170, 60), Color.FromArgb(30, 110, 230),
        Color.Black, Color.White };
      foreach (var cc in cols) {
        var b = new Button {
          Width = 34, Height = 34, FlatStyle = FlatStyle.Flat,
          BackColor = cc, Margin = new Padding(3),
          FlatAppearance = { BorderColor = Color.Gray, BorderSize = 2 }
        };
        // Each button keeps its own colour, because foreach gives every delegate a fresh cc.
        b.Click += delegate { colore = cc; AggiornaPulsanti(); };
        colori.Add(b);
        barra.Controls.Add(b);
      }
      barra.Controls.Add(Spazio());
      barra.Controls.Add(Pulsante("Foto", "🖼  Aggiungi foto", delegate { AggiungiFoto(); }));
      barra.Controls.Add(Pulsante("Salva", "💾  Salva", delegate { SalvaFile(); }));
      barra.Controls.Add(Pulsante("Annulla", "↶  Annulla", delegate { Annulla(); }));
      barra.Controls.Add(Pulsante("Fatto", "✓  Fatto", delegate { Close(); }));
      pulsanti["Fatto"].BackColor = Color.FromArgb(20, 140, 70);

      // La barra di stato in basso: alta quanto serve al suo carattere, almeno 30 pixel.
      stato = new Label {
        Dock = DockStyle.Bottom, Height = 30,
        ForeColor = Color.White, BackColor = Color.FromArgb(20, 140, 70),
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleCenter
      };
      // Font.GetHeight is in pixels, and the extra 12 leaves room above and below.
      stato.Height = Math.Max(30, (int)Math.Ceiling(stato.Font.GetHeight()) + 12);
      area = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
      tela = new Tela {
        Size = new Size((int)(img.Width * scala), (int)(img.Height * scala)),
        Location = new Point(20, 20)
      };
      tela.Paint += DisegnaTela;
      tela.MouseDown += Giu;
      tela.MouseMove += Muovi;
      tela.MouseUp += Su;
      tela.MouseWheel += Rotella;
      area.Controls.Add(tela);
      Controls.Add(area);
      Controls.Add(barra);
      Controls.Add(stato);

      // At least 1340 pixels wide and never larger than the working area, then centred in it.
      int w = Math.Max(tela.Width + 60, 1340);
      int h = tela.Height + 58 + stato.Height + 100;
      w = Math.Min(w, sc.Width);
      h = Math.Min(h, sc.Height);
      Bounds = new Rectangle(sc.Left + (sc.Width - w) / 2, sc.Top + (sc.Height - h) / 2, w, h);
      // Quando si cambia misura alla finestra, la tela si rimette al centro (se entra).
      area.Resize += delegate { Centra(); };
      // Le foto o i file si possono anche trascinare nella finestra.
      DragEnter += delegate(object s, DragEventArgs e) {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Bitmap)) {
          e.Effect = DragDropEffects.Copy;
        }
      };
      DragDrop += delegate(object s, DragEventArgs e) { InserisciDaDati(e.Data); };
      AggiornaPulsanti();
      // Copies at once, so the image is in the clipboard before anything is drawn.
      Copia("Copiata: incollala con Ctrl+V dove ti serve");
    }

    // Per i test: si aggiungono oggetti già pronti.
    public void PerProva(List<Oggetto> l) {
      oggetti.AddRange(l);
      tela.Invalidate();
    }
    // Per i test: la tela, la sua scala, la foto scelta e il messaggio di stato.
    public Tela TelaPerProva { get { return tela; } }
    public float ScalaPerProva { get { return scala; } }
    public Oggetto SceltaPerProva { get { return scelta; } }
    public string StatoPerProva { get { return stato.Text; } }
    public void InserisciFilePerProva(string f) { InserisciFile(f); }

    Control Spazio() {
      return new Panel { Width = 14, Height = 30 };
    }

    Button Pulsante(string chiave, string testo, EventHandler clic) {
      var b = new Button {
        Text = testo, AutoSize = true, Height = 38,
        MinimumSize = new Size(0, 38), Padding = new Padding(6, 0, 6, 0),
        FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
        BackColor = Color.FromArgb(60, 63, 70),
        FlatAppearance = { BorderSize = 0 },
        Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        Margin = new Padding(3, 1, 3, 1)
      };
      b.Click += clic;
      b.TabStop = false;
      pulsanti[chiave] = b;
      return b;
    }

    // La tela al centro dell'area se c'è spazio, altrimenti a 20 pixel dall'orlo;
    // anche quando la finestra si apre.
    void Centra() {
      // AutoScrollPosition is zero or negative once the panel scrolls, so adding it places the
      // canvas in scrolled coordinates.
      int x = Math.Max(20, (area.ClientSize.Width - tela.Width) / 2);
      int y = Math.Max(20, (area.ClientSize.Height - tela.Height) / 2);
      tela.Location = new Point(x + area.AutoScrollPosition.X, y + area.AutoScrollPosition.Y);
    }
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      Centra();
    }

    /// <summary>
    /// Any open text is kept before the tool changes.
    /// </summary>
    void Scegli(Tipo t, bool sposta) {
      ChiudiTesto(true);
      strumento = t;
      modoSposta = sposta;
      AggiornaPulsanti();
    }

    void AggiornaPulsanti() {
      string a = modoSposta ? "Sposta" : strumento.ToString();
      foreach (string chiave in new[] { "Freccia", "Riquadro", "Testo", "Sposta" }) {
        pulsanti[chiave].BackColor = chiave == a ? Color.FromArgb(0, 120, 215)
                                                 : Color.FromArgb(60, 63, 70);
      }
      foreach (Button b in colori) {
        b.FlatAppearance.BorderColor = b.BackColor == colore ? Color.White : Color.FromArgb(90, 90, 90);
      }
      foreach (Button b in colori) {
        b.FlatAppearance.BorderSize = b.BackColor == colore ? 4 : 2;
      }
      tela.Cursor = CursoreStrumento();
    }

    Cursor CursoreStrumento() {
      return modoSposta ? Cursors.SizeAll : (strumento == Tipo.Testo ? Cursors.IBeam : Cursors.Cross);
    }

    // Metà del lato dei quadratini sugli angoli della foto scelta, in pixel dell'immagine.
    float MezzaManiglia { get { return 7f / scala; } }

    // Gli angoli del rettangolo nell'ordine alto-sinistra, alto-destra, basso-destra,
    // basso-sinistra.
    static Point[] Angoli(Rectangle r) {
      return new[] {
        new Point(r.Left, r.Top), new Point(r.Right, r.Top),
        new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom)
      };
    }
    int AngoloSotto(Point m) {
      if (scelta == null) { return -1; }
      // With the factor 1.6, a corner catches the mouse within 11.2 screen pixels on each axis.
      float d = MezzaManiglia * 1.6f;    // un po' di tolleranza in più per prenderle
      Point[] p = Angoli(scelta.R);
      for (int i = 0; i < 4; i++) {
        if (Math.Abs(m.X - p[i].X) <= d && Math.Abs(m.Y - p[i].Y) <= d) { return i; }
      }
      return -1;
    }

    // La nuova misura tirando dall'angolo: l'angolo opposto resta fisso. Senza libero si
    // mantiene la proporzione iniziale (il movimento proiettato sulla diagonale), con
    // libero ogni misura va per conto suo. Almeno MisuraMinima pixel in entrambe le misure.
    static Rectangle Ridimensiona(Rectangle r0, int angolo, Point m, bool libero) {
      // Corner indexes follow Angoli: 0 and 3 are on the left, 0 and 1 on top. The opposite corner
      // is the anchor.
      bool aSinistra = (angolo == 0 || angolo == 3);  // il rettangolo si allarga verso sinistra
      bool inAlto = (angolo == 0 || angolo == 1);     // verso l'alto
      int x0 = aSinistra ? r0.Right : r0.Left;        // l'angolo opposto: resta dov'è
      int y0 = inAlto ? r0.Bottom : r0.Top;
      float dx = aSinistra ? (x0 - m.X) : (m.X - x0); // quant'è avanzato nella direzione
      float dy = inAlto ? (y0 - m.Y) : (m.Y - y0);    // di allargamento della figura
      float w, h;
      if (libero) {
        w = Math.Max(MisuraMinima, dx);
        h = Math.Max(MisuraMinima, dy);
      } else {
        // The drag is projected onto the diagonal of the starting rectangle: f = (dx·W + dy·H) /
        // (W² + H²). Starting from 100 × 50 and reaching dx 200, dy 100 gives f = 25000 / 12500 =
        // 2, so 200 × 100.
        float f = (dx * r0.Width + dy * r0.Height)
          / ((float)r0.Width * r0.Width + (float)r0.Height * r0.Height);
        // The smaller side never goes under MisuraMinima: for 100 × 50 the least f is 16 / 50 =
        // 0.32, giving 32 × 16. A drag past the fixed corner gives a negative f, which this floor
        // also catches.
        f = Math.Max(f, MisuraMinima / (float)Math.Min(r0.Width, r0.Height));
        w = r0.Width * f;
        h = r0.Height * f;
      }
      int W = (int)Math.Round(w), H = (int)Math.Round(h);
      // The rectangle is rebuilt from the fixed corner, so dragging a left or top handle moves X
      // or Y while the far edge stays put.
      return new Rectangle(aSinistra ? x0 - W : x0, inAlto ? y0 - H : y0, W, H);
    }

    void DisegnaManiglie(Graphics g) {
      // Handles are drawn only for a photo still in the list.
      if (scelta == null || !oggetti.Contains(scelta)) { return; }
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The width is divided by scala because the transform scales it back, so the outline stays
      // 1.5 screen pixels.
      float sp = 1.5f / scala;
      float m = MezzaManiglia;
      using (var pen = new Pen(Color.FromArgb(0, 120, 215), sp)) {
        pen.DashStyle = DashStyle.Dash;
        g.DrawRectangle(pen, scelta.R);
        using (var bordo = new Pen(Color.FromArgb(0, 120, 215), sp)) {
          foreach (Point d in Angoli(scelta.R)) {
            g.FillRectangle(Brushes.White, d.X - m, d.Y - m, 2 * m, 2 * m);
            g.DrawRectangle(bordo, d.X - m, d.Y - m, 2 * m, 2 * m);
          }
        }
      }
    }

    // La foto scelta, con le maniglie, o nessuna.
    void Scegli(Oggetto o) {
      if (scelta != o) {
        scelta = o;
        tela.Invalidate();
      }
    }

    Point Modello(Point p) {
      // Screen to image pixels: at scala 0.5, the screen point 100, 40 is 200, 80.
      return new Point((int)Math.Round(p.X / scala), (int)Math.Round(p.Y / scala));
    }

    void DisegnaTela(object s, PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      // Everything after this is drawn in image pixels. The order is background, objects, the
      // shape being drawn, then handles, so the handles end up on top.
      g.ScaleTransform(scala, scala);
      g.DrawImageUnscaled(fondo, 0, 0);
      foreach (Oggetto o in oggetti) { Disegno.Oggetto(g, o); }
      if (nuovo != null) { Disegno.Oggetto(g, nuovo); }
      DisegnaManiglie(g);
    }

    Oggetto Colpito(Point m) {
      // Searched from last to first, so the object drawn on top is the one hit.
      for (int i = oggetti.Count - 1; i >= 0; i--) {
        if (oggetti[i].Limiti().Contains(m)) { return oggetti[i]; }
      }
      return null;
    }

    void Giu(object s, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) { return; }
      Point m = Modello(e.Location);
      // A click while typing first keeps the text. With the text tool it only closes the box, so
      // no second box opens at once.
      if (scrivi != null) {
        ChiudiTesto(true);
        if (strumento == Tipo.Testo && !modoSposta) { return; }
      }
      // Handles are checked before hit testing, so a press on a corner resizes instead of moving
      // the photo beneath.
      int ang = AngoloSotto(m);
      if (ang >= 0) {
        // Si tira dalla maniglia: si cambia la misura della foto scelta.
        angolo = ang;
        // The size is always worked out from the rectangle at press time, not from the last move,
        // so rounding does not pile up during the drag.
        rInizio = scelta.R;
        return;
      }
      Oggetto sotto = Colpito(m);
      Scegli(sotto != null && sotto.Tipo == Tipo.Immagine ? sotto : null);  // si scelgono solo
                                                 // le foto; frecce e scritte si spostano in modo Sposta
      if (sotto != null && (modoSposta || sotto.Tipo == Tipo.Immagine)) {
        preso = sotto;
        ultimo = m;
        return;
      }
      if (modoSposta) { return; }  // in modo Sposta, fuori dagli oggetti non si disegna
      if (strumento == Tipo.Testo) {
        ApriTesto(m);
        return;
      }
      // Starts as a point, and B follows the mouse until release.
      nuovo = new Oggetto { Tipo = strumento, A = m, B = m, Colore = colore };
    }

    // Tirando una maniglia cambia la misura, altrimenti si sposta o si disegna; senza
    // pulsanti premuti il cursore mostra cosa c'è sotto.
    void Muovi(object s, MouseEventArgs e) {
      Point m = Modello(e.Location);
      if (angolo >= 0) {
        // Shift is read at every move, so it can be pressed or released mid-drag.
        scelta.R = Ridimensiona(rInizio, angolo, m,
          MaiuscPerProva || (ModifierKeys & Keys.Shift) != 0);
        stato.Text = "Misura foto: " + scelta.R.Width + " × " + scelta.R.Height + " px     "
          + "(tieni Maiusc per cambiare le proporzioni)";
        tela.Invalidate();
        return;
      }
      if (preso != null) {
        // Moved by the step since the last event, so ultimo must follow each move.
        preso.Sposta(m.X - ultimo.X, m.Y - ultimo.Y);
        ultimo = m;
        tela.Invalidate();
      } else if (nuovo != null) {
        nuovo.B = m;
        tela.Invalidate();
      } else if (e.Button == MouseButtons.None) {
        int ang = AngoloSotto(m);
        Oggetto sopra = (ang < 0) ? Colpito(m) : null;
        Cursor c;
        switch (ang) { // angoli nell'ordine alto-sinistra, alto-destra, basso-destra, basso-sinistra
          case 0: case 2: c = Cursors.SizeNWSE; break;
          case 1: case 3: c = Cursors.SizeNESW; break;
          default:
            c = (sopra != null && sopra.Tipo == Tipo.Immagine)
              ? Cursors.SizeAll : CursoreStrumento();
            break;
        }
        if (tela.Cursor != c) { tela.Cursor = c; }
      }
    }

    void Su(object s, MouseEventArgs e) {
      if (angolo >= 0) {
        angolo = -1;
        Copia("Foto " + scelta.R.Width + " × " + scelta.R.Height
          + " px: clic fuori o Invio per fissarla");
      } else if (preso != null) {
        preso = null;
        Copia(null);
      } else if (nuovo != null) {
        Rectangle r = Selezione.Rettangolo(nuovo.A, nuovo.B);
        // The shape is kept only if it is wider or taller than 4 image pixels, so a plain click
        // leaves nothing. nuovo is cleared either way.
        if (r.Width > 4 || r.Height > 4) {
          oggetti.Add(nuovo);
          nuovo = null;
          Copia(null);
        }
        nuovo = null;
        tela.Invalidate();
      }
    }

    // La rotella di sopra di una foto la fa più grossa o più piccola, e si tiene il centro.
    void Rotella(object s, MouseEventArgs e) {
      Oggetto o = Colpito(Modello(e.Location));
      if (o == null || o.Tipo != Tipo.Immagine) { return; }
      // Each notch scales by 1.1 or 1/1.1, with at least 20 pixels a side. Half the change goes to
      // X and Y so the centre stays: 200 × 100 grows to 220 × 110 and moves by −10, −5.
      float f = e.Delta > 0 ? 1.1f : 1 / 1.1f;
      int w = Math.Max(20, (int)(o.R.Width * f));
      int h = Math.Max(20, (int)(o.R.Height * f));
      o.R = new Rectangle(o.R.X + (o.R.Width - w) / 2, o.R.Y + (o.R.Height - h) / 2, w, h);
      scelta = o;
      tela.Invalidate();
      Copia(null);
    }

    void ApriTesto(Point m) {
      puntoTesto = m;
      scrivi = new TextBox {
        Font = new Font("Segoe UI", Math.Max(9f, Disegno.Carattere.Size * scala * 0.75f),
          FontStyle.Bold),
        ForeColor = (colore == Color.White ? Color.Black : colore),
        BorderStyle = BorderStyle.FixedSingle,
        Location = new Point((int)(m.X * scala), (int)(m.Y * scala)),
        Width = 320
      };
      scrivi.KeyDown += delegate(object o, KeyEventArgs k) {
        if (k.KeyCode == Keys.Return) { k.SuppressKeyPress = true; ChiudiTesto(true); }
        else if (k.KeyCode == Keys.Escape) { k.SuppressKeyPress = true; ChiudiTesto(false); }
      };
      tela.Controls.Add(scrivi);
      scrivi.Focus();
    }

    void ChiudiTesto(bool tieni) {
      if (scrivi == null) { return; }
      // scrivi is cleared before the box is removed, so a call made meanwhile stops at the first
      // check.
      TextBox tb = scrivi;
      scrivi = null;
      string t = tb.Text.Trim();
      tela.Controls.Remove(tb);
      tb.Dispose();
      if (tieni && t.Length > 0) {
        var o = new Oggetto { Tipo = Tipo.Testo, A = puntoTesto, Testo = t, Colore = colore };
        // The text's bounds are measured now and stored in R.
        using (Graphics g = tela.CreateGraphics()) { o.R = Disegno.LimitiTesto(g, t, puntoTesto); }
        oggetti.Add(o);
        Copia(null);
      }
      tela.Invalidate();
      Focus();
    }

    void Annulla() {
      ChiudiTesto(false);
      if (oggetti.Count == 0) { return; }
      oggetti.RemoveAt(oggetti.Count - 1);
      // Undo may remove the chosen photo, so the choice goes with it.
      if (scelta != null && !oggetti.Contains(scelta)) { scelta = null; }
      tela.Invalidate();
      Copia(null);
    }

    // Il pulsante Foto: l'immagine negli appunti, oppure una qualsiasi foto dal disco.
    void AggiungiFoto() {
      // With true, the editor's own copy, marked "GalreRio", is skipped, so the button falls
      // through to the file dialog.
      if (InserisciDaDati(Clipboard.GetDataObject(), true)) { return; }
      using (var dlg = new OpenFileDialog()) {
        dlg.Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp";
        dlg.Title = "Scegli la foto da aggiungere";
        if (dlg.ShowDialog(this) == DialogResult.OK) { InserisciFile(dlg.FileName); }
      }
    }
    // Le immagini trascinate o negli appunti: file o foto. Ritorna se ce n'era.
    bool InserisciDaDati(IDataObject dati) {
      return InserisciDaDati(dati, false);
    }
    // Con soloSeNonNostra non si reincolla l'immagine copiata da questa stessa finestra.
    bool InserisciDaDati(IDataObject dati, bool soloSeNonNostra) {
      if (dati == null) { return false; }
      // A file drop wins over a bitmap. It counts as found even if none of the files could be
      // read.
      if (dati.GetDataPresent(DataFormats.FileDrop)) {
        var file = dati.GetData(DataFormats.FileDrop) as string[];
        if (file != null) { foreach (string f in file) { InserisciFile(f); } }
        return file != null && file.Length > 0;
      }
      if (dati.GetDataPresent(DataFormats.Bitmap)
        && !(soloSeNonNostra && dati.GetDataPresent("GalreRio"))) {
        Image img = dati.GetData(DataFormats.Bitmap) as Image;
        // Copied, so the photo does not depend on the object handed over by the clipboard or the
        // drop.
        if (img != null) { Inserisci(new Bitmap(img)); return true; }
      }
      return false;
    }
    void InserisciFile(string f) {
      try {
        // Image.FromFile keeps the file locked while the image lives. Copying into a new Bitmap
        // lets the file go at once.
        using (Image img = Image.FromFile(f)) { Inserisci(new Bitmap(img)); }
      } catch (Exception ex) {
        // Un file che non si legge come immagine: si registra e basta.
        Programma.Registro("foto non letta: " + f + " " + ex.Message);
      }
    }
    void Inserisci(Bitmap b) {
      // Al massimo metà dello screenshot e mai più grande dell'originale: la misura si tira
      // dagli angoli dopo, quando la si vede nella tela.
      float f = Math.Min(1f, Math.Min(fondo.Width * 0.5f / b.Width, fondo.Height * 0.5f / b.Height));
      int w = Math.Max(20, (int)(b.Width * f)), h = Math.Max(20, (int)(b.Height * f));
      // Shifted 24 pixels for each photo already present, so the third photo starts at 68, 68.
      int n = 0;   // ogni foto nuova un po' più in basso a destra delle precedenti
      foreach (Oggetto o in oggetti) { if (o.Tipo == Tipo.Immagine) { n++; } }
      var nuovo = new Oggetto { Tipo = Tipo.Immagine, Img = b,
        R = new Rectangle(20 + n * 24, 20 + n * 24, w, h) };
      oggetti.Add(nuovo);
      scelta = nuovo;
      tela.Invalidate();
      Copia("Foto aggiunta: trascinala dove vuoi, tira gli angoli per la misura "
        + "(Maiusc = libera), clic fuori o Invio per fissarla");
    }

    // Il file dove si ricorda la cartella dell'ultimo salvataggio.
    static string FileCartella {
      get { return Path.Combine(Path.GetDirectoryName(Impostazioni.File_), "ultima-cartella.txt"); }
    }
    /// <summary>
    /// Any error reading the saved folder falls back to Pictures\Screenshots, or to Pictures if
    /// that is missing.
    /// </summary>
    static string CartellaIniziale() {
      try {
        if (File.Exists(FileCartella)) {
          string c = File.ReadAllText(FileCartella).Trim();
          if (Directory.Exists(c)) { return c; }
        }
      } catch {
      }
      string imm = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      string scr = Path.Combine(imm, "Screenshots");
      return Directory.Exists(scr) ? scr : imm;
    }

    void SalvaFile() {
      ChiudiTesto(true);   // se c'è una scritta aperta, conta
      using (var dlg = new SaveFileDialog()) {
        dlg.Title = "Salva lo screenshot con le modifiche";
        dlg.Filter = "Immagine PNG (consigliata)|*.png|Immagine JPG (più leggera)|*.jpg";
        // Dots in the time, because colons are not allowed in Windows file names.
        dlg.FileName = "Cattura " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".png";
        dlg.InitialDirectory = CartellaIniziale();
        dlg.OverwritePrompt = true;
        dlg.AddExtension = true;
        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
        SalvaIn(dlg.FileName);
      }
    }

    // Si scrive l'immagine con le modifiche; l'estensione decide il tipo. Ritorna se è
    // andata, e lo scrive anche nella barra di stato.
    public bool SalvaIn(string file) {
      try {
        string ext = Path.GetExtension(file).ToLowerInvariant();
        using (Bitmap comp = Disegno.Componi(fondo, oggetti)) {
          if (ext == ".jpg" || ext == ".jpeg") {
            // JPEG has no transparency, so the picture is laid over white first and transparent
            // parts come out white. Quality is 92 out of 100.
            using (var piatto = new Bitmap(comp.Width, comp.Height, PixelFormat.Format24bppRgb)) {
              using (Graphics g = Graphics.FromImage(piatto)) {
                g.Clear(Color.White);
                g.DrawImageUnscaled(comp, 0, 0);
              }
              ImageCodecInfo cod = Array.Find(ImageCodecInfo.GetImageEncoders(),
                delegate(ImageCodecInfo x) { return x.MimeType == "image/jpeg"; });
              using (var par = new EncoderParameters(1)) {
                par.Param[0] = new EncoderParameter(Encoder.Quality, 92L);
                piatto.Save(file, cod, par);
              }
            }
          } else {
            comp.Save(file, ImageFormat.Png);
          }
        }
        // Si ricorda la cartella, così la volta dopo si apre lì.
        try {
          Directory.CreateDirectory(Path.GetDirectoryName(FileCartella));
          File.WriteAllText(FileCartella, Path.GetDirectoryName(file));
        } catch { }
        Programma.Registro("salvata: " + file);
        stato.Text = "Salvata in " + file + "     (resta anche negli appunti)";
        return true;
      } catch (Exception ex) {
        Programma.Registro("ERRORE salvataggio: " + ex);
        stato.Text = "Non riesco a salvare: " + ex.Message;
        return false;
      }
    }

    // Copia dell'immagine con tutto sopra, in PNG (per le chat) e in formato Windows.
    void Copia(string messaggio) {
      try {
        using (Bitmap comp = Disegno.Componi(fondo, oggetti)) {
          var dati = new DataObject();
          // A separate copy goes to the clipboard because comp is disposed at the end of the
          // using. The copy is kept in negliAppunti, and the previous one is disposed only after
          // the new one is set.
          var copia = new Bitmap(comp);
          dati.SetImage(copia);
          // The stream is left open because the clipboard reads it after this method returns.
          var png = new MemoryStream();
          comp.Save(png, ImageFormat.Png);
          dati.SetData("PNG", false, png);   // il PNG tiene anche la trasparenza
          dati.SetData("GalreRio", "1");   // così Ctrl+V qui non reincolla la stessa immagine
          for (int i = 0; i < 5; i++) {
            try { Clipboard.SetDataObject(dati, true); break; }
            catch (System.Runtime.InteropServices.ExternalException) when (i < 4) { Thread.Sleep(60); }
          }
          if (negliAppunti != null) negliAppunti.Dispose();
          negliAppunti = copia;
        }
        stato.Text = (messaggio ?? "Copiata con le modifiche: Ctrl+V dove ti serve")
          + "     (Esc o Fatto per chiudere)";
      } catch (Exception ex) {
        stato.Text = "Non riesco a copiare: " + ex.Message;
        Programma.Registro("ERRORE copia: " + ex);
      }
    }

    // Le scorciatoie quando non si scrive in una scritta (lì contano Invio e Esc).
    protected override bool ProcessCmdKey(ref Message msg, Keys k) {
      // While typing, Enter and Esc must reach the text box handler.
      if (scrivi != null) { return base.ProcessCmdKey(ref msg, k); }
      if (k == (Keys.Z | Keys.Control)) { Annulla(); return true; }
      if (k == (Keys.V | Keys.Control)) {
        if (!InserisciDaDati(Clipboard.GetDataObject(), true)) {
          stato.Text = "Negli appunti non c'è una foto da aggiungere";
        }
        return true;
      }
      if (k == (Keys.C | Keys.Control)) { Copia(null); return true; }
      if (k == (Keys.S | Keys.Control)) { SalvaFile(); return true; }
      // Enter and Delete act on a chosen photo first. Only without one do Esc and Enter close the
      // window.
      if (scelta != null && k == Keys.Return) {
        Scegli(null);
        stato.Text = "Foto fissata: clic sopra per sceglierla di nuovo     (Esc o Fatto per chiudere)";
        return true;
      }
      if (scelta != null && k == Keys.Delete) {
        // The drag state is reset too, so a drag in progress does not touch the removed photo.
        oggetti.Remove(scelta);
        scelta = null;
        angolo = -1;
        preso = null;
        tela.Invalidate();
        Copia("Foto tolta");
        return true;
      }
      if (k == Keys.Escape || k == Keys.Return) { Close(); return true; }
      // Plain letters with no modifiers. Ctrl+S is matched above, so S here only switches to
      // Sposta.
      if (k == Keys.F) { Scegli(Tipo.Freccia, false); return true; }
      if (k == Keys.R) { Scegli(Tipo.Riquadro, false); return true; }
      if (k == Keys.T) { Scegli(Tipo.Testo, false); return true; }
      if (k == Keys.S) { Scegli(strumento, true); return true; }
      return base.ProcessCmdKey(ref msg, k);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      ChiudiTesto(true);
      // Closing copies once more, so the clipboard holds the final edits.
      Copia(null);   // l'ultima versione resta negli appunti
      base.OnFormClosing(e);
    }
  }
}
