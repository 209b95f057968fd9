/*
 * Enumeration of the four kinds of annotation object drawn on images.
 */
namespace GalreRio
{
    enum Tipo
    {
        Freccia = 0,
        Riquadro = 1,
        Testo = 2,
        Immagine = 3,
    }
}
