/* Stand-in for the Windows print spooler on machines without Windows: the winspool.drv entry points that the
 * client's Winspool class (002 Windowsspool/Natives.cs) calls, plus printui.dll PrintUIEntryW, advapi32
 * ConvertStringSecurityDescriptorToSecurityDescriptorW and kernel32 GetLastError and the WOW64 redirection calls. One library, built as libwinspool.drv.so; the other DLL names are
 * links to it (Makefile), so that the .NET runtime finds each DllImport name (README "Stand-ins").
 *
 * Printers, ports, drivers and jobs live in tab-separated files in the folder $WINSPOOL_STATE (default
 * /tmp/winspool), one record a line, read and written under a lock by every call:
 *   printers  name, port, driver, location, comment, attributes, SDDL, DEVMODE (hex)
 *   ports     name, monitor, target (host:port is a raw TCP port, any other target a file; http(s) URLs are
 *             Internet Ports, which have no IPP client here)
 *   drivers   name, environment, INF path
 *   jobs      id, printer, user, document, datatype, status, size, submitted (Unix time), status text
 *   nextjob   the next job id;  spool/<id>.spl the job's bytes;  DriverStore/ the INF files uploaded.
 * A job is sent to its port by EndDocPrinter; when that works it leaves the queue, else it stays with
 * JOB_STATUS_ERROR and its reason in pStatus. An installed driver's registry key goes to the client's registry store
 * (reg_driver). Strings are UTF-16 at the interface and UTF-8 in the files. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

enum { E_FILE_NOT_FOUND = 2, E_INVALID_HANDLE = 6, E_NOT_SUPPORTED = 50, E_INVALID_PARAMETER = 87,
       E_INSUFFICIENT_BUFFER = 122, E_INVALID_LEVEL = 124, E_ALREADY_EXISTS = 183, E_UNKNOWN_PORT = 1796,
       E_UNKNOWN_PRINTER_DRIVER = 1797, E_UNKNOWN_PRINTPROCESSOR = 1798, E_INVALID_PRINTER_NAME = 1801,
       E_PRINTER_ALREADY_EXISTS = 1802, E_INVALID_DATATYPE = 1804, E_PRINTER_DRIVER_IN_USE = 3001,
       E_SPL_NO_STARTDOC = 3003 };
#define HRESULT_FROM_WIN32(e) ((int)(0x80070000u | (e)))
enum { JS_ERROR = 0x2, JS_SPOOLING = 0x8, JS_PRINTING = 0x10 };
enum { ATTR_DEFAULT = 0x4, ATTR_LOCAL = 0x40 };
enum { DEVMODE_SIZE = 220 };

/* ---- the structures as the Win32 headers lay them out (LLP64 and LP64 agree for these) ---- */
typedef struct { WCHAR *pDatatype; void *pDevMode; DWORD DesiredAccess; } PRINTER_DEFAULTSW;
typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    unsigned char *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;
typedef struct { void *pSecurityDescriptor; } PRINTER_INFO_3;
typedef struct { WCHAR *pPortName, *pMonitorName, *pDescription; DWORD fPortType, Reserved; } PORT_INFO_2W;
typedef struct { DWORD lo, hi; } FILETIME;
typedef struct {
    DWORD cVersion;
    WCHAR *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile, *pHelpFile, *pDependentFiles,
          *pMonitorName, *pDefaultDataType, *pszzPreviousNames;
    FILETIME ftDriverDate;
    uint64_t dwlDriverVersion;
    WCHAR *pszMfgName, *pszOEMUrl, *pszHardwareID, *pszProvider, *pszPrintProcessor, *pszVendorSetup,
          *pszzColorProfiles, *pszInfPath;
    DWORD dwPrinterDriverAttributes;
    WCHAR *pszzCoreDriverDependencies;
    FILETIME ftMinInboxDriverVerDate;
    uint64_t dwlMinInboxDriverVerVersion;
} DRIVER_INFO_8W;
typedef struct { WCHAR *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1W;
typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;
typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDatatype, *pPrintProcessor,
          *pParameters, *pDriverName;
    void *pDevMode;
    WCHAR *pStatus;
    void *pSecurityDescriptor;
    DWORD Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    DWORD Time, PagesPrinted;
} JOB_INFO_2W;
typedef struct {   /* the Standard TCP/IP Port monitor's PORT_DATA_1 */
    WCHAR sztPortName[64];
    DWORD dwVersion, dwProtocol, cbSize, dwReserved;
    WCHAR sztHostAddress[49], sztSNMPCommunity[33];
    DWORD dwDoubleSpool;
    WCHAR sztQueue[33], sztIPAddress[16];
    unsigned char Reserved[540];
    DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;

/* ---- last error: kept per thread for GetLastError, and in errno, which .NET reads for SetLastError=true ---- */
static __thread DWORD last_error;
static BOOL fail(DWORD e) { last_error = e; errno = (int)e; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

/* ---- UTF-16 <-> UTF-8 ---- */
static char *w2u(const WCHAR *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* Writes s as UTF-16 to out (if not NULL) and returns the number of WCHARs with the terminator. */
static size_t u2w(const char *s, WCHAR *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 7 : more == 2 ? 15 : more == 1 ? 31 : 127;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* ---- the state: four tables of text records ---- */
enum { PRINTERS, PORTS, DRIVERS, JOBS, NTAB };
enum { P_NAME, P_PORT, P_DRIVER, P_LOCATION, P_COMMENT, P_ATTR, P_SDDL, P_DEVMODE };
enum { O_NAME, O_MONITOR, O_TARGET };
enum { D_NAME, D_ENV, D_INF };
enum { J_ID, J_PRINTER, J_USER, J_DOC, J_DTYPE, J_STATUS, J_SIZE, J_TIME, J_TEXT };
#define NF 9
static const char *tab_file[NTAB] = { "printers", "ports", "drivers", "jobs" };
typedef char *Row[NF];
typedef struct { Row *r; int n; } Tab;
typedef struct { Tab t[NTAB]; int lock, dirty; } St;

static const char *state_dir(void)
{
    const char *d = getenv("WINSPOOL_STATE");
    return d && *d ? d : "/tmp/winspool";
}

static char *state_path(const char *name)
{
    char *p;
    if (asprintf(&p, "%s/%s", state_dir(), name) < 0) return NULL;
    return p;
}

static Row *row_add(Tab *t)
{
    t->r = realloc(t->r, (t->n + 1) * sizeof(Row));
    Row *r = &t->r[t->n++];
    for (int i = 0; i < NF; i++) (*r)[i] = strdup("");
    return r;
}

static void set(Row *r, int f, const char *v)
{
    free((*r)[f]);
    (*r)[f] = strdup(v ? v : "");
    for (char *c = (*r)[f]; *c; c++)
        if (*c == '\t' || *c == '\n' || *c == '\r') *c = ' ';
}

static void setn(Row *r, int f, unsigned long v)
{
    char b[24];
    snprintf(b, sizeof b, "%lu", v);
    set(r, f, b);
}

static void row_del(Tab *t, Row *r)
{
    for (int i = 0; i < NF; i++) free((*r)[i]);
    memmove(r, r + 1, (t->r + t->n - (r + 1)) * sizeof(Row));
    t->n--;
}

static Row *find(Tab *t, int f, const char *v)
{
    for (int i = 0; v && i < t->n; i++)
        if (!strcasecmp(t->r[i][f], v)) return &t->r[i];
    return NULL;
}

static int load(St *st)
{
    memset(st, 0, sizeof *st);
    mkdir(state_dir(), 0777);
    char *lp = state_path("lock");
    st->lock = open(lp, O_RDWR | O_CREAT, 0666);
    if (st->lock < 0) st->lock = open(lp, O_RDONLY);   /* a user who may not change the spooler still lists it */
    free(lp);
    if (st->lock < 0 || flock(st->lock, LOCK_EX)) return 0;
    for (int t = 0; t < NTAB; t++) {
        char *path = state_path(tab_file[t]), *line = NULL;
        size_t cap = 0;
        FILE *f = fopen(path, "r");
        if (!f && t == DRIVERS) {   /* the inbox driver that Windows always has */
            Row *r = row_add(&st->t[t]);
            set(r, D_NAME, "Generic / Text Only"); set(r, D_ENV, "Windows x64"); set(r, D_INF, "ntprint.inf");
        }
        while (f && getline(&line, &cap, f) > 0) {
            line[strcspn(line, "\r\n")] = 0;
            Row *r = row_add(&st->t[t]);
            char *s = line;
            for (int i = 0; i < NF && s; i++) {
                char *tab = strchr(s, '\t');
                if (tab) *tab = 0;
                set(r, i, s);
                s = tab ? tab + 1 : NULL;
            }
        }
        if (f) fclose(f);
        free(line);
        free(path);
    }
    return 1;
}

/* Saves the tables if changed, releases the lock, and sets the last error from e. */
static BOOL done(St *st, DWORD e)
{
    for (int t = 0; t < NTAB; t++) {
        char *path = state_path(tab_file[t]), *tmp;
        if (st->dirty && !e && asprintf(&tmp, "%s.new", path) >= 0) {
            FILE *f = fopen(tmp, "w");
            for (int i = 0; f && i < st->t[t].n; i++)
                for (int j = 0; j < NF; j++) fprintf(f, "%s%c", st->t[t].r[i][j], j == NF - 1 ? '\n' : '\t');
            if (f) fclose(f);
            rename(tmp, path);
            free(tmp);
        }
        free(path);
        while (st->t[t].n) row_del(&st->t[t], &st->t[t].r[0]);
        free(st->t[t].r);
    }
    if (st->lock >= 0) close(st->lock);
    return e ? fail(e) : ok();
}

static char *job_file(const char *id)
{
    char *p;
    if (asprintf(&p, "%s/spool/%s.spl", state_dir(), id) < 0) return NULL;
    return p;
}

static void job_del(St *st, Row *j)
{
    char *p = job_file((*j)[J_ID]);
    unlink(p);
    free(p);
    row_del(&st->t[JOBS], j);
    st->dirty = 1;
}

static int is_url(const char *s) { return !strncasecmp(s, "http://", 7) || !strncasecmp(s, "https://", 8); }

/* A port in the table, or an Internet Port (any http/https URL), which the Internet Print Provider knows at once. */
static int port_known(St *st, const char *port)
{
    if (!port || !*port) return 0;
    if (find(&st->t[PORTS], O_NAME, port)) return 1;
    if (!is_url(port)) return 0;
    Row *r = row_add(&st->t[PORTS]);
    set(r, O_NAME, port); set(r, O_MONITOR, "Internet Port"); set(r, O_TARGET, port);
    st->dirty = 1;
    return 1;
}

/* ---- buffers: structures first, then the strings and blobs they point at, as the spooler returns them ---- */
typedef struct { char *buf; size_t off, cap; } Pack;

static void *pbytes(Pack *p, const void *src, size_t n, size_t align)
{
    p->off = (p->off + align - 1) / align * align;
    void *r = p->buf && p->off + n <= p->cap ? p->buf + p->off : NULL;
    if (r) memcpy(r, src, n);
    p->off += n;
    return r;
}

static WCHAR *pstr(Pack *p, const char *s)
{
    if (!s) return NULL;
    size_t n = u2w(s, NULL);
    WCHAR *w = malloc(n * 2);
    u2w(s, w);
    WCHAR *r = pbytes(p, w, n * 2, 2);
    free(w);
    return r;
}

static int hexval(char c) { return c <= '9' ? c - '0' : (c | 32) - 'a' + 10; }

static unsigned char *pdevmode(Pack *p, const char *hex)
{
    size_t n = strlen(hex) / 2;
    unsigned char *d = malloc(n + 1);
    for (size_t i = 0; i < n; i++) d[i] = hexval(hex[2 * i]) << 4 | hexval(hex[2 * i + 1]);
    unsigned char *r = n ? pbytes(p, d, n, 8) : NULL;
    free(d);
    return r;
}

/* Runs fill twice: to measure, then (if the caller's buffer is big enough) to write. */
typedef void Fill(Pack *p, St *st, void *item, void *out, DWORD level);
static DWORD pack(St *st, Fill *fill, void **items, int n, size_t size, DWORD level, void *buf, DWORD cb, DWORD *need)
{
    for (int pass = 0; pass < 2; pass++) {
        Pack p = { pass ? buf : NULL, n * size, cb };
        for (int i = 0; i < n; i++) {
            char one[sizeof(DRIVER_INFO_8W) + sizeof(JOB_INFO_2W)] __attribute__((aligned(8))) = { 0 };
            fill(&p, st, items[i], one, level);
            if (pass) memcpy((char *)buf + i * size, one, size);
        }
        *need = p.off;
        if (!pass && (p.off > cb || (!buf && p.off))) return E_INSUFFICIENT_BUFFER;
    }
    return 0;
}

static int count_jobs(St *st, const char *printer)
{
    int n = 0;
    for (int i = 0; i < st->t[JOBS].n; i++) n += !strcasecmp(st->t[JOBS].r[i][J_PRINTER], printer);
    return n;
}

static void fill_printer(Pack *p, St *st, void *item, void *out, DWORD level)
{
    Row *r = item;
    PRINTER_INFO_2W *o = out;
    o->pPrinterName = pstr(p, (*r)[P_NAME]);
    o->pShareName = pstr(p, "");
    o->pPortName = pstr(p, (*r)[P_PORT]);
    o->pDriverName = pstr(p, (*r)[P_DRIVER]);
    o->pComment = pstr(p, (*r)[P_COMMENT]);
    o->pLocation = pstr(p, (*r)[P_LOCATION]);
    o->pSepFile = pstr(p, "");
    o->pPrintProcessor = pstr(p, "winprint");
    o->pDatatype = pstr(p, "RAW");
    o->pParameters = pstr(p, "");
    o->pDevMode = pdevmode(p, (*r)[P_DEVMODE]);
    o->Attributes = strtoul((*r)[P_ATTR], NULL, 10);
    o->Priority = 1;
    o->cJobs = count_jobs(st, (*r)[P_NAME]);
}

static char *sd_text(const void *sd) { return sd && !memcmp(sd, "SDL", 4) ? w2u((const WCHAR *)((const char *)sd + 4)) : NULL; }

static void devmode_set(Row *r, const unsigned char *dm, const char *name)
{
    unsigned char d[DEVMODE_SIZE] = { 0 };
    size_t n = DEVMODE_SIZE;
    if (dm) n = (size_t)(dm[68] | dm[69] << 8) + (dm[70] | dm[71] << 8);   /* dmSize + dmDriverExtra */
    else {   /* a default DEVMODEW: portrait A4, one copy, colour, simplex */
        WCHAR w[32] = { 0 }, *full = malloc(u2w(name, NULL) * 2);
        u2w(name, full);
        for (int i = 0; i < 31 && full[i]; i++) w[i] = full[i];
        free(full);
        memcpy(d, w, 64);
        uint16_t words[] = { 0x0401, 0, DEVMODE_SIZE, 0 };
        memcpy(d + 64, words, 8);
        uint32_t fields = 0x1 | 0x2 | 0x100 | 0x800 | 0x1000 | 0x10000;
        memcpy(d + 72, &fields, 4);
        int16_t pr[] = { 1, 9 };
        memcpy(d + 76, pr, 4);
        d[86] = 1; d[92] = 2; d[94] = 1;   /* dmCopies, dmColor, dmDuplex */
        WCHAR a4[] = { 'A', '4' };
        memcpy(d + 102, a4, 4);
        dm = d;
    }
    char *hex = malloc(n * 2 + 1);
    for (size_t i = 0; i < n; i++) sprintf(hex + 2 * i, "%02x", dm[i]);
    hex[n * 2] = 0;
    set(r, P_DEVMODE, hex);
    free(hex);
}

/* ---- handles ---- */
enum { H_SERVER = 1, H_PRINTER, H_XCV_MONITOR, H_XCV_PORT };
typedef struct { int kind; char *name; DWORD job; FILE *spool; } H;

API BOOL OpenPrinterW(const WCHAR *wname, H **ph, PRINTER_DEFAULTSW *pd)
{
    St st;
    DWORD e = 0;
    char *full = w2u(wname), *name = full, host[256] = "";
    H *h = calloc(1, sizeof *h);
    /* "\\<this machine>\<name>" is the same handle as "<name>", as on Windows */
    gethostname(host, sizeof host);
    host[strcspn(host, ".")] = 0;
    size_t hl = strlen(host);
    if (name && !strncmp(name, "\\\\", 2) && !strncasecmp(name + 2, host, hl) && name[2 + hl] == '\\') name += 3 + hl;
    if (!load(&st)) e = E_INVALID_HANDLE;
    else if (!name || !*name) h->kind = H_SERVER;
    else if (!strncmp(name, ",XcvMonitor ", 12)) {
        h->kind = H_XCV_MONITOR;
        h->name = strdup(name + 12);
        if (strcmp(h->name, "Local Port") && strcmp(h->name, "Standard TCP/IP Port")) e = E_INVALID_PRINTER_NAME;
    } else if (!strncmp(name, ",XcvPort ", 9)) {
        h->kind = H_XCV_PORT;
        h->name = strdup(name + 9);
        if (!find(&st.t[PORTS], O_NAME, h->name)) e = E_INVALID_PRINTER_NAME;
    } else {   /* a local printer; there are no remote print servers here */
        h->kind = H_PRINTER;
        Row *r = find(&st.t[PRINTERS], P_NAME, name);
        if (r) h->name = strdup((*r)[P_NAME]);
        else e = E_INVALID_PRINTER_NAME;
    }
    free(full);
    if (e) { free(h->name); free(h); h = NULL; }
    if (ph) *ph = h;
    return done(&st, e);
}

static DWORD add_printer(St *st, PRINTER_INFO_2W *pi)
{
    char *name = w2u(pi->pPrinterName), *port = w2u(pi->pPortName), *driver = w2u(pi->pDriverName),
         *proc = w2u(pi->pPrintProcessor), *loc = w2u(pi->pLocation), *comment = w2u(pi->pComment),
         *sddl = sd_text(pi->pSecurityDescriptor);
    DWORD e = 0;
    if (!name || !*name || strpbrk(name, ",\\") || strlen(name) > 220) e = E_INVALID_PRINTER_NAME;
    else if (find(&st->t[PRINTERS], P_NAME, name)) e = E_PRINTER_ALREADY_EXISTS;
    else if (proc && *proc && strcasecmp(proc, "winprint")) e = E_UNKNOWN_PRINTPROCESSOR;
    else if (!find(&st->t[DRIVERS], D_NAME, driver)) e = E_UNKNOWN_PRINTER_DRIVER;
    else if (!port_known(st, port)) e = E_UNKNOWN_PORT;
    else {
        Row *r = row_add(&st->t[PRINTERS]);
        set(r, P_NAME, name); set(r, P_PORT, port); set(r, P_DRIVER, driver);
        set(r, P_LOCATION, loc); set(r, P_COMMENT, comment); set(r, P_SDDL, sddl);
        setn(r, P_ATTR, (pi->Attributes & ~ATTR_DEFAULT) | ATTR_LOCAL);
        devmode_set(r, pi->pDevMode, name);
        st->dirty = 1;
    }
    free(name); free(port); free(driver); free(proc); free(loc); free(comment); free(sddl);
    return e;
}

API H *AddPrinterW(const WCHAR *server, DWORD level, PRINTER_INFO_2W *pi)
{
    St st;
    DWORD e = !load(&st) ? E_INVALID_HANDLE : level != 2 ? E_INVALID_LEVEL : !pi ? E_INVALID_PARAMETER : add_printer(&st, pi);
    char *name = e ? NULL : w2u(pi->pPrinterName);
    done(&st, e);
    if (e) return NULL;
    H *h = calloc(1, sizeof *h);
    h->kind = H_PRINTER;
    h->name = name;
    return h;
}

API BOOL ClosePrinter(H *h)
{
    if (!h) return fail(E_INVALID_HANDLE);
    if (h->spool) {   /* a document still open is dropped, as the spooler does */
        St st;
        fclose(h->spool);
        h->spool = NULL;
        char id[16];
        snprintf(id, sizeof id, "%u", h->job);
        if (load(&st)) {
            Row *j = find(&st.t[JOBS], J_ID, id);
            if (j) job_del(&st, j);
            done(&st, 0);
        }
    }
    free(h->name);
    free(h);
    return ok();
}

API BOOL DeletePrinter(H *h)
{
    St st;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    Row *r = find(&st.t[PRINTERS], P_NAME, h->name);
    if (!r) return done(&st, E_INVALID_PRINTER_NAME);
    for (int i = st.t[JOBS].n - 1; i >= 0; i--)
        if (!strcasecmp(st.t[JOBS].r[i][J_PRINTER], h->name)) job_del(&st, &st.t[JOBS].r[i]);
    row_del(&st.t[PRINTERS], r);
    st.dirty = 1;
    return done(&st, 0);
}

API BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, void *buf, DWORD cb, DWORD *need, DWORD *count)
{
    St st;
    DWORD e = 0, n = 0, dummy;
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (level != 2) return done(&st, E_INVALID_LEVEL);
    void **items = malloc((st.t[PRINTERS].n + 1) * sizeof(void *));
    for (int i = 0; i < st.t[PRINTERS].n; i++) items[n++] = &st.t[PRINTERS].r[i];
    e = pack(&st, fill_printer, items, n, sizeof(PRINTER_INFO_2W), level, buf, cb, need ? need : &dummy);
    if (count) *count = e ? 0 : n;
    free(items);
    return done(&st, e);
}

API BOOL GetPrinterW(H *h, DWORD level, void *buf, DWORD cb, DWORD *need)
{
    St st;
    DWORD dummy;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (level != 2) return done(&st, E_INVALID_LEVEL);
    void *r = find(&st.t[PRINTERS], P_NAME, h->name);
    if (!r) return done(&st, E_INVALID_PRINTER_NAME);
    return done(&st, pack(&st, fill_printer, &r, 1, sizeof(PRINTER_INFO_2W), level, buf, cb, need ? need : &dummy));
}

API BOOL SetPrinterW(H *h, DWORD level, void *info, DWORD command)
{
    St st;
    DWORD e = 0;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    Row *r = find(&st.t[PRINTERS], P_NAME, h->name);
    if (!r) return done(&st, E_INVALID_PRINTER_NAME);
    if (level == 0) {
        if (command == 3) {   /* PRINTER_CONTROL_PURGE */
            for (int i = st.t[JOBS].n - 1; i >= 0; i--)
                if (!strcasecmp(st.t[JOBS].r[i][J_PRINTER], h->name)) job_del(&st, &st.t[JOBS].r[i]);
        } else if (command) e = E_NOT_SUPPORTED;
    } else if (command || !info) e = E_INVALID_PARAMETER;
    else if (level == 2) {
        PRINTER_INFO_2W *pi = info;
        char *port = w2u(pi->pPortName), *driver = w2u(pi->pDriverName), *sddl = sd_text(pi->pSecurityDescriptor),
             *loc = w2u(pi->pLocation), *comment = w2u(pi->pComment);
        if (!find(&st.t[DRIVERS], D_NAME, driver)) e = E_UNKNOWN_PRINTER_DRIVER;
        else if (!port_known(&st, port)) e = E_UNKNOWN_PORT;
        else {   /* the name stays */
            set(r, P_PORT, port); set(r, P_DRIVER, driver); set(r, P_LOCATION, loc); set(r, P_COMMENT, comment);
            if (sddl) set(r, P_SDDL, sddl);
            if (pi->pDevMode) devmode_set(r, pi->pDevMode, h->name);
            setn(r, P_ATTR, (pi->Attributes & ~ATTR_DEFAULT) | (strtoul((*r)[P_ATTR], NULL, 10) & ATTR_DEFAULT) | ATTR_LOCAL);
        }
        free(port); free(driver); free(sddl); free(loc); free(comment);
    } else if (level == 3) {
        char *sddl = sd_text(((PRINTER_INFO_3 *)info)->pSecurityDescriptor);
        if (sddl) set(r, P_SDDL, sddl);
        else e = E_INVALID_PARAMETER;
        free(sddl);
    } else e = E_INVALID_LEVEL;
    st.dirty = 1;
    return done(&st, e);
}

/* ---- ports ---- */
static void fill_port(Pack *p, St *st, void *item, void *out, DWORD level)
{
    Row *r = item;
    PORT_INFO_2W *o = out;
    o->pPortName = pstr(p, (*r)[O_NAME]);
    if (level == 2) {
        /* a Standard TCP/IP Port names its monitor's DLL, as on Windows */
        o->pMonitorName = pstr(p, strcmp((*r)[O_MONITOR], "Standard TCP/IP Port") ? (*r)[O_MONITOR] : "TCPMON.DLL");
        o->pDescription = pstr(p, (*r)[O_MONITOR]);
        o->fPortType = 1 | (strcmp((*r)[O_MONITOR], "Local Port") ? 8 : 0);   /* write, network attached */
    }
}

API BOOL EnumPortsW(const WCHAR *server, DWORD level, void *buf, DWORD cb, DWORD *need, DWORD *count)
{
    St st;
    DWORD dummy;
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (level != 1 && level != 2) return done(&st, E_INVALID_LEVEL);
    int n = st.t[PORTS].n;
    void **items = malloc((n + 1) * sizeof(void *));
    for (int i = 0; i < n; i++) items[i] = &st.t[PORTS].r[i];
    DWORD e = pack(&st, fill_port, items, n, level == 1 ? sizeof(WCHAR *) : sizeof(PORT_INFO_2W), level, buf, cb, need ? need : &dummy);
    if (count) *count = e ? 0 : n;
    free(items);
    return done(&st, e);
}

static void wfixed(const WCHAR *w, size_t max, char **out)
{
    WCHAR t[80] = { 0 };
    memcpy(t, w, max * 2);
    t[max - 1] = 0;
    *out = w2u(t);
}

/* The Local Port and Standard TCP/IP Port monitors' AddPort, and a TCP port's IPAddress. */
API BOOL XcvDataW(H *h, const WCHAR *wdata, const void *in, DWORD cbin, void *out, DWORD cbout, DWORD *need, DWORD *status)
{
    St st;
    DWORD s = 0, dummy;
    char *data = w2u(wdata), *name = NULL, *target = NULL;
    if (!need) need = &dummy;
    *need = 0;
    if (!h || (h->kind != H_XCV_MONITOR && h->kind != H_XCV_PORT)) { free(data); return fail(E_INVALID_HANDLE); }
    if (!load(&st)) { free(data); return done(&st, E_INVALID_HANDLE); }
    if (h->kind == H_XCV_MONITOR && data && !strcmp(data, "AddPort") && in) {
        if (!strcmp(h->name, "Local Port")) {   /* the name, cbin bytes, with or without its terminator */
            WCHAR *w = calloc(cbin / 2 + 1, 2);
            memcpy(w, in, cbin / 2 * 2);
            name = w2u(w);
            target = strdup(name);
            free(w);
        }
        else if (cbin >= sizeof(PORT_DATA_1)) {
            const PORT_DATA_1 *pd = in;
            char *host;
            wfixed(pd->sztPortName, 64, &name);
            wfixed(pd->sztHostAddress, 49, &host);
            if (asprintf(&target, "%s:%u", host, pd->dwPortNumber ? pd->dwPortNumber : 9100) < 0) target = NULL;
            free(host);
        }
        if (!name || !*name || !target) s = E_INVALID_PARAMETER;
        else if (find(&st.t[PORTS], O_NAME, name)) s = E_ALREADY_EXISTS;
        else {
            Row *r = row_add(&st.t[PORTS]);
            set(r, O_NAME, name); set(r, O_MONITOR, h->name); set(r, O_TARGET, target);
            st.dirty = 1;
        }
    } else if (h->kind == H_XCV_PORT && data && !strcmp(data, "IPAddress")) {
        Row *r = find(&st.t[PORTS], O_NAME, h->name);
        if (!r || strcmp((*r)[O_MONITOR], "Standard TCP/IP Port")) s = E_NOT_SUPPORTED;
        else {
            char *host = strdup((*r)[O_TARGET]);
            *strrchr(host, ':') = 0;
            *need = u2w(host, NULL) * 2;
            if (*need > cbout || !out) s = E_INSUFFICIENT_BUFFER;
            else u2w(host, out);
            free(host);
        }
    } else s = E_NOT_SUPPORTED;
    free(data); free(name); free(target);
    if (status) *status = s;
    return done(&st, s == E_NOT_SUPPORTED ? s : 0);
}

/* ---- drivers ---- */
static void fill_driver(Pack *p, St *st, void *item, void *out, DWORD level)
{
    Row *r = item;
    DRIVER_INFO_8W *o = out;
    o->cVersion = 3;
    o->pName = pstr(p, (*r)[D_NAME]);
    o->pEnvironment = pstr(p, (*r)[D_ENV]);
    o->pDriverPath = pstr(p, "");
    o->pDataFile = pstr(p, "");
    o->pConfigFile = pstr(p, "");
    o->pHelpFile = pstr(p, "");
    o->pDependentFiles = pstr(p, "");
    o->pDefaultDataType = pstr(p, "RAW");
    o->pszMfgName = pstr(p, "");
    o->pszHardwareID = pstr(p, "");
    o->pszProvider = pstr(p, "");
    if (level == 8) { o->pszPrintProcessor = pstr(p, "winprint"); o->pszInfPath = pstr(p, (*r)[D_INF]); }
}

static size_t driver_size(DWORD level)   /* DRIVER_INFO_6W is the first part of DRIVER_INFO_8W */
{
    return level == 6 ? offsetof(DRIVER_INFO_8W, pszPrintProcessor) : level == 8 ? sizeof(DRIVER_INFO_8W) : 0;
}

API BOOL EnumPrinterDriversW(const WCHAR *server, const WCHAR *wenv, DWORD level, void *buf, DWORD cb, DWORD *need, DWORD *count)
{
    St st;
    DWORD dummy, n = 0;
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (!driver_size(level)) return done(&st, E_INVALID_LEVEL);
    char *env = w2u(wenv);
    void **items = malloc((st.t[DRIVERS].n + 1) * sizeof(void *));
    for (int i = 0; i < st.t[DRIVERS].n; i++)
        if (!env || !strcasecmp(env, "all") || !strcasecmp(env, st.t[DRIVERS].r[i][D_ENV])) items[n++] = &st.t[DRIVERS].r[i];
    DWORD e = pack(&st, fill_driver, items, n, driver_size(level), level, buf, cb, need ? need : &dummy);
    if (count) *count = e ? 0 : n;
    free(items);
    free(env);
    return done(&st, e);
}

API BOOL GetPrinterDriverW(H *h, const WCHAR *env, DWORD level, void *buf, DWORD cb, DWORD *need)
{
    St st;
    DWORD dummy;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (!driver_size(level)) return done(&st, E_INVALID_LEVEL);
    Row *r = find(&st.t[PRINTERS], P_NAME, h->name);
    void *d = r ? find(&st.t[DRIVERS], D_NAME, (*r)[P_DRIVER]) : NULL;
    if (!d) return done(&st, E_UNKNOWN_PRINTER_DRIVER);
    return done(&st, pack(&st, fill_driver, &d, 1, driver_size(level), level, buf, cb, need ? need : &dummy));
}

static void reg_driver(const char *name, const char *env, const char *inf);

API BOOL DeletePrinterDriverW(const WCHAR *server, const WCHAR *env, const WCHAR *wname)
{
    St st;
    DWORD e = 0;
    char *name = w2u(wname);
    if (!load(&st)) e = E_INVALID_HANDLE;
    else if (!find(&st.t[DRIVERS], D_NAME, name)) e = E_UNKNOWN_PRINTER_DRIVER;
    else if (find(&st.t[PRINTERS], P_DRIVER, name)) e = E_PRINTER_DRIVER_IN_USE;
    else { Row *r = find(&st.t[DRIVERS], D_NAME, name); reg_driver(name, (*r)[D_ENV], ""); row_del(&st.t[DRIVERS], r); st.dirty = 1; }
    free(name);
    return done(&st, e);
}

static char *read_file(const char *path, size_t *len)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    char *b = NULL;
    size_t cap = 0, n = 0, k;
    do {
        b = realloc(b, cap += 65536);
        n += k = fread(b + n, 1, cap - n - 2, f);
    } while (k);
    fclose(f);
    b[n] = b[n + 1] = 0;
    if (len) *len = n;
    return b;
}

/* Whether the INF names the model: its name stands quoted in the models or [Strings] section. */
static int inf_has_model(const char *inf, const char *model)
{
    size_t n;
    char *text = read_file(inf, &n), *q = NULL;
    if (!text) return 0;
    if (n >= 2 && (unsigned char)text[0] == 0xFF && (unsigned char)text[1] == 0xFE) {   /* UTF-16 INF */
        char *u = w2u((WCHAR *)(text + 2));
        free(text);
        text = u;
    }
    int found = asprintf(&q, "\"%s\"", model) >= 0 && strcasestr(text, q);
    free(q);
    free(text);
    return found;
}

/* The spooler's registry key of a driver, Environments\<env>\Drivers\Version-3\<name> with InfPath and DriverVersion
 * (the INF's DriverVer), written into the client's registry store ($TORRARIO_REGISTRY, PixRegistryAccess's format);
 * an empty inf removes its values. */
static void reg_driver(const char *name, const char *env, const char *inf)
{
    const char *root = getenv("TORRARIO_REGISTRY");
    char *dir = NULL, *file = NULL, *cmd = NULL, *ver = "", *text = NULL;
    if (asprintf(&dir, "%s/LocalMachine/SYSTEM/CurrentControlSet/Control/Print/Environments/%s/Drivers/Version-3/%s",
                 root && *root ? root : "/usr/share/Torrario.net/Registry", env, name) < 0) return;
    if (asprintf(&file, "%s/values.json", dir) >= 0 && asprintf(&cmd, "mkdir -p '%s'", dir) >= 0) {
        FILE *f = NULL;
        if (!*inf) unlink(file);
        else if (!system(cmd) && (f = fopen(file, "w"))) {
            size_t n;
            char *v = (text = read_file(inf, &n)) ? strcasestr(text, "DriverVer") : NULL;
            if (v && (v = strchr(v, ','))) { ver = v + 1; ver[strcspn(ver, "\r\n")] = 0; }
            fprintf(f, "{ \"InfPath\": { \"kind\": \"String\", \"value\": \"%s\" }, "
                       "\"DriverVersion\": { \"kind\": \"String\", \"value\": \"%s\" } }\n", inf, ver);
            fclose(f);
        }
    }
    free(dir); free(file); free(cmd); free(text);
}

static DWORD install_driver(St *st, const char *inf, const char *name, const char *env)
{
    struct stat sb;
    if (!inf || stat(inf, &sb)) return E_FILE_NOT_FOUND;
    if (!name || !inf_has_model(inf, name)) return E_UNKNOWN_PRINTER_DRIVER;
    Row *r = find(&st->t[DRIVERS], D_NAME, name);
    if (!r) r = row_add(&st->t[DRIVERS]);
    set(r, D_NAME, name); set(r, D_ENV, env && *env ? env : "Windows x64"); set(r, D_INF, inf);
    reg_driver(name, (*r)[D_ENV], inf);
    st->dirty = 1;
    return 0;
}

static int copy_to_fd(const char *file, int fd, int sock, char *err, size_t errn)
{
    int in = open(file, O_RDONLY), good = 1;
    char b[65536];
    ssize_t k = 0;
    if (in < 0) { snprintf(err, errn, "spool file: %s", strerror(errno)); return 0; }
    while (good && (k = read(in, b, sizeof b)) > 0)
        for (ssize_t o = 0, w; good && o < k; o += w)
            if ((w = sock ? send(fd, b + o, k - o, MSG_NOSIGNAL) : write(fd, b + o, k - o)) <= 0) good = 0;
    if (!good || k < 0) snprintf(err, errn, "write: %s", strerror(errno));
    close(in);
    return good && k == 0;
}

API int UploadPrinterDriverPackageW(const WCHAR *server, const WCHAR *winf, const WCHAR *env, DWORD flags, void *hwnd,
                                    WCHAR *dest, DWORD *pcch)
{
    char *inf = w2u(winf), *store = state_path("DriverStore"), *path = NULL, err[128];
    const char *base = inf ? strrchr(inf, '/') : NULL;
    int hr = 0;
    mkdir(state_dir(), 0777);
    mkdir(store, 0777);
    if (!inf || access(inf, R_OK) || asprintf(&path, "%s/%s", store, base ? base + 1 : inf) < 0) hr = HRESULT_FROM_WIN32(E_FILE_NOT_FOUND);
    else if (!pcch || !dest || *pcch < u2w(path, NULL)) {
        if (pcch) *pcch = u2w(path, NULL);
        hr = HRESULT_FROM_WIN32(E_INSUFFICIENT_BUFFER);
    } else {
        int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0666);
        if (fd < 0 || !copy_to_fd(inf, fd, 0, err, sizeof err)) hr = HRESULT_FROM_WIN32(E_FILE_NOT_FOUND);
        if (fd >= 0) close(fd);
        if (!hr) *pcch = u2w(path, dest);
    }
    free(inf); free(store); free(path);
    if (hr) fail(hr & 0xFFFF); else ok();
    return hr;
}

API int InstallPrinterDriverFromPackageW(const WCHAR *server, const WCHAR *inf, const WCHAR *name, const WCHAR *env, DWORD flags)
{
    St st;
    char *i = w2u(inf), *n = w2u(name), *e = w2u(env);
    DWORD err = load(&st) ? install_driver(&st, i, n, e) : E_INVALID_HANDLE;
    free(i); free(n); free(e);
    done(&st, err);
    return err ? HRESULT_FROM_WIN32(err) : 0;
}

/* ---- default printer: the printer with PRINTER_ATTRIBUTE_DEFAULT ---- */
API BOOL SetDefaultPrinterW(const WCHAR *wname)
{
    St st;
    char *name = w2u(wname);
    if (!load(&st)) { free(name); return done(&st, E_INVALID_HANDLE); }
    Tab *t = &st.t[PRINTERS];
    Row *r = name && *name ? find(t, P_NAME, name) : NULL, *cur = NULL;
    for (int i = 0; i < t->n; i++)
        if (strtoul(t->r[i][P_ATTR], NULL, 10) & ATTR_DEFAULT) cur = &t->r[i];
    free(name);
    if (!wname || !*wname) r = cur ? cur : t->n ? &t->r[0] : NULL;   /* empty: keep the default, or take the first */
    else if (!r) return done(&st, E_INVALID_PRINTER_NAME);
    for (int i = 0; r && i < t->n; i++)
        setn(&t->r[i], P_ATTR, (strtoul(t->r[i][P_ATTR], NULL, 10) & ~ATTR_DEFAULT) | (&t->r[i] == r ? ATTR_DEFAULT : 0));
    st.dirty = 1;
    return done(&st, 0);
}

API BOOL GetDefaultPrinterW(WCHAR *buf, DWORD *pcch)
{
    St st;
    Row *r = NULL;
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    for (int i = 0; i < st.t[PRINTERS].n; i++)
        if (strtoul(st.t[PRINTERS].r[i][P_ATTR], NULL, 10) & ATTR_DEFAULT) r = &st.t[PRINTERS].r[i];
    if (!r) return done(&st, E_FILE_NOT_FOUND);
    DWORD n = u2w((*r)[P_NAME], NULL), have = pcch ? *pcch : 0;
    if (pcch) *pcch = n;
    if (!buf || have < n) return done(&st, E_INSUFFICIENT_BUFFER);
    u2w((*r)[P_NAME], buf);
    return done(&st, 0);
}

/* ---- jobs ---- */
API DWORD StartDocPrinterW(H *h, DWORD level, DOC_INFO_1W *di)
{
    St st;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE), 0;
    if (level != 1 || !di || h->spool) return fail(level != 1 ? E_INVALID_LEVEL : E_INVALID_PARAMETER), 0;
    char *dtype = w2u(di->pDatatype);
    int raw = !dtype || !*dtype || !strncasecmp(dtype, "RAW", 3) || !strcasecmp(dtype, "TEXT");   /* what winprint passes on */
    free(dtype);
    if (!raw) return fail(E_INVALID_DATATYPE), 0;
    if (!load(&st)) return done(&st, E_INVALID_HANDLE), 0;
    if (!find(&st.t[PRINTERS], P_NAME, h->name)) return done(&st, E_INVALID_PRINTER_NAME), 0;
    char *doc = w2u(di->pDocName), *counter = state_path("nextjob"), *next = read_file(counter, NULL), *dir = state_path("spool"), *file;
    DWORD id = next ? strtoul(next, NULL, 10) : 0;
    if (!id) id = 1;
    FILE *f = fopen(counter, "w");
    if (f) { fprintf(f, "%u\n", id + 1); fclose(f); }
    mkdir(dir, 0777);
    Row *j = row_add(&st.t[JOBS]);
    struct passwd *pw = getpwuid(geteuid());
    setn(j, J_ID, id); set(j, J_PRINTER, h->name); set(j, J_USER, pw ? pw->pw_name : "");
    set(j, J_DOC, doc); set(j, J_DTYPE, "RAW"); setn(j, J_STATUS, JS_SPOOLING);
    setn(j, J_SIZE, 0); setn(j, J_TIME, time(NULL));
    file = job_file((*j)[J_ID]);
    h->spool = fopen(file, "wb");
    h->job = id;
    st.dirty = 1;
    free(doc); free(counter); free(next); free(dir); free(file);
    if (!h->spool) return done(&st, E_FILE_NOT_FOUND), 0;
    done(&st, 0);
    return id;
}

API BOOL WritePrinter(H *h, const void *buf, DWORD cb, DWORD *written)
{
    if (!h) return fail(E_INVALID_HANDLE);
    if (!h->spool) return fail(E_SPL_NO_STARTDOC);
    size_t n = fwrite(buf, 1, cb, h->spool);
    if (written) *written = n;
    return n == cb ? ok() : fail(E_FILE_NOT_FOUND);
}

/* Sends the job's bytes to its printer's port, outside the lock, then takes the job out of the
 * queue, or marks it in error with the reason. */
static void despool(const char *id)
{
    St st;
    char target[1024] = "", err[256] = "", *file = job_file(id);
    if (!load(&st)) { free(file); return; }
    Row *j = find(&st.t[JOBS], J_ID, id), *p = j ? find(&st.t[PRINTERS], P_NAME, (*j)[J_PRINTER]) : NULL,
        *o = p ? find(&st.t[PORTS], O_NAME, (*p)[P_PORT]) : NULL;
    if (j) {
        snprintf(target, sizeof target, "%s", o ? (*o)[O_TARGET] : "");
        setn(j, J_STATUS, JS_PRINTING);
        st.dirty = 1;
    }
    done(&st, 0);
    if (!j) { free(file); return; }

    char *colon = strrchr(target, ':');
    int ok_ = 0;
    if (!*target) snprintf(err, sizeof err, "The printer's port is unknown");
    else if (is_url(target)) snprintf(err, sizeof err, "No Internet Print Provider here: %s takes IPP from an IPP client", target);
    else if (colon && colon[1] && !strchr(target, '/') && strspn(colon + 1, "0123456789") == strlen(colon + 1)) {
        struct addrinfo hints = { 0 }, *ai = NULL;
        hints.ai_socktype = SOCK_STREAM;
        *colon = 0;
        int rc = getaddrinfo(target, colon + 1, &hints, &ai), fd = -1;
        if (rc) snprintf(err, sizeof err, "%s: %s", target, gai_strerror(rc));
        else if ((fd = socket(ai->ai_family, SOCK_STREAM, 0)) < 0 || connect(fd, ai->ai_addr, ai->ai_addrlen))
            snprintf(err, sizeof err, "%s:%s: %s", target, colon + 1, strerror(errno));
        else if ((ok_ = copy_to_fd(file, fd, 1, err, sizeof err))) shutdown(fd, SHUT_WR);
        if (fd >= 0) close(fd);
        if (ai) freeaddrinfo(ai);
    } else {
        int fd = open(target, O_WRONLY | O_CREAT | O_TRUNC, 0666);
        if (fd < 0) snprintf(err, sizeof err, "%s: %s", target, strerror(errno));
        else { ok_ = copy_to_fd(file, fd, 0, err, sizeof err); close(fd); }
    }
    free(file);

    if (!load(&st)) return;
    if ((j = find(&st.t[JOBS], J_ID, id))) {
        if (ok_) job_del(&st, j);
        else { setn(j, J_STATUS, JS_ERROR); set(j, J_TEXT, err); st.dirty = 1; }
    }
    done(&st, 0);
}

API BOOL EndDocPrinter(H *h)
{
    if (!h) return fail(E_INVALID_HANDLE);
    if (!h->spool) return fail(E_SPL_NO_STARTDOC);
    St st;
    char id[16];
    struct stat sb;
    snprintf(id, sizeof id, "%u", h->job);
    fflush(h->spool);
    fstat(fileno(h->spool), &sb);
    fclose(h->spool);
    h->spool = NULL;
    if (load(&st)) {
        Row *j = find(&st.t[JOBS], J_ID, id);
        if (j) { setn(j, J_SIZE, sb.st_size); st.dirty = 1; }
        done(&st, 0);
    }
    despool(id);
    return ok();
}

static void fill_job(Pack *p, St *st, void *item, void *out, DWORD level)
{
    Row *j = item, *pr = find(&st->t[PRINTERS], P_NAME, (*j)[J_PRINTER]);
    JOB_INFO_2W *o = out;
    char host[256] = "\\\\";
    gethostname(host + 2, sizeof host - 2);
    time_t t = strtoul((*j)[J_TIME], NULL, 10);
    struct tm tm;
    gmtime_r(&t, &tm);
    o->JobId = strtoul((*j)[J_ID], NULL, 10);
    o->pPrinterName = pstr(p, (*j)[J_PRINTER]);
    o->pMachineName = pstr(p, host);
    o->pUserName = pstr(p, (*j)[J_USER]);
    o->pDocument = pstr(p, (*j)[J_DOC]);
    o->pNotifyName = pstr(p, (*j)[J_USER]);
    o->pDatatype = pstr(p, (*j)[J_DTYPE]);
    o->pPrintProcessor = pstr(p, "winprint");
    o->pParameters = pstr(p, "");
    o->pDriverName = pstr(p, pr ? (*pr)[P_DRIVER] : "");
    o->pStatus = *(*j)[J_TEXT] ? pstr(p, (*j)[J_TEXT]) : NULL;
    o->Status = strtoul((*j)[J_STATUS], NULL, 10);
    o->Priority = 1;
    for (int i = 0; i < st->t[JOBS].n && &st->t[JOBS].r[i] <= j; i++)
        o->Position += !strcasecmp(st->t[JOBS].r[i][J_PRINTER], (*j)[J_PRINTER]);
    o->Size = strtoul((*j)[J_SIZE], NULL, 10);
    o->Submitted = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 };
}

static Row *handle_job(St *st, H *h, DWORD id)
{
    char s[16];
    snprintf(s, sizeof s, "%u", id);
    Row *j = find(&st->t[JOBS], J_ID, s);
    return j && !strcasecmp((*j)[J_PRINTER], h->name) ? j : NULL;
}

API BOOL GetJobW(H *h, DWORD id, DWORD level, void *buf, DWORD cb, DWORD *need)
{
    St st;
    DWORD dummy;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    if (level != 2) return done(&st, E_INVALID_LEVEL);
    void *j = handle_job(&st, h, id);
    if (!j) return done(&st, E_INVALID_PARAMETER);
    return done(&st, pack(&st, fill_job, &j, 1, sizeof(JOB_INFO_2W), level, buf, cb, need ? need : &dummy));
}

/* Levels 1 and 2 set the owner and document name. */
API BOOL SetJobW(H *h, DWORD id, DWORD level, void *info, DWORD command)
{
    St st;
    DWORD e = 0;
    if (!h || h->kind != H_PRINTER) return fail(E_INVALID_HANDLE);
    if (!load(&st)) return done(&st, E_INVALID_HANDLE);
    Row *j = handle_job(&st, h, id);
    if (!j) return done(&st, E_INVALID_PARAMETER);
    if (level == 1 || level == 2) {
        WCHAR **s = (WCHAR **)((char *)info + offsetof(JOB_INFO_2W, pUserName));   /* same place in JOB_INFO_1 */
        char *user = info ? w2u(s[0]) : NULL, *doc = info ? w2u(s[1]) : NULL;
        if (user) set(j, J_USER, user);
        if (doc) set(j, J_DOC, doc);
        free(user); free(doc);
        st.dirty = 1;
    } else if (level) e = E_INVALID_LEVEL;
    if (command) e = E_NOT_SUPPORTED;
    return done(&st, e);
}

/* ---- printui.dll ---- */
static int flag(char **argv, int argc, const char *f)
{
    for (int i = 0; i < argc; i++)
        if (!strcmp(argv[i], f)) return 1;
    return 0;
}

/* /if installs a printer (/b or /n name, /r port, /m driver, from the INF /f if the driver is not there yet),
 * /ia a driver (/m, /f). Returns 0, or the Win32 error. */
API int PrintUIEntryW(void *hwnd, void *hinst, const WCHAR *wcmd, int show)
{
    char *cmd = w2u(wcmd), *argv[64], *s = cmd;
    int argc = 0;
    DWORD e = 0;
    while (s && *s && argc < 64) {   /* split at spaces outside quotes; quotes are dropped */
        while (*s == ' ') s++;
        if (!*s) break;
        char *o = argv[argc++] = s;
        int q = 0;
        for (; *s && (q || *s != ' '); s++)
            if (*s == '"') q = !q;
            else *o++ = *s;
        if (*s) s++;
        *o = 0;
    }
    char *val[128] = { 0 };   /* /b /f /l /m /n /r ... take a value, joined ("/n\"x\"") or as the next word */
    for (int i = 0; i < argc; i++)
        if (argv[i][0] == '/' && argv[i][1] && strchr("abcfhlmnrv", argv[i][1])) {
            char **v = &val[(unsigned char)argv[i][1]];
            *v = argv[i][2] ? argv[i] + 2 : i + 1 < argc ? argv[++i] : NULL;
            argv[i] = "";
        }
    char *name = val['n'], *model = val['m'], *inf = val['f'];
    St st;
    if (!load(&st)) e = E_INVALID_HANDLE;
    else if (flag(argv, argc, "/if") || flag(argv, argc, "/ia")) {
        if (inf && !find(&st.t[DRIVERS], D_NAME, model)) e = install_driver(&st, inf, model, NULL);
        if (!e && flag(argv, argc, "/if")) {
            char *base = val['b'];
            WCHAR *w[4] = { 0 };
            const char *u[4] = { base ? base : name, val['r'], model, "winprint" };
            for (int i = 0; i < 4; i++) if (u[i]) { w[i] = malloc(u2w(u[i], NULL) * 2); u2w(u[i], w[i]); }
            PRINTER_INFO_2W pi = { 0 };
            pi.pPrinterName = w[0]; pi.pPortName = w[1]; pi.pDriverName = w[2]; pi.pPrintProcessor = w[3];
            e = add_printer(&st, &pi);
            for (int i = 0; i < 4; i++) free(w[i]);
        }
    } else e = E_INVALID_PARAMETER;
    free(cmd);
    done(&st, e);
    return (int)e;
}

/* ---- advapi32: a security descriptor here is "SDL" and the SDDL text in UTF-16; printers keep that text ---- */
API BOOL ConvertStringSecurityDescriptorToSecurityDescriptorW(const WCHAR *sddl, DWORD rev, void **psd, DWORD *plen)
{
    char *s = w2u(sddl);
    int valid = s && rev == 1 && s[0] && strchr("OGDS", s[0]) && s[1] == ':';
    free(s);
    if (!valid || !psd) return fail(E_INVALID_PARAMETER);
    size_t n = 0;
    while (sddl[n]) n++;
    char *sd = malloc(4 + (n + 1) * 2);
    memcpy(sd, "SDL", 4);
    memcpy(sd + 4, sddl, (n + 1) * 2);
    *psd = sd;
    if (plen) *plen = 4 + (n + 1) * 2;
    return ok();
}

/* ---- kernel32 ---- */
API DWORD GetLastError(void) { return last_error; }
/* WOW64 file system redirection: a 64-bit process has none, so both calls fail with ERROR_INVALID_FUNCTION, as there. */
API BOOL Wow64DisableWow64FsRedirection(void **old) { return fail(1); }
API BOOL Wow64RevertWow64FsRedirection(void *old) { return fail(1); }
