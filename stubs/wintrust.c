/* Stand-in per Windows sotto Mono: NON è Windows. WinVerifyTrust di wintrust.dll: la firma
 * Authenticode del file la controlla osslsigncode (Debian) coi certificati fidati della
 * macchina (/etc/ssl/certs), senza rete. 0 se la firma è valida, altrimenti un errore di
 * fiducia di Windows: nessun file passa senza una firma valida. */
#include <stdint.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_NOSIGNATURE         ((int32_t)0x800B0100)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)

typedef struct { uint32_t cbStruct; const uint16_t *percorso; void *hFile; void *soggetto; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *politica, *sip; uint32_t interfaccia, revoca, tipo;
    WINTRUST_FILE_INFO *file;
} WINTRUST_DATA;

/* Il percorso da UTF-16 a UTF-8. */
static int Utf8(const uint16_t *s, char *o, size_t max)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 5 > max) return 0;
        if (c < 0x80) o[n++] = c;
        else if (c < 0x800) { o[n++] = 0xC0 | c >> 6; o[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { o[n++] = 0xE0 | c >> 12; o[n++] = 0x80 | ((c >> 6) & 0x3F); o[n++] = 0x80 | (c & 0x3F); }
        else { o[n++] = 0xF0 | c >> 18; o[n++] = 0x80 | ((c >> 12) & 0x3F); o[n++] = 0x80 | ((c >> 6) & 0x3F); o[n++] = 0x80 | (c & 0x3F); }
    }
    o[n] = 0;
    return 1;
}

int32_t WinVerifyTrust(void *finestra, const void *azione, WINTRUST_DATA *d)
{
    (void)finestra; (void)azione;
    char file[4096], uscita[65536];
    size_t letti = 0;
    int tubo[2], stato;
    if (!d || d->tipo != 1 || !d->file || !d->file->percorso || !Utf8(d->file->percorso, file, sizeof file) || pipe(tubo))
        return TRUST_E_SUBJECT_NOT_TRUSTED;
    pid_t p = fork();
    if (p == 0) {
        dup2(tubo[1], 1); dup2(tubo[1], 2); close(tubo[0]);
        execlp("osslsigncode", "osslsigncode", "verify", "-ignore-cdp", "-in", file, (char *)NULL);
        _exit(127);
    }
    close(tubo[1]);
    for (ssize_t r; p > 0 && (r = read(tubo[0], uscita + letti, sizeof uscita - 1 - letti)) > 0; ) letti += r;
    close(tubo[0]);
    uscita[letti] = 0;
    if (p > 0 && waitpid(p, &stato, 0) == p && WIFEXITED(stato) && WEXITSTATUS(stato) == 0) return 0;
    return strstr(uscita, "No signature found") ? TRUST_E_NOSIGNATURE : TRUST_E_SUBJECT_NOT_TRUSTED;
}
