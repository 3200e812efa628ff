/* Stand-in for the BASS audio engine: the native libraries bass, bassmix, bass_fx, bassenc and
 * bassenc_flac (un4seen), which the app loads as libbass.dylib, libbassmix.dylib, libbass_fx.dylib
 * and libbassenc.dylib and which cannot be had here. This one library keeps every handle; the
 * add-on file names are forwarders to it (bassfwd.c), so the app's own P/Invoke classes and the
 * Bass.Net stand-in share channels.
 * What it does for real: PCM WAV (8/16/24/32-bit, float, RF64) and AIFF/AIFC files decode (from a
 * file, from memory or from an http:// URL); decode streams, samples and sample channels, mixers
 * (resampling, speaker flags, matrices, levels), reverse streams, tempo streams (only their
 * sample rate is applied; tempo and pitch are kept but not applied), biquad low/high-pass FX,
 * DSP callbacks, POS/END syncs, attribute slides, a PCM WAV encoder fed by the data that passes
 * through a channel, FFT data. The output device ("Default") plays nothing: a playing channel is
 * pulled at its rate by a clock thread, so positions, levels, syncs and encoders move with time.
 * Other formats fail with BASS_ERROR_FILEFORM, WAV codecs other than PCM/float with
 * BASS_ERROR_CODEC, FLAC encoding with BASS_ERROR_NOTAVAIL; no plugin (libbassflac.dylib) loads;
 * there is no recording device and no MIDI input. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <math.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>

typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;
#define API __attribute__((visibility("default")))
typedef void (*SYNCPROC)(DWORD h, DWORD chan, DWORD data, void *user);
typedef void (*DSPPROC)(DWORD h, DWORD chan, void *buf, DWORD len, void *user);
typedef void (*DOWNLOADPROC)(const void *buf, DWORD len, void *user);

enum { E_OK = 0, E_MEM = 1, E_FILEOPEN = 2, E_HANDLE = 5, E_POSITION = 7, E_INIT = 8, E_ALREADY = 14,
       E_NOCHAN = 18, E_ILLTYPE = 19, E_ILLPARAM = 20, E_DEVICE = 23, E_NOPLAY = 24, E_NOTFILE = 27,
       E_NONET = 32, E_CREATE = 33, E_NOTAVAIL = 37, E_DECODE = 38, E_FILEFORM = 41, E_CODEC = 44, E_ENDED = 45 };
#define F_8BITS 1
#define F_LOOP 4
#define F_FLOAT 256
#define F_AUTOFREE 0x40000
#define F_DECODE 0x200000
#define F_FREESOURCE 0x10000
#define MIX_END 0x10000
#define MIX_NONSTOP 0x20000
#define CH_MATRIX 0x10000
#define CH_PAUSE 0x20000
#define CH_DOWNMIX 0x400000
#define SYNC_POS 0
#define SYNC_END 2
#define SYNC_ONETIME 0x80000000u
enum { A_FREQ = 1, A_VOL = 2, A_PAN = 3, A_CPU = 7, A_TEMPO = 0x10000, A_PITCH = 0x10001, A_TFREQ = 0x10002, A_REVDIR = 0x11000 };
enum { K_FREE, K_FILE, K_MEM, K_MIX, K_TEMPO, K_REV, K_DUMMY, K_SAMPLE };
enum { S_STOPPED = 0, S_PLAYING = 1, S_STALLED = 2, S_PAUSED = 3 };
#define MAXC 4096
#define MAXCH 32
#define BLK 4096
#define HIST 16384
#define RSB 256

typedef struct { float prev[MAXCH], cur[MAXCH]; long long ph, one; float *buf; int n, at, primed, tail, done; } Res;   /* phase in 1/one input frames */
typedef struct { DWORD h, type; QWORD param; SYNCPROC proc; void *user; } Sync;
typedef struct { DWORD h; DSPPROC proc; void *user; int prio; } Dsp;
typedef struct { int attr, on, stop; float from, to; double t0, dur; } Slide;
typedef struct Chan {
    DWORD h, flags, ctype, src, samp, mixer, mflags;
    int kind, freq, chans, fmt, origres, max, ended, state, stalled, nsy, ndsp, hpos, hfill, wfxlen;
    FILE *fp; QWORD dofs, fsize, frames, pos; int fbits, ffloat, fbig, fu8, fbpf, fbps;
    float *mem, *matrix, *hist;
    float vol, pan, afreq, tempo, pitch, tfreq, rdir, misc[16];
    Res rt, rm; Slide sl[4]; Sync *sy; Dsp dsp[8];
    double last, acc;
    char *fname; unsigned char wfx[40];
} Chan;
typedef struct { DWORD h, chan; FILE *f; int bits, isf, chans, freq, head; QWORD bytes; } Enc;
typedef struct { DWORD h, chan, kind; int type, mask; float b0, b1, b2, a1, a2, z[MAXCH][2]; } Fx;
typedef struct { SYNCPROC p; DWORD h, c, d; void *u; } Pend;

static Chan ch[MAXC];
static Enc enc[64];
static Fx fx[256];
static DWORD serial = 1, cfgkey[64];
static int cfgval[64], ncfg, inited, device = -1, initfreq = 44100, thread_on;
static pthread_mutex_t lk = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static __thread int err, depth, npend;
static __thread Pend pend[256];

static double tnow(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static void enter(void) { pthread_mutex_lock(&lk); depth++; }
static void leave(void)
{
    depth--; pthread_mutex_unlock(&lk);
    if (depth) return;
    while (npend) {   /* syncs run outside the lock, as BASS runs them outside its mixing */
        Pend p = pend[0]; memmove(pend, pend + 1, --npend * sizeof(Pend));
        p.p(p.h, p.c, p.d, p.u);
    }
}
#define RET(v, e) do { err = (e); leave(); return (v); } while (0)
static DWORD newh(int idx) { serial = (serial + 1) & 0xFFFFF; if (!serial) serial = 1; return (serial << 12) | (DWORD)idx; }
static Chan *get(DWORD h) { Chan *c = &ch[h & 0xFFF]; return (h && c->kind && c->h == h) ? c : NULL; }
static Chan *chanof(DWORD h) { Chan *c = get(h); return (c && c->kind != K_SAMPLE) ? c : NULL; }
static int bpf(Chan *c) { return c->fmt * c->chans; }
static int isdec(Chan *c) { return (c->flags & F_DECODE) != 0; }
static Chan *newchan(int kind)
{
    for (int i = 0; i < MAXC; i++) if (!ch[i].kind) {
        Chan *c = &ch[i]; memset(c, 0, sizeof *c);
        c->kind = kind; c->h = newh(i); c->vol = 1; c->rdir = -1; return c;
    }
    return NULL;
}
static int fmtof(DWORD flags) { return (flags & F_FLOAT) ? 4 : (flags & F_8BITS) ? 1 : 2; }
static unsigned le16(const unsigned char *p) { return p[0] | p[1] << 8; }
static DWORD le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (DWORD)p[3] << 24; }
static unsigned be16(const unsigned char *p) { return p[0] << 8 | p[1]; }
static DWORD be32(const unsigned char *p) { return (DWORD)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static void queue(SYNCPROC p, DWORD h, DWORD c, DWORD d, void *u) { if (npend < 256) pend[npend++] = (Pend){ p, h, c, d, u }; }

/* ---------- file formats ---------- */
static int parse_wav(Chan *c, FILE *f, QWORD base, QWORD end)
{
    unsigned char b[40]; QWORD p = base + 12, dsz64 = 0, dofs = 0, dsz = 0; int havefmt = 0, tag = 0;
    while (p + 8 <= end) {
        if (fseeko(f, p, SEEK_SET) || fread(b, 1, 8, f) != 8) break;
        QWORD sz = le32(b + 4);
        if (!memcmp(b, "ds64", 4) && fread(b, 1, 16, f) == 16) dsz64 = le32(b + 8) | (QWORD)le32(b + 12) << 32;
        else if (!memcmp(b, "fmt ", 4)) {
            c->wfxlen = sz < 40 ? (int)sz : 40;
            if (fread(c->wfx, 1, c->wfxlen, f) != (size_t)c->wfxlen || c->wfxlen < 16) return E_FILEFORM;
            tag = le16(c->wfx); c->chans = le16(c->wfx + 2); c->freq = le32(c->wfx + 4);
            c->fbpf = le16(c->wfx + 12); c->fbits = le16(c->wfx + 14); havefmt = 1;
            if (tag == 0xFFFE && c->wfxlen >= 26) { tag = le16(c->wfx + 24); c->origres = le16(c->wfx + 18); }
        } else if (!memcmp(b, "data", 4)) {
            dofs = p + 8; dsz = (sz == 0xFFFFFFFF && dsz64) ? dsz64 : sz;
            if (havefmt) break;
        }
        p += 8 + sz + (sz & 1);
    }
    if (!havefmt || !dofs) return E_FILEFORM;
    if (tag != 1 && tag != 3) return E_CODEC;
    c->ffloat = tag == 3; c->fu8 = c->fbits == 8;
    c->ctype = c->ffloat ? 0x50003 : 0x50001;
    c->dofs = dofs; if (dofs + dsz > end) dsz = end - dofs;
    c->frames = c->fbpf ? dsz / c->fbpf : 0;
    return 0;
}
static double ext80(const unsigned char *b)
{
    int e = ((b[0] & 0x7F) << 8) | b[1]; QWORD m = 0;
    for (int i = 2; i < 10; i++) m = m << 8 | b[i];
    double v = ldexp((double)m, e - 16383 - 63);
    return (b[0] & 0x80) ? -v : v;
}
static int parse_aiff(Chan *c, FILE *f, QWORD base, QWORD end, int aifc)
{
    unsigned char b[30]; QWORD p = base + 12, dofs = 0, dsz = 0; int havecomm = 0;
    while (p + 8 <= end) {
        if (fseeko(f, p, SEEK_SET) || fread(b, 1, 8, f) != 8) break;
        QWORD sz = be32(b + 4);
        if (!memcmp(b, "COMM", 4) && sz >= 18 && fread(b, 1, sz < 22 ? sz : 22, f) >= 18) {
            c->chans = be16(b); c->fbits = be16(b + 6); c->freq = (int)(ext80(b + 8) + 0.5); c->fbig = 1; havecomm = 1;
            if (aifc && sz >= 22) {
                if (!memcmp(b + 18, "sowt", 4)) c->fbig = 0;
                else if (!memcmp(b + 18, "fl32", 4) || !memcmp(b + 18, "FL32", 4)) { c->ffloat = 1; c->fbits = 32; }
                else if (!memcmp(b + 18, "fl64", 4) || !memcmp(b + 18, "FL64", 4)) { c->ffloat = 1; c->fbits = 64; }
                else if (memcmp(b + 18, "NONE", 4) && memcmp(b + 18, "twos", 4)) return E_CODEC;
            }
        } else if (!memcmp(b, "SSND", 4) && fread(b, 1, 8, f) == 8) {
            dofs = p + 16 + be32(b); dsz = sz >= 8 + be32(b) ? sz - 8 - be32(b) : 0;
        }
        p += 8 + sz + (sz & 1);
    }
    if (!havecomm || !dofs) return E_FILEFORM;
    c->fbpf = c->chans * ((c->fbits + 7) / 8);
    if (dofs + dsz > end) dsz = end - dofs;
    c->dofs = dofs; c->frames = c->fbpf ? dsz / c->fbpf : 0; c->ctype = 0x10006;
    unsigned char *w = c->wfx; int bytes = (c->fbits + 7) / 8;   /* WAVEFORMATEX for BASS_TAG_WAVEFORMAT */
    w[0] = c->ffloat ? 3 : 1; w[1] = 0; w[2] = c->chans; w[3] = c->chans >> 8;
    for (int i = 0; i < 4; i++) { w[4 + i] = (DWORD)c->freq >> (8 * i); w[8 + i] = (DWORD)(c->freq * c->chans * bytes) >> (8 * i); }
    w[12] = c->chans * bytes; w[13] = 0; w[14] = c->fbits; w[15] = 0; w[16] = w[17] = 0; c->wfxlen = 18;
    return 0;
}
static int open_file(Chan *c, FILE *f, QWORD base, QWORD len)
{
    unsigned char h[12];
    fseeko(f, 0, SEEK_END); c->fsize = ftello(f);
    QWORD end = len ? base + len : c->fsize; if (end > c->fsize) end = c->fsize;
    if (fseeko(f, base, SEEK_SET) || fread(h, 1, 12, f) != 12) return E_FILEFORM;
    int r;
    if ((!memcmp(h, "RIFF", 4) || !memcmp(h, "RF64", 4)) && !memcmp(h + 8, "WAVE", 4)) r = parse_wav(c, f, base, end);
    else if (!memcmp(h, "FORM", 4) && (!memcmp(h + 8, "AIFF", 4) || !memcmp(h + 8, "AIFC", 4))) r = parse_aiff(c, f, base, end, h[11] == 'C');
    else return E_FILEFORM;
    if (r) return r;
    c->fbps = (c->fbits + 7) / 8;
    if (c->chans < 1 || c->chans > MAXCH || c->freq <= 0 || !c->fbpf || c->fbpf < c->fbps * c->chans) return E_FILEFORM;
    if (c->ffloat ? (c->fbits != 32 && c->fbits != 64) : (c->fbits < 8 || c->fbits > 32)) return E_CODEC;
    if (!c->origres) c->origres = c->fbits;
    c->fp = f; c->kind = K_FILE;
    return 0;
}
static float sample_in(Chan *c, const unsigned char *p)
{
    switch (c->fbps) {
    case 1: return c->fu8 ? (p[0] - 128) / 128.0f : (int8_t)p[0] / 128.0f;
    case 2: return (int16_t)(c->fbig ? be16(p) : le16(p)) / 32768.0f;
    case 3: { int32_t v = c->fbig ? (p[0] << 24 | p[1] << 16 | p[2] << 8) : (p[2] << 24 | p[1] << 16 | p[0] << 8); return v / 2147483648.0f; }
    case 4: { DWORD v = c->fbig ? be32(p) : le32(p); if (c->ffloat) { float f; memcpy(&f, &v, 4); return f; } return (int32_t)v / 2147483648.0f; }
    default: { QWORD v = c->fbig ? (QWORD)be32(p) << 32 | be32(p + 4) : (QWORD)le32(p + 4) << 32 | le32(p); double d; memcpy(&d, &v, 8); return (float)d; }
    }
}
static int file_read(Chan *c, float *out, int n)
{
    unsigned char buf[16384];
    if ((QWORD)n > c->frames - c->pos) n = (int)(c->frames - c->pos);
    int done = 0;
    while (done < n) {
        int k = sizeof buf / c->fbpf; if (k > n - done) k = n - done;
        if (fseeko(c->fp, c->dofs + (c->pos + done) * c->fbpf, SEEK_SET)) break;
        int got = (int)fread(buf, c->fbpf, k, c->fp);
        for (int i = 0; i < got; i++)
            for (int j = 0; j < c->chans; j++) out[(done + i) * c->chans + j] = sample_in(c, buf + i * c->fbpf + j * c->fbps);
        done += got; if (got < k) break;
    }
    c->pos += done; return done;
}

/* ---------- processing chain ---------- */
static int pull(Chan *c, float *out, int n);
static int rs_read(Res *r, Chan *s, float *out, int n, double from, double to)
{
    int sc = s->chans, o = 0;
    long long one = llround(to * 1000), step = llround(from * 1000);
    if (!r->buf) r->buf = malloc(RSB * MAXCH * sizeof(float));
    if (!r->primed) { memset(r->prev, 0, sizeof r->prev); memset(r->cur, 0, sizeof r->cur); r->ph = 2 * one; r->n = r->at = r->tail = r->done = 0; r->primed = 1; }
    else if (r->one != one) r->ph = (long long)((double)r->ph * one / r->one);
    r->one = one;
    while (o < n) {
        while (r->ph >= one) {
            if (r->at >= r->n) {
                r->at = 0; r->n = pull(s, r->buf, RSB);
                if (r->n <= 0) {   /* past the last input frame once, holding it, so the output lasts as long as the input */
                    r->n = 0; if (r->tail || r->ph >= 2 * one) { r->done = 1; return o; }
                    r->tail = 1; memcpy(r->prev, r->cur, sc * sizeof(float)); r->ph -= one; continue;
                }
            }
            memcpy(r->prev, r->cur, sc * sizeof(float)); memcpy(r->cur, r->buf + r->at * sc, sc * sizeof(float));
            r->at++; r->ph -= one;
        }
        float t = (float)((double)r->ph / one);
        for (int i = 0; i < sc; i++) out[o * sc + i] = r->prev[i] + (r->cur[i] - r->prev[i]) * t;
        r->ph += step; o++;
    }
    return o;
}
static QWORD pos_frames(Chan *c)
{
    if (c->kind == K_TEMPO || c->kind == K_REV) { Chan *s = chanof(c->src); return s ? pos_frames(s) : 0; }
    return c->pos;
}
static QWORD len_frames(Chan *c)
{
    if (c->kind == K_TEMPO || c->kind == K_REV) { Chan *s = chanof(c->src); return s ? len_frames(s) : 0; }
    return c->frames;
}
static int set_pos(Chan *c, QWORD fr)
{
    c->ended = 0; c->rt.primed = c->rm.primed = 0;
    if (c->kind == K_TEMPO || c->kind == K_REV) { Chan *s = chanof(c->src); return s ? set_pos(s, fr) : E_HANDLE; }
    if (c->kind == K_FILE || c->kind == K_MEM) { if (fr > c->frames) return E_POSITION; }
    else if (c->kind != K_MIX) return E_NOTAVAIL;
    c->pos = fr; return 0;
}
static void route(Chan *m, Chan *s, const float *in, int n, float *out)
{
    int mc = m->chans, sc = s->chans, pair = (s->mflags >> 24) & 15, side = (s->mflags >> 28) & 3;
    float v = s->vol, gl = s->pan > 0 ? 1 - s->pan : 1, gr = s->pan < 0 ? 1 + s->pan : 1;
    for (int f = 0; f < n; f++) {
        const float *x = in + f * sc; float *y = out + f * mc;
        if (s->matrix) {
            for (int o = 0; o < mc; o++) { float a = 0; for (int i = 0; i < sc; i++) a += s->matrix[o * sc + i] * x[i]; y[o] += a * v; }
        } else if (pair || side) {
            int base = (pair ? pair - 1 : 0) * 2;
            if (side) {
                float a = 0; for (int i = 0; i < sc; i++) a += x[i];
                int t = base + side - 1; if (t < mc) y[t] += a / sc * v;
            } else for (int k = 0; k < 2; k++) if (base + k < mc) y[base + k] += x[sc == 1 ? 0 : k < sc ? k : 0] * v * (k ? gr : gl);
        } else if (sc == 1) {
            y[0] += x[0] * v * (mc > 1 ? gl : 1); if (mc > 1) y[1] += x[0] * v * gr;
        } else for (int i = 0; i < sc; i++) {
            int o = i < mc ? i : (s->mflags & CH_DOWNMIX) ? i % mc : -1;
            if (o >= 0) y[o] += x[i] * v * (o == 0 ? gl : o == 1 ? gr : 1);
        }
    }
}
static void free_chan(Chan *c);
static int mix(Chan *m, float *out, int n)
{
    memset(out, 0, (size_t)n * m->chans * sizeof(float));
    float *tmp = malloc((size_t)n * MAXCH * sizeof(float)); int maxn = 0, active = 0;
    for (int i = 0; i < MAXC; i++) {
        Chan *s = &ch[i];
        if (!s->kind || s->mixer != m->h || (s->ended && (!s->rm.primed || s->rm.done)) || (s->mflags & CH_PAUSE)) continue;
        active++;
        double rate = s->afreq > 0 ? s->afreq : s->freq;
        int got = (rate == m->freq && !s->rm.primed) ? pull(s, tmp, n) : rs_read(&s->rm, s, tmp, n, rate, m->freq);
        if (got > 0) route(m, s, tmp, got, out);
        if (got > maxn) maxn = got;
        if (got < n && s->ended && (s->mflags & F_AUTOFREE)) free_chan(s);
    }
    free(tmp);
    if (m->flags & MIX_NONSTOP) maxn = n;
    if (!active && (m->flags & MIX_END)) m->ended = 1;
    m->stalled = maxn == 0; m->pos += maxn;
    return maxn;
}
static int produce(Chan *c, float *out, int n)
{
    switch (c->kind) {
    case K_FILE: case K_MEM: {
        int t = 0;
        while (t < n) {
            int k;
            if (c->kind == K_FILE) k = file_read(c, out + t * c->chans, n - t);
            else {
                k = (QWORD)(n - t) > c->frames - c->pos ? (int)(c->frames - c->pos) : n - t;
                memcpy(out + t * c->chans, c->mem + c->pos * c->chans, (size_t)k * c->chans * sizeof(float)); c->pos += k;
            }
            t += k;
            if (t < n) { if ((c->flags & F_LOOP) && c->frames && c->pos >= c->frames) c->pos = 0; else break; }
        }
        return t;
    }
    case K_TEMPO: {
        Chan *s = chanof(c->src); if (!s) return 0;
        double rate = c->tfreq > 0 ? c->tfreq : s->freq;
        return (rate == s->freq && !c->rt.primed) ? pull(s, out, n) : rs_read(&c->rt, s, out, n, rate, s->freq);
    }
    case K_REV: {
        Chan *s = chanof(c->src); if (!s) return 0;
        if (c->rdir >= 0) return pull(s, out, n);
        if (s->kind != K_FILE && s->kind != K_MEM) return 0;
        QWORD p = s->pos; int k = (QWORD)n < p ? n : (int)p;
        if (!k) return 0;
        s->pos = p - k; s->ended = 0;
        int got = pull(s, out, k), sc = s->chans;
        for (int a = 0, b = got - 1; a < b; a++, b--)
            for (int j = 0; j < sc; j++) { float t = out[a * sc + j]; out[a * sc + j] = out[b * sc + j]; out[b * sc + j] = t; }
        s->pos = p - k; return got;
    }
    case K_MIX: return mix(c, out, n);
    default: return 0;
    }
}
static void fx_apply(Chan *c, float *b, int n)
{
    for (int k = 0; k < 256; k++) {
        Fx *x = &fx[k]; if (!x->h || x->chan != c->h || !x->type) continue;
        for (int j = 0; j < c->chans && j < MAXCH; j++) {
            if (!(x->mask & (1 << j))) continue;
            float z1 = x->z[j][0], z2 = x->z[j][1];
            for (int f = 0; f < n; f++) {   /* transposed direct form II */
                float in = b[f * c->chans + j], o = x->b0 * in + z1;
                z1 = x->b1 * in - x->a1 * o + z2; z2 = x->b2 * in - x->a2 * o; b[f * c->chans + j] = o;
            }
            x->z[j][0] = z1; x->z[j][1] = z2;
        }
    }
}
static void enc_write(Enc *e, const float *b, int n)
{
    int cnt = n * e->chans, bytes = e->bits / 8; unsigned char *out = malloc((size_t)cnt * 4 + 1), *p = out;
    for (int i = 0; i < cnt; i++, p += bytes) {
        float v = b[i];
        if (e->isf) { memcpy(p, &v, 4); continue; }
        v = v > 1 ? 1 : v < -1 ? -1 : v;
        if (bytes == 1) { *p = (unsigned char)lrintf(v * 127 + 128); continue; }
        int64_t s = llrint((double)v * (bytes == 2 ? 32768.0 : bytes == 3 ? 8388608.0 : 2147483648.0));
        int64_t mx = bytes == 2 ? 32767 : bytes == 3 ? 8388607 : 2147483647; if (s > mx) s = mx;
        for (int k = 0; k < bytes; k++) p[k] = (unsigned char)(s >> (8 * k));
    }
    fwrite(out, 1, p - out, e->f); e->bytes += p - out; free(out);
}
static void enc_close(Enc *e)
{
    if (e->head) {   /* the sizes in the WAV header */
        DWORD riff = (DWORD)(e->bytes + 36), data = (DWORD)e->bytes;
        fseek(e->f, 4, SEEK_SET); fwrite(&riff, 4, 1, e->f); fseek(e->f, 40, SEEK_SET); fwrite(&data, 4, 1, e->f);
    }
    fclose(e->f); memset(e, 0, sizeof *e);
}
static void post(Chan *c, float *b, int n)
{
    if (n <= 0) return;
    fx_apply(c, b, n);
    for (int i = 0; i < c->ndsp; i++) c->dsp[i].proc(c->dsp[i].h, c->h, b, (DWORD)(n * c->chans * 4), c->dsp[i].user);
    for (int i = 0; i < 64; i++) if (enc[i].h && enc[i].chan == c->h) enc_write(&enc[i], b, n);
    if (!c->hist) c->hist = calloc((size_t)HIST * c->chans, sizeof(float));
    for (int f = 0; f < n; f++) { memcpy(c->hist + c->hpos * c->chans, b + f * c->chans, c->chans * sizeof(float)); c->hpos = (c->hpos + 1) % HIST; }
    c->hfill = c->hfill + n > HIST ? HIST : c->hfill + n;
}
static int pull(Chan *c, float *out, int n)
{
    DWORD h = c->h; QWORD before = pos_frames(c) * bpf(c); int was = c->ended;
    int got = produce(c, out, n);
    if (c->h != h) return got;
    post(c, out, got);
    QWORD after = pos_frames(c) * bpf(c), lo = before < after ? before : after, hi = before < after ? after : before;
    int end = c->kind == K_MIX ? c->ended : got < n;
    if (end) c->ended = 1;
    for (int i = 0; i < c->nsy; i++) {
        Sync *y = &c->sy[i]; DWORD t = y->type & 0xFFFFFF;
        int fire = (t == SYNC_POS && y->param >= lo && y->param < hi) || (t == SYNC_END && end && !was);
        if (!fire) continue;
        queue(y->proc, y->h, c->h, 0, y->user);
        if (y->type & SYNC_ONETIME) { c->sy[i--] = c->sy[--c->nsy]; }
    }
    return got;
}
static int hist_last(Chan *c, float *out, int n)
{
    memset(out, 0, (size_t)n * c->chans * sizeof(float));
    if (!c->hist) return n;
    int k = n < c->hfill ? n : c->hfill;
    for (int i = 0; i < k; i++) {
        int src = (c->hpos - k + i + HIST) % HIST;
        memcpy(out + (n - k + i) * c->chans, c->hist + src * c->chans, c->chans * sizeof(float));
    }
    return n;
}
static void conv_out(const float *in, void *dst, int cnt, int sz)
{
    if (sz == 4) { memcpy(dst, in, (size_t)cnt * 4); return; }
    for (int i = 0; i < cnt; i++) {
        float v = in[i];
        if (sz == 2) { long s = lrintf(v * 32768); ((int16_t *)dst)[i] = (int16_t)(s > 32767 ? 32767 : s < -32768 ? -32768 : s); }
        else { long s = lrintf(v * 128 + 128); ((uint8_t *)dst)[i] = (uint8_t)(s > 255 ? 255 : s < 0 ? 0 : s); }
    }
}
static void conv_in(const void *src, float *out, int cnt, int sz)
{
    for (int i = 0; i < cnt; i++)
        out[i] = sz == 4 ? ((const float *)src)[i] : sz == 2 ? ((const int16_t *)src)[i] / 32768.0f : (((const uint8_t *)src)[i] - 128) / 128.0f;
}
static void fft(float *re, float *im, int n)
{
    for (int i = 1, j = 0; i < n; i++) {
        int bit = n >> 1; for (; j & bit; bit >>= 1) j ^= bit; j ^= bit;
        if (i < j) { float t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
    }
    for (int len = 2; len <= n; len <<= 1) {
        double a = -2 * M_PI / len;
        for (int i = 0; i < n; i += len)
            for (int k = 0; k < len / 2; k++) {
                float wr = (float)cos(a * k), wi = (float)sin(a * k);
                float *ur = &re[i + k], *ui = &im[i + k], *vr = &re[i + k + len / 2], *vi = &im[i + k + len / 2];
                float xr = *vr * wr - *vi * wi, xi = *vr * wi + *vi * wr;
                *vr = *ur - xr; *vi = *ui - xi; *ur += xr; *ui += xi;
            }
    }
}
static void slides(Chan *c, double now);

/* ---------- clock thread: the output device that plays nothing ---------- */
static void *clock_thread(void *arg)
{
    float *buf = malloc((size_t)BLK * MAXCH * sizeof(float));
    for (;;) {
        usleep(5000);
        enter();
        double now = tnow();
        for (int i = 0; i < MAXC; i++) {
            Chan *c = &ch[i];
            if (!c->kind || c->kind == K_SAMPLE) continue;
            slides(c, now);
            if (c->state != S_PLAYING || isdec(c) || !c->kind) continue;
            double rate = c->afreq > 0 ? c->afreq : c->freq;
            c->acc += (now - c->last) * rate; c->last = now;
            if (c->acc > rate / 2) c->acc = rate / 2;
            while (c->acc >= 1 && c->state == S_PLAYING) {
                int k = c->acc > BLK ? BLK : (int)c->acc, got = pull(c, buf, k);
                c->acc -= k;
                if (got < k) {
                    c->acc = 0;
                    if (c->ended) { c->state = S_STOPPED; if (c->flags & F_AUTOFREE) free_chan(c); }
                    break;
                }
            }
        }
        leave();
    }
    return arg;
}

/* ---------- bass: setup ---------- */
API DWORD BASS_GetVersion(void) { return 0x02041100; }
API int BASS_ErrorGetCode(void) { return err; }
API BOOL BASS_SetConfig(DWORD opt, DWORD val)
{
    enter();
    int i = 0; while (i < ncfg && cfgkey[i] != opt) i++;
    if (i == ncfg) { if (ncfg == 64) RET(0, E_ILLTYPE); ncfg++; }
    cfgkey[i] = opt; cfgval[i] = (int)val; RET(1, E_OK);
}
API DWORD BASS_GetConfig(DWORD opt)
{
    enter();
    for (int i = 0; i < ncfg; i++) if (cfgkey[i] == opt) RET((DWORD)cfgval[i], E_OK);
    RET((DWORD)-1, E_ILLTYPE);
}
typedef struct { const char *name, *driver; DWORD flags; } DEVINFO;
API BOOL BASS_GetDeviceInfo(DWORD dev, DEVINFO *info)
{
    if (dev > 1 || !info) { err = E_DEVICE; return 0; }
    info->name = dev ? "Default" : "No sound"; info->driver = dev ? "null" : "";
    info->flags = 1 | (dev == 1 ? 2 : 0) | (inited && device == (int)dev ? 4 : 0);
    err = E_OK; return 1;
}
API BOOL BASS_Init(int dev, DWORD freq, DWORD flags, void *win, void *clsid)
{
    enter();
    if (dev == -1) dev = 1;
    if (dev < 0 || dev > 1) RET(0, E_DEVICE);
    if (inited) RET(0, E_ALREADY);
    inited = 1; device = dev; initfreq = freq ? (int)freq : 44100;
    if (!thread_on) { pthread_t t; pthread_attr_t a; pthread_attr_init(&a); pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
        if (!pthread_create(&t, &a, clock_thread, NULL)) thread_on = 1; }
    RET(1, E_OK);
}
API BOOL BASS_Free(void)
{
    enter();
    if (!inited) RET(0, E_INIT);
    for (int i = 0; i < MAXC; i++) if (ch[i].kind) free_chan(&ch[i]);
    inited = 0; RET(1, E_OK);
}
API BOOL BASS_SetDevice(DWORD dev) { if (!inited || (int)dev != device) { err = dev > 1 ? E_DEVICE : E_INIT; return 0; } err = E_OK; return 1; }
API DWORD BASS_GetDevice(void) { if (!inited) { err = E_INIT; return (DWORD)-1; } err = E_OK; return (DWORD)device; }
API BOOL BASS_Start(void) { err = inited ? E_OK : E_INIT; return inited; }
typedef struct { DWORD flags, hwsize, hwfree, freesam, free3d, minrate, maxrate; BOOL eax; DWORD minbuf, dsver, latency, initflags, speakers, freq; } INFO;
API BOOL BASS_GetInfo(INFO *i)
{
    if (!inited) { err = E_INIT; return 0; }
    memset(i, 0, sizeof *i); i->minrate = 8000; i->maxrate = 384000; i->speakers = 2; i->freq = initfreq; i->minbuf = 10;
    err = E_OK; return 1;
}
/* there are no add-on decoders (the FLAC plugin among them): loading one fails as for a file that is missing or not a plugin */
API DWORD BASS_PluginLoad(const char *file, DWORD flags) { err = file && !access(file, R_OK) ? E_FILEFORM : E_FILEOPEN; return 0; }
API BOOL BASS_PluginFree(DWORD h) { err = h ? E_HANDLE : E_OK; return !h; }
API BOOL BASS_RecordInit(int dev) { err = E_DEVICE; return 0; }   /* no recording device */
API DWORD BASS_RecordStart(DWORD freq, DWORD chans, DWORD flags, void *proc, void *user) { err = E_INIT; return 0; }
API BOOL BASS_RecordFree(void) { err = E_INIT; return 0; }

/* ---------- streams ---------- */
static DWORD finish_stream(Chan *c, FILE *f, QWORD ofs, QWORD len, DWORD flags, const char *name)
{
    int r = open_file(c, f, ofs, len);
    if (r) { fclose(f); memset(c, 0, sizeof *c); RET(0, r); }
    c->flags = flags & ~0x80000000u; c->fmt = fmtof(flags);
    if (name) c->fname = strdup(name);
    RET(c->h, E_OK);
}
API DWORD BASS_StreamCreateFile(BOOL mem, const void *file, QWORD ofs, QWORD len, DWORD flags)
{
    enter();
    if (!inited) RET(0, E_INIT);
    if (!file) RET(0, E_FILEOPEN);
    FILE *f = mem ? fmemopen((void *)file, len, "rb") : fopen(file, "rb");
    if (!f) RET(0, E_FILEOPEN);
    Chan *c = newchan(K_FILE); if (!c) { fclose(f); RET(0, E_MEM); }
    return finish_stream(c, f, mem ? 0 : ofs, mem ? 0 : len, flags, mem ? NULL : file);
}
API DWORD BASS_StreamCreateURL(const char *url, DWORD ofs, DWORD flags, DOWNLOADPROC proc, void *user)
{
    enter();
    if (!inited) RET(0, E_INIT);
    if (!url) RET(0, E_FILEOPEN);
    if (!strncmp(url, "file://", 7)) { leave(); return BASS_StreamCreateFile(0, url + 7, ofs, 0, flags); }
    if (strncmp(url, "http://", 7)) RET(0, E_NONET);   /* only plain HTTP is fetched */
    char host[256], port[8] = "80"; const char *p = url + 7, *path = strchr(p, '/'); if (!path) path = "/";
    size_t hl = (size_t)(path - p) < sizeof host - 1 ? (size_t)(path - p) : sizeof host - 1;
    memcpy(host, p, hl); host[hl] = 0;
    char *colon = strchr(host, ':'); if (colon) { *colon = 0; snprintf(port, sizeof port, "%s", colon + 1); }
    struct addrinfo hints = { 0 }, *ai; hints.ai_socktype = SOCK_STREAM;
    leave();   /* the download runs outside the lock */
    if (getaddrinfo(host, port, &hints, &ai)) { err = E_NONET; return 0; }
    int s = socket(ai->ai_family, SOCK_STREAM, 0);
    if (s < 0 || connect(s, ai->ai_addr, ai->ai_addrlen)) { if (s >= 0) close(s); freeaddrinfo(ai); err = E_FILEOPEN; return 0; }
    freeaddrinfo(ai);
    char req[2048]; int rl = snprintf(req, sizeof req, "GET %s HTTP/1.0\r\nHost: %s\r\nRange: bytes=%u-\r\n\r\n", path, host, ofs);
    if (send(s, req, rl, 0) != rl) { close(s); err = E_FILEOPEN; return 0; }
    FILE *f = tmpfile(); char buf[16384]; int n, inbody = 0, status = 0; size_t hdr = 0; char head[8192];
    while (f && (n = (int)recv(s, buf, sizeof buf, 0)) > 0) {
        char *b = buf;
        if (!inbody) {
            size_t k = hdr + n < sizeof head ? (size_t)n : sizeof head - hdr - 1;
            memcpy(head + hdr, buf, k); hdr += k; head[hdr] = 0;
            char *e = strstr(head, "\r\n\r\n"); if (!e) continue;
            sscanf(head, "HTTP/%*s %d", &status); inbody = 1;
            size_t used = (size_t)(e + 4 - head) - (hdr - k); b = buf + used; n -= (int)used;
        }
        if (n > 0) { fwrite(b, 1, n, f); if (proc) proc(b, (DWORD)n, user); }
    }
    close(s);
    if (proc) proc(NULL, 0, user);
    if (!f || status < 200 || status >= 300) { if (f) fclose(f); err = E_FILEOPEN; return 0; }
    enter();
    Chan *c = newchan(K_FILE); if (!c) { fclose(f); RET(0, E_MEM); }
    return finish_stream(c, f, 0, 0, flags, url);
}
API DWORD BASS_StreamCreate(DWORD freq, DWORD chans, DWORD flags, void *proc, void *user)
{
    enter();
    if (!inited) RET(0, E_INIT);
    if (proc) RET(0, E_NOTAVAIL);   /* only the dummy stream (proc = 0) */
    if (!freq || !chans || chans > MAXCH) RET(0, E_ILLPARAM);
    Chan *c = newchan(K_DUMMY); if (!c) RET(0, E_MEM);
    c->freq = (int)freq; c->chans = (int)chans; c->flags = flags; c->fmt = fmtof(flags); c->ctype = 0x18000;
    RET(c->h, E_OK);
}
static void free_chan(Chan *c)
{
    DWORD h = c->h; int fs = (c->kind == K_TEMPO || c->kind == K_REV) && (c->flags & F_FREESOURCE); DWORD src = c->src;
    for (int i = 0; i < MAXC; i++) {
        if (ch[i].kind && ch[i].mixer == h) { ch[i].mixer = 0; free(ch[i].matrix); ch[i].matrix = NULL; }
        if (c->kind == K_SAMPLE && ch[i].kind && ch[i].samp == h && &ch[i] != c) free_chan(&ch[i]);
    }
    for (int i = 0; i < 64; i++) if (enc[i].h && enc[i].chan == h) enc_close(&enc[i]);
    for (int i = 0; i < 256; i++) if (fx[i].chan == h) memset(&fx[i], 0, sizeof fx[i]);
    if (c->fp) fclose(c->fp);
    if (c->kind == K_SAMPLE) free(c->mem);
    free(c->matrix); free(c->hist); free(c->sy); free(c->rt.buf); free(c->rm.buf); free(c->fname);
    memset(c, 0, sizeof *c);
    if (fs) { Chan *s = chanof(src); if (s) free_chan(s); }
}
API BOOL BASS_StreamFree(DWORD h)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    free_chan(c); RET(1, E_OK);
}
API QWORD BASS_StreamGetFilePosition(DWORD h, DWORD mode)
{
    enter();
    Chan *c = chanof(h); if (!c) RET((QWORD)-1, E_HANDLE);
    while (c && (c->kind == K_TEMPO || c->kind == K_REV)) c = chanof(c->src);
    if (!c || !c->fp) RET((QWORD)-1, E_NOTFILE);
    switch (mode) {
    case 0: RET(c->dofs + c->pos * c->fbpf, E_OK);
    case 1: case 2: RET(c->fsize, E_OK);
    case 3: RET(c->dofs, E_OK);
    case 4: RET(1, E_OK);
    default: RET((QWORD)-1, E_NOTAVAIL);
    }
}

/* ---------- channels ---------- */
API double BASS_ChannelBytes2Seconds(DWORD h, QWORD pos)
{
    enter();
    Chan *c = get(h); if (!c || (long long)pos < 0) RET(-1.0, c ? E_ILLPARAM : E_HANDLE);
    RET((double)(pos / bpf(c)) / c->freq, E_OK);
}
API QWORD BASS_ChannelSeconds2Bytes(DWORD h, double sec)
{
    enter();
    Chan *c = get(h); if (!c || sec < 0) RET((QWORD)-1, c ? E_ILLPARAM : E_HANDLE);
    RET((QWORD)(sec * c->freq) * bpf(c), E_OK);
}
typedef struct { DWORD freq, chans, flags, ctype, origres, plugin, sample; const char *filename; } CHANINFO;
API BOOL BASS_ChannelGetInfo(DWORD h, CHANINFO *i)
{
    enter();
    Chan *c = chanof(h); if (!c || !i) RET(0, E_HANDLE);
    i->freq = c->freq; i->chans = c->chans; i->ctype = c->ctype; i->origres = c->origres; i->plugin = 0;
    i->flags = (c->flags & ~(F_FLOAT | F_8BITS)) | (c->fmt == 4 ? F_FLOAT : c->fmt == 1 ? F_8BITS : 0);
    i->sample = c->kind == K_MEM ? c->samp : 0; i->filename = c->fname;
    RET(1, E_OK);
}
API void *BASS_ChannelGetTags(DWORD h, DWORD tags)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(NULL, E_HANDLE);
    while (c && (c->kind == K_TEMPO || c->kind == K_REV)) c = chanof(c->src);
    if (tags == 0x4000 && c && c->wfxlen) RET(c->wfx, E_OK);   /* BASS_TAG_WAVEFORMAT */
    RET(NULL, E_NOTAVAIL);
}
API DWORD BASS_ChannelIsActive(DWORD h)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(S_STOPPED, E_HANDLE);
    if (isdec(c)) RET(c->mixer && (c->mflags & CH_PAUSE) ? S_PAUSED : c->ended ? S_STOPPED : S_PLAYING, E_OK);
    RET(c->state == S_PLAYING && c->stalled ? S_STALLED : c->state, E_OK);
}
API BOOL BASS_ChannelPlay(DWORD h, BOOL restart)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (isdec(c) || c->kind == K_DUMMY) RET(0, E_DECODE);
    if (!inited) RET(0, E_INIT);
    if (restart || c->ended) { set_pos(c, 0); c->hfill = 0; }
    if (c->state != S_PLAYING) { c->last = tnow(); c->acc = 0; }
    c->state = S_PLAYING; c->stalled = 0;
    RET(1, E_OK);
}
API BOOL BASS_ChannelStop(DWORD h)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (isdec(c)) c->ended = c->rm.done = 1; else c->state = S_STOPPED;   /* a stop drops what the mixer's resampler holds */
    RET(1, E_OK);
}
API BOOL BASS_ChannelPause(DWORD h)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (isdec(c)) RET(0, E_DECODE);
    if (c->state != S_PLAYING) RET(0, c->state == S_PAUSED ? E_ALREADY : E_NOPLAY);
    c->state = S_PAUSED; RET(1, E_OK);
}
static int setattr(Chan *c, DWORD a, float v)
{
    switch (a) {
    case A_FREQ: c->afreq = v; return 1;
    case A_VOL: c->vol = v; return 1;
    case A_PAN: c->pan = v < -1 ? -1 : v > 1 ? 1 : v; return 1;
    case A_CPU: return 0;
    case A_TEMPO: case A_PITCH: case A_TFREQ:
        if (c->kind != K_TEMPO) return 0;
        if (a == A_TEMPO) c->tempo = v; else if (a == A_PITCH) c->pitch = v; else c->tfreq = v;
        return 1;
    case A_REVDIR: if (c->kind != K_REV) return 0; c->rdir = v < 0 ? -1 : 1; return 1;
    default: if (a < 16) { c->misc[a] = v; return 1; } return 0;
    }
}
static float getattr(Chan *c, DWORD a)
{
    switch (a) {
    case A_FREQ: return c->afreq > 0 ? c->afreq : c->freq;
    case A_VOL: return c->vol;
    case A_PAN: return c->pan;
    case A_CPU: return 0;
    case A_TEMPO: return c->tempo;
    case A_PITCH: return c->pitch;
    case A_TFREQ: { Chan *s = chanof(c->src); return c->tfreq > 0 ? c->tfreq : s ? s->freq : c->freq; }
    case A_REVDIR: return c->rdir;
    default: return a < 16 ? c->misc[a] : 0;
    }
}
static int attr_ok(Chan *c, DWORD a) { return a == A_CPU || (a == A_REVDIR ? c->kind == K_REV : a >= A_TEMPO ? c->kind == K_TEMPO : a < 16); }
API BOOL BASS_ChannelSetAttribute(DWORD h, DWORD a, float v)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    for (int i = 0; i < 4; i++) if (c->sl[i].on && c->sl[i].attr == (int)a) c->sl[i].on = 0;
    int ok = setattr(c, a, v); RET(ok, ok ? E_OK : E_ILLTYPE);
}
API BOOL BASS_ChannelGetAttribute(DWORD h, DWORD a, float *v)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (!attr_ok(c, a)) RET(0, E_ILLTYPE);
    *v = getattr(c, a); RET(1, E_OK);
}
static void slides(Chan *c, double now)
{
    for (int i = 0; i < 4; i++) {
        Slide *s = &c->sl[i]; if (!s->on) continue;
        double t = s->dur > 0 ? (now - s->t0) / s->dur : 1;
        if (t >= 1) { setattr(c, s->attr, s->to); s->on = 0; if (s->stop) { if (isdec(c)) c->ended = 1; else c->state = S_STOPPED; } }
        else setattr(c, s->attr, (float)(s->from + (s->to - s->from) * t));
    }
}
API BOOL BASS_ChannelSlideAttribute(DWORD h, DWORD a, float v, DWORD ms)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    a &= 0xFFFFFF;
    if (!attr_ok(c, a) || a == A_CPU) RET(0, E_ILLTYPE);
    int k = 0; while (k < 3 && c->sl[k].on && c->sl[k].attr != (int)a) k++;
    Slide *s = &c->sl[k]; s->attr = (int)a; s->from = getattr(c, a); s->stop = a == A_VOL && v < 0;
    s->to = s->stop ? 0 : v; s->t0 = tnow(); s->dur = ms / 1000.0; s->on = 1;
    slides(c, s->t0);
    RET(1, E_OK);
}
API QWORD BASS_ChannelGetLength(DWORD h, DWORD mode)
{
    enter();
    Chan *c = chanof(h); if (!c) RET((QWORD)-1, E_HANDLE);
    if (mode != 0 || c->kind == K_MIX || c->kind == K_DUMMY) RET((QWORD)-1, E_NOTAVAIL);
    RET(len_frames(c) * bpf(c), E_OK);
}
API BOOL BASS_ChannelSetPosition(DWORD h, QWORD pos, DWORD mode)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if ((mode & 0xFFFF) != 0) RET(0, E_NOTAVAIL);
    int r = set_pos(c, pos / bpf(c));
    if (!r && !isdec(c)) c->hfill = 0;
    RET(!r, r);
}
API QWORD BASS_ChannelGetPosition(DWORD h, DWORD mode)
{
    enter();
    Chan *c = chanof(h); if (!c) RET((QWORD)-1, E_HANDLE);
    if ((mode & 0xFFFF) != 0) RET((QWORD)-1, E_NOTAVAIL);
    RET(pos_frames(c) * bpf(c), E_OK);
}
API DWORD BASS_ChannelGetData(DWORD h, void *buf, DWORD len)
{
    enter();
    Chan *c = chanof(h); if (!c) RET((DWORD)-1, E_HANDLE);
    int sc = c->chans;
    if (c->kind == K_DUMMY) {   /* the dummy stream processes the caller's data in place */
        int n = (int)((len & 0x0FFFFFFF) / (c->fmt * sc)); float *f = malloc((size_t)(n ? n : 1) * sc * sizeof(float));
        conv_in(buf, f, n * sc, c->fmt); post(c, f, n); conv_out(f, buf, n * sc, c->fmt); free(f);
        RET((DWORD)(n * c->fmt * sc), E_OK);
    }
    if (len == 0) RET(0, E_OK);
    if (len & 0x80000000u) {   /* FFT */
        int n = 256 << (len & 7); float *f = malloc((size_t)n * sc * sizeof(float)), *re = calloc(n, 4), *im = calloc(n, 4);
        int got = isdec(c) ? (c->ended ? -1 : pull(c, f, n)) : hist_last(c, f, n);
        if (got < 0) { free(f); free(re); free(im); RET((DWORD)-1, E_ENDED); }
        for (int i = 0; i < got; i++) { float a = 0; for (int j = 0; j < sc; j++) a += f[i * sc + j]; re[i] = a / sc * (float)(0.5 - 0.5 * cos(2 * M_PI * i / (n - 1))); }
        fft(re, im, n);
        for (int i = 0; i < n / 2; i++) ((float *)buf)[i] = sqrtf(re[i] * re[i] + im[i] * im[i]) * 2 / n;
        free(f); free(re); free(im); RET((DWORD)(n / 2 * 4), E_OK);
    }
    int sz = (len & 0x40000000u) ? 4 : c->fmt, frames = (int)((len & 0x0FFFFFFF) / (sz * sc)), done = 0;
    float *f = malloc((size_t)BLK * MAXCH * sizeof(float));
    if (!isdec(c)) {   /* a playing channel gives what it played last */
        float *all = malloc((size_t)(frames ? frames : 1) * sc * sizeof(float));
        hist_last(c, all, frames); conv_out(all, buf, frames * sc, sz); free(all); free(f);
        RET((DWORD)(frames * sz * sc), E_OK);
    }
    if (c->ended) { free(f); RET((DWORD)-1, E_ENDED); }
    while (done < frames) {
        int k = frames - done > BLK ? BLK : frames - done, got = pull(c, f, k);
        if (got > 0) conv_out(f, (char *)buf + (size_t)done * sz * sc, got * sc, sz);
        done += got > 0 ? got : 0;
        if (got < k || c->h != h) break;
    }
    free(f);
    if (!done && c->h == h && c->ended) RET((DWORD)-1, E_ENDED);
    RET((DWORD)(done * sz * sc), E_OK);
}
API DWORD BASS_ChannelSetSync(DWORD h, DWORD type, QWORD param, SYNCPROC proc, void *user)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    DWORD t = type & 0xFFFFFF;
    if ((t != SYNC_POS && t != SYNC_END) || !proc) RET(0, E_ILLTYPE);
    c->sy = realloc(c->sy, (c->nsy + 1) * sizeof(Sync));
    Sync *y = &c->sy[c->nsy++]; y->h = newh(0xFFF); y->type = type; y->param = param; y->proc = proc; y->user = user;
    RET(y->h, E_OK);
}
API DWORD BASS_ChannelSetDSP(DWORD h, DSPPROC proc, void *user, int prio)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (c->ndsp == 8 || !proc) RET(0, E_MEM);
    int i = c->ndsp++; while (i > 0 && c->dsp[i - 1].prio < prio) { c->dsp[i] = c->dsp[i - 1]; i--; }
    c->dsp[i] = (Dsp){ newh(0xFFE), proc, user, prio };
    RET(c->dsp[i].h, E_OK);
}
API BOOL BASS_ChannelRemoveDSP(DWORD h, DWORD dsp)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    for (int i = 0; i < c->ndsp; i++) if (c->dsp[i].h == dsp) {
        memmove(&c->dsp[i], &c->dsp[i + 1], (c->ndsp - i - 1) * sizeof(Dsp)); c->ndsp--; RET(1, E_OK);
    }
    RET(0, E_HANDLE);
}
API DWORD BASS_ChannelSetFX(DWORD h, DWORD type, int prio)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (type != 0x10006 && type != 0x10013) RET(0, E_ILLTYPE);   /* BASS_FX_BFX_LPF, BASS_FX_BFX_BQF */
    for (int i = 0; i < 256; i++) if (!fx[i].h) {
        memset(&fx[i], 0, sizeof fx[i]); fx[i].h = newh(0xFFD); fx[i].chan = h; fx[i].kind = type; RET(fx[i].h, E_OK);
    }
    RET(0, E_MEM);
}
/* params: BASS_BFX_BQF {int lFilter; float fCenter, fGain, fBandwidth, fQ, fS; int lChannel} or
 * BASS_BFX_LPF {float fResonance, fCutOffFreq; int lChannel}; low-pass and high-pass are applied */
API BOOL BASS_FXSetParameters(DWORD h, const void *par)
{
    enter();
    Fx *x = NULL; for (int i = 0; i < 256; i++) if (fx[i].h == h && h) x = &fx[i];
    if (!x || !par) RET(0, E_HANDLE);
    Chan *c = chanof(x->chan); if (!c) RET(0, E_HANDLE);
    const int *pi = par; const float *pf = par; int filt, mask, lp = x->kind == 0x10006; float f0, q;
    if (lp) { filt = 0; f0 = pf[1]; q = pf[0]; mask = pi[2]; }
    else { filt = pi[0]; f0 = pf[1]; q = pf[4] > 0 ? pf[4] : 0.7071f; mask = pi[6]; }
    if (filt > 1 || f0 <= 0 || f0 >= c->freq / 2.0f || q <= 0) RET(0, E_ILLPARAM);
    double w = 2 * M_PI * f0 / c->freq, al = sin(w) / (2 * q), cw = cos(w), a0 = 1 + al;
    double b1 = filt ? -(1 + cw) : 1 - cw, b0 = filt ? (1 + cw) / 2 : (1 - cw) / 2;
    x->b0 = (float)(b0 / a0); x->b1 = (float)(b1 / a0); x->b2 = x->b0;
    x->a1 = (float)(-2 * cw / a0); x->a2 = (float)((1 - al) / a0);
    x->mask = mask; x->type = 1;
    RET(1, E_OK);
}

/* ---------- samples ---------- */
typedef struct { DWORD freq; float volume, pan; DWORD flags, length, max, origres, chans, mingap, mode3d;
                 float mindist, maxdist; DWORD iangle, oangle; float outvol; DWORD vam, priority; } SAMPLE;
API DWORD BASS_SampleLoad(BOOL mem, const void *file, QWORD ofs, DWORD len, DWORD max, DWORD flags)
{
    enter();
    if (!inited) RET(0, E_INIT);
    FILE *f = mem ? fmemopen((void *)file, len, "rb") : file ? fopen(file, "rb") : NULL;
    if (!f) RET(0, E_FILEOPEN);
    Chan tmp; memset(&tmp, 0, sizeof tmp);
    int r = open_file(&tmp, f, mem ? 0 : ofs, mem ? 0 : len);
    if (r) { fclose(f); RET(0, r); }
    Chan *c = newchan(K_SAMPLE); if (!c) { fclose(f); RET(0, E_MEM); }
    DWORD h = c->h; *c = tmp; c->h = h; c->kind = K_SAMPLE; c->fp = NULL; c->vol = 1;
    c->mem = malloc((size_t)(tmp.frames ? tmp.frames : 1) * tmp.chans * sizeof(float));
    Chan rd = tmp; rd.pos = 0; c->frames = file_read(&rd, c->mem, (int)tmp.frames);
    fclose(f);
    c->flags = flags; c->fmt = fmtof(flags); c->max = max ? (int)max : 1;
    RET(h, E_OK);
}
API DWORD BASS_SampleGetChannel(DWORD h, DWORD flags)
{
    enter();
    Chan *s = get(h); if (!s || s->kind != K_SAMPLE) RET(0, E_HANDLE);
    int stream = (flags & 2) != 0;
    if (!stream) {   /* sample channels: at most max at once; a channel that isn't playing is reused */
        int n = 0; Chan *idle = NULL;
        for (int i = 0; i < MAXC; i++) if (ch[i].kind == K_MEM && ch[i].samp == h && !isdec(&ch[i])) { n++; if (ch[i].state != S_PLAYING) idle = &ch[i]; }
        if (n >= s->max) { if (!idle) RET(0, E_NOCHAN); free_chan(idle); }
    }
    Chan *c = newchan(K_MEM); if (!c) RET(0, E_MEM);
    c->mem = s->mem; c->frames = s->frames; c->freq = s->freq; c->chans = s->chans; c->fmt = s->fmt; c->origres = s->origres;
    c->samp = h; c->flags = (s->flags & ~(DWORD)(F_8BITS | 2)) | (stream ? (flags & (F_DECODE | F_AUTOFREE)) : 0);
    c->ctype = stream ? 0x10000 : 1;
    RET(c->h, E_OK);
}
API BOOL BASS_SampleGetInfo(DWORD h, SAMPLE *i)
{
    enter();
    Chan *s = get(h); if (!s || s->kind != K_SAMPLE || !i) RET(0, E_HANDLE);
    memset(i, 0, sizeof *i);
    i->freq = s->freq; i->volume = 1; i->flags = s->flags; i->length = (DWORD)(s->frames * bpf(s)); i->max = s->max;
    i->origres = s->origres; i->chans = s->chans; i->outvol = 1;
    RET(1, E_OK);
}
API BOOL BASS_SampleFree(DWORD h)
{
    enter();
    Chan *s = get(h); if (!s || s->kind != K_SAMPLE) RET(0, E_HANDLE);
    free_chan(s); RET(1, E_OK);
}
API BOOL BASS_SampleStop(DWORD h)
{
    enter();
    Chan *s = get(h); if (!s || s->kind != K_SAMPLE) RET(0, E_HANDLE);
    for (int i = 0; i < MAXC; i++) if (ch[i].kind == K_MEM && ch[i].samp == h) { if (isdec(&ch[i])) ch[i].ended = 1; else ch[i].state = S_STOPPED; }
    RET(1, E_OK);
}

/* ---------- bassmix ---------- */
API DWORD BASS_Mixer_GetVersion(void) { return 0x02041100; }
API DWORD BASS_Mixer_StreamCreate(DWORD freq, DWORD chans, DWORD flags)
{
    enter();
    if (!inited) RET(0, E_INIT);
    if (!freq || !chans || chans > MAXCH) RET(0, E_ILLPARAM);
    Chan *c = newchan(K_MIX); if (!c) RET(0, E_MEM);
    c->freq = (int)freq; c->chans = (int)chans; c->flags = flags; c->fmt = fmtof(flags); c->ctype = 0x10800;
    RET(c->h, E_OK);
}
API BOOL BASS_Mixer_StreamAddChannel(DWORD mh, DWORD h, DWORD flags)
{
    enter();
    Chan *m = chanof(mh), *s = chanof(h);
    if (!m || m->kind != K_MIX || !s || s == m) RET(0, E_HANDLE);
    if (!isdec(s)) RET(0, E_DECODE);
    if (s->mixer) RET(0, E_ALREADY);
    s->mixer = mh; s->mflags = flags; s->rm.primed = 0; free(s->matrix); s->matrix = NULL;
    RET(1, E_OK);
}
static Chan *source(DWORD h) { Chan *s = chanof(h); return s && s->mixer && chanof(s->mixer) ? s : NULL; }
API BOOL BASS_Mixer_ChannelRemove(DWORD h)
{
    enter();
    Chan *s = source(h); if (!s) RET(0, E_HANDLE);
    s->mixer = 0; free(s->matrix); s->matrix = NULL; RET(1, E_OK);
}
API BOOL BASS_Mixer_ChannelSetPosition(DWORD h, QWORD pos, DWORD mode)
{
    enter();
    Chan *s = source(h); if (!s) RET(0, E_HANDLE);
    if ((mode & 0xFFFF) != 0) RET(0, E_NOTAVAIL);
    int r = set_pos(s, pos / bpf(s)); RET(!r, r);
}
API QWORD BASS_Mixer_ChannelGetPosition(DWORD h, DWORD mode)
{
    enter();
    Chan *s = source(h); if (!s) RET((QWORD)-1, E_HANDLE);
    if ((mode & 0xFFFF) != 0) RET((QWORD)-1, E_NOTAVAIL);
    QWORD p = pos_frames(s), buffered = s->rm.primed ? (QWORD)(s->rm.n - s->rm.at + 1) : 0;
    RET((p > buffered ? p - buffered : 0) * bpf(s), E_OK);
}
API DWORD BASS_Mixer_ChannelFlags(DWORD h, DWORD flags, DWORD mask)
{
    enter();
    Chan *s = source(h); if (!s) RET((DWORD)-1, E_HANDLE);
    s->mflags = (s->mflags & ~mask) | (flags & mask); RET(s->mflags, E_OK);
}
API BOOL BASS_Mixer_ChannelPlay(DWORD h) { return BASS_Mixer_ChannelFlags(h, 0, CH_PAUSE) != (DWORD)-1; }
API BOOL BASS_Mixer_ChannelPause(DWORD h) { return BASS_Mixer_ChannelFlags(h, CH_PAUSE, CH_PAUSE) != (DWORD)-1; }
API BOOL BASS_Mixer_ChannelSetMatrix(DWORD h, const float *matrix)
{
    enter();
    Chan *s = source(h); if (!s || !matrix) RET(0, E_HANDLE);
    Chan *m = chanof(s->mixer); size_t n = (size_t)m->chans * s->chans;
    if (!s->matrix) s->matrix = malloc(n * sizeof(float));
    memcpy(s->matrix, matrix, n * sizeof(float)); s->mflags |= CH_MATRIX;
    RET(1, E_OK);
}
/* levels of what a mixer source gave its mixer during the last `length` seconds; flags: 1 mono, 2 stereo, 4 RMS */
API BOOL BASS_Mixer_ChannelGetLevelEx(DWORD h, float *levels, float length, DWORD flags)
{
    enter();
    Chan *s = source(h); if (!s || !levels) RET(0, E_HANDLE);
    int sc = s->chans, outn = (flags & 1) ? 1 : (flags & 2) ? 2 : sc, n = (int)(length * s->freq);
    Chan *top = s; while (top->mixer && chanof(top->mixer)) top = chanof(top->mixer);
    if (n > HIST) n = HIST;
    if (n < 1) n = 1;
    float acc[MAXCH] = { 0 };
    if (top->state == S_PLAYING && !top->stalled) {
        float *b = malloc((size_t)n * sc * sizeof(float)); hist_last(s, b, n);
        for (int f = 0; f < n; f++)
            for (int j = 0; j < sc; j++) {
                int o = outn == 1 ? 0 : outn == 2 ? j & 1 : j; float v = fabsf(b[f * sc + j]);
                if (flags & 4) acc[o] += v * v; else if (v > acc[o]) acc[o] = v;
            }
        free(b);
        if (flags & 4) for (int o = 0; o < outn; o++) {
            int per = outn == sc ? 1 : outn == 1 ? sc : (sc + 1 - o) / 2; acc[o] = sqrtf(acc[o] / ((float)n * (per ? per : 1)));
        }
    }
    memcpy(levels, acc, outn * sizeof(float));
    RET(1, E_OK);
}

/* ---------- bass_fx ---------- */
static DWORD fxcreate(DWORD h, DWORD flags, int kind)
{
    enter();
    Chan *s = chanof(h); if (!s) RET(0, E_HANDLE);
    if (!isdec(s)) RET(0, E_DECODE);
    if (kind == K_REV && s->kind != K_FILE && s->kind != K_MEM) RET(0, E_NOTAVAIL);
    Chan *c = newchan(kind); if (!c) RET(0, E_MEM);
    c->src = h; c->freq = s->freq; c->chans = s->chans; c->fmt = (flags & F_FLOAT) ? 4 : s->fmt; c->origres = s->origres;
    c->flags = flags; c->ctype = kind == K_REV ? 0x1F201 : 0x1F200;
    if (kind == K_REV) { s->pos = s->frames; s->ended = 0; }   /* a reverse stream starts at the end */
    RET(c->h, E_OK);
}
API DWORD BASS_FX_TempoCreate(DWORD h, DWORD flags) { return fxcreate(h, flags, K_TEMPO); }
API DWORD BASS_FX_ReverseCreate(DWORD h, float block, DWORD flags) { return fxcreate(h, flags, K_REV); }

/* ---------- bassenc: WAV writer fed by the channel's data ---------- */
API DWORD BASS_Encode_Start(DWORD h, const char *cmd, DWORD flags, void *proc, void *user)
{
    enter();
    Chan *c = chanof(h); if (!c) RET(0, E_HANDLE);
    if (!(flags & 64) || !cmd) RET(0, E_CREATE);   /* only BASS_ENCODE_PCM to a file */
    int i = 0; while (i < 64 && enc[i].h) i++;
    if (i == 64) RET(0, E_MEM);
    FILE *f = fopen(cmd, "wb"); if (!f) RET(0, E_CREATE);
    Enc *e = &enc[i]; memset(e, 0, sizeof *e);
    int fp = (flags >> 1) & 7;   /* BASS_ENCODE_FP_8BIT/16/24/32 convert float data, FP_AUTO to the original resolution */
    if (fp == 7) fp = c->origres >= 8 && c->origres <= 32 ? (c->origres + 7) / 8 : 2;
    int flt = c->fmt == 4;   /* with BASS_CONFIG_FLOATDSP on, an encoder (a DSP) takes float data from any channel */
    for (int k = 0; k < ncfg; k++) if (cfgkey[k] == 9 && cfgval[k]) flt = 1;
    e->isf = flt && !fp; e->bits = flt ? (fp ? fp * 8 : 32) : c->fmt * 8;
    e->chans = c->chans; e->freq = c->freq; e->chan = h; e->f = f; e->head = !(flags & 1);
    if (e->head) {
        unsigned char w[44] = "RIFF\0\0\0\0WAVEfmt \x10\0\0\0"; DWORD br = e->freq * e->chans * e->bits / 8;
        w[20] = e->isf ? 3 : 1; w[22] = (unsigned char)e->chans;
        memcpy(w + 24, &e->freq, 4); memcpy(w + 28, &br, 4); w[32] = (unsigned char)(e->chans * e->bits / 8); w[34] = (unsigned char)e->bits;
        memcpy(w + 36, "data", 4); fwrite(w, 1, 44, f);
    }
    e->h = newh(0xFFC); RET(e->h, E_OK);
}
API BOOL BASS_Encode_Stop(DWORD h)
{
    enter();
    int done = 0;
    for (int i = 0; i < 64; i++) if (enc[i].h && (enc[i].h == h || enc[i].chan == h)) { enc_close(&enc[i]); done = 1; }
    RET(done, done ? E_OK : E_HANDLE);
}
API DWORD BASS_Encode_FLAC_StartFile(DWORD h, const char *opts, DWORD flags, const char *file)
{
    enter();
    RET(0, chanof(h) ? E_NOTAVAIL : E_HANDLE);   /* no FLAC encoder here */
}
