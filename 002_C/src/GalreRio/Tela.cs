using System;
using System.Windows.Forms;

namespace GalreRio {
  // La tela dell'editor: ci disegna l'Editor (Paint), senza sfarfallio. Si prende il
  // fuoco quando il mouse ci entra (se non si sta scrivendo una scritta) e al clic, così
  // la rotella sopra una foto arriva a lei e non all'area intorno.
  class Tela : Control {
    public Tela() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
        | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
      TabStop = false;
    }

    protected override void OnMouseEnter(EventArgs e) {
      if (!ContainsFocus) { Focus(); }
      base.OnMouseEnter(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      base.OnMouseDown(e);
    }
  }
}
