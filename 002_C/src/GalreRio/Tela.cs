using System;
using System.Windows.Forms;

namespace GalreRio {
  // La tela dell'editor: ci disegna l'Editor (Paint), senza sfarfallio. Si prende il
  // fuoco al clic, così la rotella sopra una foto arriva a lei e non all'area intorno.
  class Tela : Control {
    public Tela() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
        | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
      TabStop = false;
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      base.OnMouseDown(e);
    }
  }
}
