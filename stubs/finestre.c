/* Stand-in per Windows sotto Mono: NON è Windows. Fa sul display X le chiamate di
 * user32.dll, dwmapi.dll e kernel32.dll che GalreRio usa e che Mono non ha:
 * scorciatoie globali, stato dei tasti, finestra attiva e suo rettangolo, gancio del
 * mouse (rotellina e tasti laterali), input finto con XTest, finestra sotto un punto,
 * DestroyIcon.
 * GetModuleHandle (kernel32) si trova solo caricando la libreria con LD_PRELOAD.
 * Si compila in libuser32.so (Makefile accanto); libdwmapi.so è un collegamento allo
 * stesso file. Un messaggio arriva a una finestra di Mono come ClientMessage
 * _SWF_PostMessageAtom mandato con XSendEvent alla sua Handle. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <dlfcn.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef struct { int32_t L, T, R, B; } RECT;

#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8

static Display *dpy;
static pthread_mutex_t blocco = PTHREAD_MUTEX_INITIALIZER;
static int rifiutato;
static XErrorHandler gestorePrima;

/* Gli errori del nostro collegamento non chiudono il programma: BadAccess vuol dire
 * che un altro programma tiene già quel tasto. */
static int Errore(Display *d, XErrorEvent *e)
{
    if (d != dpy) return gestorePrima ? gestorePrima(d, e) : 0;
    if (e->error_code == BadAccess) rifiutato = 1;
    return 0;
}

static void *Ascolta(void *x);
static void Gestisci(XEvent *ev);

/* Il collegamento al display, aperto la prima volta che serve (con blocco preso). */
static Display *Schermo(void)
{
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (!dpy) return NULL;
        gestorePrima = XSetErrorHandler(Errore);
        pthread_t t;
        pthread_create(&t, NULL, Ascolta, NULL);
        pthread_detach(t);
    }
    return dpy;
}

static void *Ascolta(void *x)
{
    (void)x;
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&blocco);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            Gestisci(&ev);
        }
        pthread_mutex_unlock(&blocco);
        poll(&p, 1, 20);
    }
    return NULL;
}

/* Il messaggio alla finestra di Mono, come PostMessage. */
static void Posta(Window w, long msg, long wp, long lp)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = w;
    ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)w;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wp;
    ev.xclient.data.l[3] = lp;
    XSendEvent(dpy, w, False, NoEventMask, &ev);
    XFlush(dpy);
}

/* Il tasto virtuale di Windows come simbolo X (0 se non lo conosciamo). */
static KeySym Simbolo(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    switch (vk) {
    case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;      case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;   case 0x12: return XK_Alt_L;
    case 0x13: return XK_Pause;       case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;      case 0x20: return XK_space;
    case 0x21: return XK_Prior;       case 0x22: return XK_Next;
    case 0x23: return XK_End;         case 0x24: return XK_Home;
    case 0x25: return XK_Left;        case 0x26: return XK_Up;
    case 0x27: return XK_Right;       case 0x28: return XK_Down;
    case 0x2C: return XK_Print;       case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;      case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;     case 0x91: return XK_Scroll_Lock;
    case 0xA0: return XK_Shift_L;     case 0xA1: return XK_Shift_R;
    case 0xA2: return XK_Control_L;   case 0xA3: return XK_Control_R;
    case 0xA4: return XK_Alt_L;       case 0xA5: return XK_Alt_R;
    }
    return 0;
}

/* Tutti i keycode che danno quel simbolo (Stampa, per esempio, ne ha più d'uno). */
static int Codici(KeySym ks, KeyCode *kc, int max)
{
    int min_kc, max_kc, per, n = 0;
    if (!ks) return 0;
    XDisplayKeycodes(dpy, &min_kc, &max_kc);
    KeySym *mappa = XGetKeyboardMapping(dpy, min_kc, max_kc - min_kc + 1, &per);
    for (int c = min_kc; c <= max_kc && n < max; c++)
        for (int i = 0; i < per && i < 2; i++)
            if (mappa[(c - min_kc) * per + i] == ks) { kc[n++] = c; break; }
    XFree(mappa);
    return n;
}

static unsigned ModificatoriX(unsigned mod)
{
    return ((mod & MOD_ALT) ? Mod1Mask : 0) | ((mod & MOD_CONTROL) ? ControlMask : 0)
         | ((mod & MOD_SHIFT) ? ShiftMask : 0) | ((mod & MOD_WIN) ? Mod4Mask : 0);
}

/* Bloc Maiusc e Bloc Num non devono cambiare la scorciatoia. */
static const unsigned Blocchi[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
#define MASCHERA (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

struct Scorciatoia { Window w; int id; unsigned mod, vk, xmod; int n; KeyCode kc[8]; };
static struct Scorciatoia tasti[64];
static int quanti;

static void Lascia(struct Scorciatoia *s)
{
    Window radice = DefaultRootWindow(dpy);
    for (int k = 0; k < s->n; k++)
        for (int b = 0; b < 4; b++) XUngrabKey(dpy, s->kc[k], s->xmod | Blocchi[b], radice);
    XSync(dpy, False);
}

BOOL RegisterHotKey(Window w, int id, unsigned mod, unsigned vk)
{
    BOOL ok = 0;
    pthread_mutex_lock(&blocco);
    if (!Schermo() || quanti == 64) goto fine;
    mod &= 0xF;    /* MOD_NOREPEAT non conta */
    for (int i = 0; i < quanti; i++)
        if ((tasti[i].mod == mod && tasti[i].vk == vk) || (tasti[i].w == w && tasti[i].id == id)) goto fine;
    struct Scorciatoia *s = &tasti[quanti];
    s->w = w; s->id = id; s->mod = mod; s->vk = vk; s->xmod = ModificatoriX(mod);
    s->n = Codici(Simbolo(vk), s->kc, 8);
    if (s->n == 0) goto fine;
    Window radice = DefaultRootWindow(dpy);
    rifiutato = 0;
    for (int k = 0; k < s->n; k++)
        for (int b = 0; b < 4; b++)
            XGrabKey(dpy, s->kc[k], s->xmod | Blocchi[b], radice, True, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    if (rifiutato) { Lascia(s); goto fine; }
    quanti++;
    ok = 1;
fine:
    pthread_mutex_unlock(&blocco);
    return ok;
}

BOOL UnregisterHotKey(Window w, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&blocco);
    for (int i = 0; dpy && i < quanti; i++)
        if (tasti[i].w == w && tasti[i].id == id) {
            Lascia(&tasti[i]);
            tasti[i] = tasti[--quanti];
            ok = 1;
            break;
        }
    pthread_mutex_unlock(&blocco);
    return ok;
}

static void Mouse(XEvent *ev);

static void Gestisci(XEvent *ev)
{
    if (ev->type == ButtonPress || ev->type == ButtonRelease) { Mouse(ev); return; }
    if (ev->type != KeyPress) return;
    unsigned stato = ev->xkey.state & MASCHERA;
    for (int i = 0; i < quanti; i++)
        for (int k = 0; k < tasti[i].n; k++)
            if (tasti[i].kc[k] == ev->xkey.keycode && tasti[i].xmod == stato) {
                Posta(tasti[i].w, WM_HOTKEY, tasti[i].id, tasti[i].mod | (tasti[i].vk << 16));
                return;
            }
}

/* Lo stesso numero per lo stesso nome, anche fra programmi diversi, da 0xC000 a 0xFFFF. */
unsigned RegisterWindowMessage(const uint16_t *nome)
{
    uint32_t h = 2166136261u;
    for (; nome && *nome; nome++) h = (h ^ *nome) * 16777619u;
    return 0xC000 + h % 0x4000;
}

static int Giu(const char *mappa, KeySym ks)
{
    KeyCode kc[8];
    int n = Codici(ks, kc, 8);
    for (int i = 0; i < n; i++)
        if (mappa[kc[i] / 8] & (1 << (kc[i] % 8))) return 1;
    return 0;
}

short GetAsyncKeyState(int vk)
{
    int giu = 0;
    pthread_mutex_lock(&blocco);
    if (Schermo()) {
        char mappa[32];
        XQueryKeymap(dpy, mappa);
        if (vk == 0x10) giu = Giu(mappa, XK_Shift_L) || Giu(mappa, XK_Shift_R);
        else if (vk == 0x11) giu = Giu(mappa, XK_Control_L) || Giu(mappa, XK_Control_R);
        else if (vk == 0x12) giu = Giu(mappa, XK_Alt_L) || Giu(mappa, XK_Alt_R);
        else giu = Giu(mappa, Simbolo(vk));
    }
    pthread_mutex_unlock(&blocco);
    return giu ? (short)0x8000 : 0;
}

/* La finestra di primo livello (figlia della radice) che contiene w. */
static Window Cima(Window w)
{
    Window radice, padre, *figli;
    unsigned n;
    while (w && XQueryTree(dpy, w, &radice, &padre, &figli, &n)) {
        if (figli) XFree(figli);
        if (padre == radice) return w;
        w = padre;
    }
    return 0;
}

Window GetForegroundWindow(void)
{
    Window w = 0;
    int come;
    pthread_mutex_lock(&blocco);
    if (Schermo()) {
        XGetInputFocus(dpy, &w, &come);
        w = (w == None || w == PointerRoot) ? 0 : Cima(w);
    }
    pthread_mutex_unlock(&blocco);
    return w;
}

BOOL GetWindowRect(Window w, RECT *r)
{
    BOOL ok = 0;
    XWindowAttributes a;
    Window figlio;
    int x, y;
    pthread_mutex_lock(&blocco);
    if (Schermo() && XGetWindowAttributes(dpy, w, &a)
        && XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &figlio)) {
        r->L = x; r->T = y; r->R = x + a.width; r->B = y + a.height;
        ok = 1;
    }
    pthread_mutex_unlock(&blocco);
    return ok;
}

/* Senza compositore del desktop: DWM_E_COMPOSITIONDISABLED, e si usa GetWindowRect. */
int DwmGetWindowAttribute(Window w, int attr, RECT *r, int dim)
{
    (void)w; (void)attr; (void)r; (void)dim;
    return (int)0x80263001;
}

/* ---- Il gancio del mouse (WH_MOUSE_LL): rotellina e tasti laterali (X 8 e 9) ---- */
typedef intptr_t (*Procedura)(int codice, intptr_t w, void *l);
typedef struct { int32_t x, y; uint32_t dati, flag, ora; uintptr_t extra; } MSLLHOOKSTRUCT;
static Procedura gancio;
static const unsigned TastiGancio[3] = { 2, 8, 9 };

struct Chiamata { Procedura p; intptr_t msg; MSLLHOOKSTRUCT *s; intptr_t tieni; };
static void *Chiama(void *x)
{
    struct Chiamata *c = x;
    c->tieni = c->p(0, c->msg, c->s);
    return NULL;
}

/* Con la presa sincrona il puntatore e la tastiera restano fermi finché la procedura non
 * risponde (così legge i modificatori com'erano al clic):
 * non zero tiene il clic per sé, zero lo lascia arrivare alla finestra di sotto. */
static void Mouse(XEvent *ev)
{
    XButtonEvent *b = &ev->xbutton;
    int giu = ev->type == ButtonPress;
    MSLLHOOKSTRUCT s = { b->x_root, b->y_root, 0, 0, (uint32_t)b->time, 0 };
    intptr_t msg;
    if (b->button == 2) msg = giu ? 0x207 : 0x208;
    else { msg = giu ? 0x20B : 0x20C; s.dati = (b->button == 8 ? 1u : 2u) << 16; }
    struct Chiamata c = { gancio, msg, &s, 0 };
    if (c.p) {
        /* Un filo che finisce: Mono lo stacca all'uscita e non lo aspetta alla chiusura. */
        pthread_t t;
        pthread_mutex_unlock(&blocco);
        if (pthread_create(&t, NULL, Chiama, &c) == 0) pthread_join(t, NULL);
        pthread_mutex_lock(&blocco);
    }
    intptr_t tieni = c.tieni;
    if (giu) XAllowEvents(dpy, tieni ? AsyncPointer : ReplayPointer, CurrentTime);
    XAllowEvents(dpy, AsyncKeyboard, CurrentTime);
    XFlush(dpy);
}

void *SetWindowsHookEx(int tipo, Procedura p, void *modulo, unsigned filo)
{
    (void)modulo; (void)filo;
    void *h = NULL;
    pthread_mutex_lock(&blocco);
    if (tipo == 14 && Schermo()) {
        gancio = p;
        for (int i = 0; i < 3; i++)
            XGrabButton(dpy, TastiGancio[i], AnyModifier, DefaultRootWindow(dpy), False,
                ButtonPressMask | ButtonReleaseMask, GrabModeSync, GrabModeSync, None, None);
        XSync(dpy, False);
        h = (void *)&gancio;
    }
    pthread_mutex_unlock(&blocco);
    return h;
}

BOOL UnhookWindowsHookEx(void *h)
{
    pthread_mutex_lock(&blocco);
    if (h == (void *)&gancio && dpy) {
        gancio = NULL;
        for (int i = 0; i < 3; i++) XUngrabButton(dpy, TastiGancio[i], AnyModifier, DefaultRootWindow(dpy));
        XSync(dpy, False);
    }
    pthread_mutex_unlock(&blocco);
    return 1;
}

intptr_t CallNextHookEx(void *h, int codice, intptr_t w, void *l)
{
    (void)h; (void)codice; (void)w; (void)l;
    return 0;
}

/* kernel32: il modulo del programma. */
void *GetModuleHandle(const uint16_t *nome)
{
    (void)nome;
    return dlopen(NULL, RTLD_LAZY);
}

/* ---- Input finto (SendInput) con XTest ---- */
typedef struct { int32_t dx, dy; uint32_t dati, flag, ora; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flag, ora; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t tipo; union { MOUSEINPUT m; KEYBDINPUT k; } d; } INPUT;

unsigned SendInput(unsigned n, const char *dati, int dim)
{
    unsigned fatti = 0;
    pthread_mutex_lock(&blocco);
    for (unsigned i = 0; Schermo() && i < n; i++, fatti++) {
        const INPUT *in = (const INPUT *)(dati + (size_t)i * dim);
        if (in->tipo == 1) {
            KeyCode kc[8];
            if (Codici(Simbolo(in->d.k.vk), kc, 8))
                XTestFakeKeyEvent(dpy, kc[0], !(in->d.k.flag & 2), CurrentTime);
        } else if (in->tipo == 0) {
            unsigned f = in->d.m.flag, x = in->d.m.dati == 1 ? 8 : 9;
            if (f & 0x20) XTestFakeButtonEvent(dpy, 2, True, CurrentTime);
            if (f & 0x40) XTestFakeButtonEvent(dpy, 2, False, CurrentTime);
            if (f & 0x80) XTestFakeButtonEvent(dpy, x, True, CurrentTime);
            if (f & 0x100) XTestFakeButtonEvent(dpy, x, False, CurrentTime);
        }
    }
    if (dpy) XSync(dpy, False);
    pthread_mutex_unlock(&blocco);
    return fatti;
}

/* ---- Il puntatore e le finestre sotto di lui ---- */
typedef struct { int32_t x, y; } POINT;

BOOL GetCursorPos(POINT *p)
{
    Window r, f;
    int x, y, wx, wy;
    unsigned m;
    BOOL ok = 0;
    pthread_mutex_lock(&blocco);
    if (Schermo() && XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &f, &x, &y, &wx, &wy, &m)) {
        p->x = x; p->y = y;
        ok = 1;
    }
    pthread_mutex_unlock(&blocco);
    return ok;
}

Window WindowFromPoint(POINT p)
{
    Window w = 0, figlio;
    int x, y;
    pthread_mutex_lock(&blocco);
    if (Schermo()) {
        Window radice = DefaultRootWindow(dpy);
        for (Window c = radice; c && XTranslateCoordinates(dpy, radice, c, p.x, p.y, &x, &y, &figlio); c = figlio)
            w = c;
    }
    pthread_mutex_unlock(&blocco);
    return w;
}

/* GA_ROOT: la finestra di primo livello, come la Handle che ne conosce il programma: per una
 * finestra di Mono è la figlia della cornice. */
Window GetAncestor(Window w, unsigned come)
{
    (void)come;
    Window radice, padre, *figli = NULL, h = 0;
    unsigned n;
    pthread_mutex_lock(&blocco);
    if (Schermo() && (h = Cima(w)) && XQueryTree(dpy, h, &radice, &padre, &figli, &n)) {
        if (n > 0) h = figli[0];
        if (figli) XFree(figli);
    }
    pthread_mutex_unlock(&blocco);
    return h;
}

/* Il messaggio arriva come uno mandato con PostMessage: lo riceve il prossimo
 * Application.DoEvents di chi lo manda. */
intptr_t SendMessage(Window w, unsigned msg, intptr_t wp, intptr_t lp)
{
    pthread_mutex_lock(&blocco);
    if (Schermo()) { Posta(w, msg, wp, lp); XSync(dpy, False); }
    pthread_mutex_unlock(&blocco);
    return 0;
}

/* ---- Le icone ---- */
/* Sotto Mono l'handle di Bitmap.GetHicon è un'immagine di libgdiplus: si libera lì. */
BOOL DestroyIcon(void *icona)
{
    static int (*libera)(void *);
    if (!libera) {
        void *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (gdip) libera = (int (*)(void *))dlsym(gdip, "GdipDisposeImage");
    }
    return icona && libera && libera(icona) == 0;
}
