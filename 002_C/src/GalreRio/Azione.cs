/*
 * Enumeration of the three capture actions a shortcut can trigger.
 */
namespace GalreRio
{
    enum Azione
    {
        Zona = 0,
        Schermo = 1,
        Finestra = 2,
    }
}
