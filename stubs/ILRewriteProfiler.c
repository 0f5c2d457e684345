/*
 * Stand-in for the agent's native CLR profiler and collector, the library "ILRewriteProfiler"
 * that loads ILRewriteProfilerHelper and takes its records. The real one is not to be had here;
 * this plain stand-in exports, with the cdecl convention, the functions that src/ calls, with the
 * signatures that src/Native/NativeMethods.cs declares, so that the hooks run for real.
 *
 * Settings: the file named by ILREWRITE_PROFILER_CONF, else ILRewriteProfiler.conf beside this
 * library, read once at the first call; lines key=value, '#' starts a comment.
 * Records: one line for each reporting call, the call's name, the transaction and every argument,
 * tab-separated, with '\\', tab and newline in values written as \\, \t and \n.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LIST 64

typedef struct method {
    uint64_t finfo;
    int kind;
    char *name;
    int argPos;
} method;

typedef struct transaction {
    long id;
    char *fp, *url, *bt, *ndCookie, *nvCookie, *corrId;
    long qtime, startTime;
    int seq;
    int ended;
    int released;
} transaction;

static struct {
    FILE *records;
    int loglevel, configBackendName, enableNVND, enableNFND, enableDBBackendName;
    int enableStackTrace, httpRespCapture, logDataTransfer;
    char *correlationHeader, *ndCookie, *nvCookie;
    char *propagate[MAX_LIST];
    int propagateCount;
    char *fault[MAX_LIST];
    int faultCount;
    method *methods;
    int methodCount;
} conf;

static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static long lastTransactionId;
static __thread transaction *current;
static __thread char *owned; /* the last string handed out that the caller does not free */

static char *copy(const char *s) { return s ? strdup(s) : NULL; }

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return s;
}

static void openRecords(const char *value, const char *confPath)
{
    if (strcmp(value, "-") == 0) { conf.records = stdout; return; }
    char path[4096];
    const char *slash = strrchr(confPath, '/');
    if (value[0] == '/' || !slash) snprintf(path, sizeof path, "%s", value);
    else snprintf(path, sizeof path, "%.*s/%s", (int)(slash - confPath), confPath, value);
    conf.records = fopen(path, "a");
}

static void addMethod(char *value)
{
    char *fields[4] = { 0 };
    int n = 0;
    for (char *part = strtok(value, "|"); part && n < 4; part = strtok(NULL, "|")) fields[n++] = part;
    if (n < 3) return;
    conf.methods = realloc(conf.methods, sizeof(method) * (conf.methodCount + 1));
    method *m = &conf.methods[conf.methodCount++];
    m->finfo = strtoull(fields[0], NULL, 10);
    m->kind = atoi(fields[1]);
    m->name = strdup(fields[2]);
    m->argPos = n > 3 ? atoi(fields[3]) : 0;
}

static void readSettings(void)
{
    char confPath[4096];
    const char *env = getenv("ILREWRITE_PROFILER_CONF");
    Dl_info info;
    if (env && *env) snprintf(confPath, sizeof confPath, "%s", env);
    else if (dladdr((void *)readSettings, &info) && info.dli_fname && strrchr(info.dli_fname, '/'))
        snprintf(confPath, sizeof confPath, "%.*s/ILRewriteProfiler.conf",
                 (int)(strrchr(info.dli_fname, '/') - info.dli_fname), info.dli_fname);
    else snprintf(confPath, sizeof confPath, "ILRewriteProfiler.conf");

    FILE *f = fopen(confPath, "r");
    char line[8192];
    while (f && fgets(line, sizeof line, f)) {
        char *hash = strchr(line, '#');
        if (hash) *hash = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        char *key = trim(line), *value = trim(eq + 1);
        if (!strcmp(key, "records")) openRecords(value, confPath);
        else if (!strcmp(key, "loglevel")) conf.loglevel = atoi(value);
        else if (!strcmp(key, "configBackendName")) conf.configBackendName = atoi(value);
        else if (!strcmp(key, "enableNVND")) conf.enableNVND = atoi(value);
        else if (!strcmp(key, "enableNFND")) conf.enableNFND = atoi(value);
        else if (!strcmp(key, "enableDBBackendName")) conf.enableDBBackendName = atoi(value);
        else if (!strcmp(key, "enableStackTrace")) conf.enableStackTrace = atoi(value);
        else if (!strcmp(key, "httpRespCapture")) conf.httpRespCapture = atoi(value);
        else if (!strcmp(key, "logDataTransfer")) conf.logDataTransfer = atoi(value);
        else if (!strcmp(key, "correlationHeader")) conf.correlationHeader = strdup(value);
        else if (!strcmp(key, "ndCookie")) conf.ndCookie = strdup(value);
        else if (!strcmp(key, "nvCookie")) conf.nvCookie = strdup(value);
        else if (!strcmp(key, "propagate") && conf.propagateCount < MAX_LIST) conf.propagate[conf.propagateCount++] = strdup(value);
        else if (!strcmp(key, "fault") && conf.faultCount < MAX_LIST) conf.fault[conf.faultCount++] = strdup(value);
        else if (!strcmp(key, "method")) addMethod(value);
    }
    if (f) fclose(f);
}

static void init(void) { pthread_once(&once, readSettings); }

static method *findMethod(uint64_t finfo)
{
    init();
    for (int i = 0; i < conf.methodCount; i++)
        if (conf.methods[i].finfo == finfo) return &conf.methods[i];
    return NULL;
}

static int faulted(const char *text)
{
    for (int i = 0; text && i < conf.faultCount; i++)
        if (strncmp(text, conf.fault[i], strlen(conf.fault[i])) == 0) return 1;
    return 0;
}

/* A string kept by the library until the calling thread's next such answer. */
static char *keep(char *s)
{
    free(owned);
    owned = s;
    return s;
}

static char *format(const char *fmt, ...)
{
    va_list ap, again;
    va_start(ap, fmt);
    va_copy(again, ap);
    int n = vsnprintf(NULL, 0, fmt, ap);
    char *s = malloc(n + 1);
    vsnprintf(s, n + 1, fmt, again);
    va_end(again);
    va_end(ap);
    return s;
}

static void escaped(FILE *out, const char *s)
{
    if (!s) { fputs("(null)", out); return; }
    for (; *s; s++) {
        if (*s == '\\') fputs("\\\\", out);
        else if (*s == '\n') fputs("\\n", out);
        else if (*s == '\t') fputs("\\t", out);
        else fputc(*s, out);
    }
}

/*
 * Writes one record: the call, the transaction, then pairs of a key and a value. A key that
 * starts with '#' takes a long, any other a string.
 */
static void record(const char *call, transaction *tx, int pairs, ...)
{
    init();
    if (!conf.records) return;
    va_list ap;
    va_start(ap, pairs);
    pthread_mutex_lock(&lock);
    fprintf(conf.records, "%s\ttx=%ld%s", call, tx ? tx->id : 0L, tx && tx->released ? "(released)" : "");
    for (int i = 0; i < pairs; i++) {
        const char *key = va_arg(ap, const char *);
        if (key[0] == '#') fprintf(conf.records, "\t%s=%ld", key + 1, va_arg(ap, long));
        else {
            fprintf(conf.records, "\t%s=", key);
            escaped(conf.records, va_arg(ap, const char *));
        }
    }
    fputc('\n', conf.records);
    fflush(conf.records);
    pthread_mutex_unlock(&lock);
    va_end(ap);
}

/* The span text of a reporting call: the transaction and its call sequence. */
static char *span(transaction *tx)
{
    return keep(format("%ld:%d", tx ? tx->id : 0L, tx ? ++tx->seq : 0));
}

int isCallOut(uint64_t finfo)
{
    method *m = findMethod(finfo);
    return m ? m->kind : 0;
}

char *getName(uint64_t finfo)
{
    method *m = findMethod(finfo);
    return m ? m->name : "";
}

int getArgsPosForCustomLog(const char *methodName)
{
    init();
    for (int i = 0; methodName && i < conf.methodCount; i++)
        if (strcmp(conf.methods[i].name, methodName) == 0) return conf.methods[i].argPos;
    return 0;
}

int getLogLevel(void) { init(); return conf.loglevel; }
int get_configBEName(void) { init(); return conf.configBackendName; }
int enableNVNDFlag(void) { init(); return conf.enableNVND; }
int enableNFNDFlag(void) { init(); return conf.enableNFND; }
int enableDBBackendName_Bidge(void) { init(); return conf.enableDBBackendName; }
int enableStackTraceFromPH_Bridge(void) { init(); return conf.enableStackTrace; }
int getHttpRespCaptureFlag(void) { init(); return conf.httpRespCapture; }
int SetenableNDNFDataTransferForPH(void) { init(); return conf.logDataTransfer; }
char *getNDSessionCookieName_Bridge(void) { init(); return conf.ndCookie; }
char *getNVSessionCookieName_Bridge(void) { init(); return conf.nvCookie; }
char *getCorrelationIdHeaderBridge(void) { init(); return conf.correlationHeader; }

void *getTlsData_Bridge(void) { return current; }
void setTlsData_Bridge(void *tlsData) { current = tlsData; }

void *startFP_BridgeCore(const char *fpStr, const char *urlStr, const char *btStr, const char *NDCookie,
                         const char *NVCookie, const char *corrId, long qtime, long startTime, int *inandout)
{
    init();
    transaction *tx = calloc(1, sizeof(transaction));
    pthread_mutex_lock(&lock);
    tx->id = ++lastTransactionId;
    pthread_mutex_unlock(&lock);
    tx->fp = copy(fpStr); tx->url = copy(urlStr); tx->bt = copy(btStr);
    tx->ndCookie = copy(NDCookie); tx->nvCookie = copy(NVCookie); tx->corrId = copy(corrId);
    tx->qtime = qtime; tx->startTime = startTime;
    current = tx;
    if (inandout && faulted(urlStr)) *inandout = 1;
    record("startFP_BridgeCore", tx, 9, "fp", fpStr, "url", urlStr, "headers", btStr, "ndCookie", NDCookie,
           "nvCookie", NVCookie, "corrId", corrId, "#qtime", qtime, "#startTime", startTime,
           "#fault", (long)(inandout ? *inandout : 0));
    return tx;
}

char *endFP_Bridge(void *tlsData, uint64_t finfo, int statusCode, long fpEndTime)
{
    transaction *tx = tlsData;
    record("endFP_Bridge", tx, 3, "#finfo", (long)finfo, "#status", (long)statusCode, "#endTime", fpEndTime);
    if (tx) tx->ended = 1;
    return span(tx);
}

int getEndfpFlag(void *tlsData)
{
    transaction *tx = tlsData;
    return tx && tx->ended ? 1 : 0;
}

void freeTLSData(void *tlsData)
{
    transaction *tx = tlsData;
    record("freeTLSData", tx, 0);
    if (tx) tx->released = 1;
    if (current == tx) current = NULL;
}

char *SendToNDC_Bridge(void *tlsData, uint64_t finfo, int eventType, const char *urlStr, int statuscode,
                       long methodWallTime, uint64_t threadId, int isCallOutDone, const char *RequestNotificationPhase,
                       const char *DBQueryParam, long methodStartTime, const char *backendName, int *inandout,
                       int callout, int hashCode)
{
    method *m = findMethod(finfo);
    if (inandout && m && faulted(m->name)) *inandout = 1;
    record("SendToNDC_Bridge", tlsData, 15, "#finfo", (long)finfo, "method", m ? m->name : NULL,
           "#eventType", (long)eventType, "url", urlStr, "#status", (long)statuscode, "#wallTime", methodWallTime,
           "#thread", (long)threadId, "#done", (long)isCallOutDone, "phase", RequestNotificationPhase,
           "param", DBQueryParam, "#startTime", methodStartTime, "backend", backendName,
           "#fault", (long)(inandout ? *inandout : 0), "#callout", (long)callout, "#hash", (long)hashCode);
    return span(tlsData);
}

char *SendToNDC_BridgeCore(void *tlsData, uint64_t finfo, int eventType, const char *urlStr, int statuscode,
                           long methodWallTime, uint64_t threadId, int isCallOutDone,
                           const char *RequestNotificationPhase, const char *DBQueryParam, long methodStartTime,
                           int hashCode)
{
    method *m = findMethod(finfo);
    record("SendToNDC_BridgeCore", tlsData, 12, "#finfo", (long)finfo, "method", m ? m->name : NULL,
           "#eventType", (long)eventType, "url", urlStr, "#status", (long)statuscode, "#wallTime", methodWallTime,
           "#thread", (long)threadId, "#done", (long)isCallOutDone, "phase", RequestNotificationPhase,
           "param", DBQueryParam, "#startTime", methodStartTime, "#hash", (long)hashCode);
    return span(tlsData);
}

char *getCallOutInfoHeader(void *tlsData, const char *backendName)
{
    transaction *tx = tlsData;
    if (!tx) return NULL;
    return keep(format("tx=%ld;seq=%d;be=%s", tx->id, ++tx->seq, backendName ? backendName : "NA"));
}

char *getpropogationheader_Bridge(void *tlsData)
{
    init();
    transaction *tx = tlsData;
    size_t size = 1;
    char *text = calloc(1, size);
    for (int i = 0; tx && i < conf.propagateCount; i++) {
        char *line = format("%s:%ld:%d\n", conf.propagate[i], tx->id, tx->seq);
        text = realloc(text, size += strlen(line));
        strcat(text, line);
        free(line);
    }
    return keep(text);
}

/* Answers that the caller frees with freePtr_Bridge. */
char *NDNF_Bridge(void *tlsData)
{
    transaction *tx = tlsData;
    if (!tx) return NULL;
    return format("TOPO:tx=%ld;url=%s;seq=%d", tx->id, tx->url ? tx->url : "", tx->seq);
}

char *getNDSessionCookie_Bridge(void *tlsData, int statusCode)
{
    transaction *tx = tlsData;
    if (!tx) return NULL;
    if (tx->ndCookie && *tx->ndCookie) return strdup(tx->ndCookie);
    return format("ND-%ld-%ld", tx->id, tx->startTime);
}

char *getCustomHeader_Bridge(void *tlsData)
{
    transaction *tx = tlsData;
    if (!tx) return NULL;
    return format("tx=%ld;nv=%s", tx->id, tx->nvCookie && *tx->nvCookie ? tx->nvCookie : "NA");
}

void freePtr_Bridge(void *ptr) { free(ptr); }

void CaptureHttpReqRespHeaders(void *tlsData, const char *buffer, const char *type, int statusCode)
{
    record("CaptureHttpReqRespHeaders", tlsData, 3, "headers", buffer, "type", type, "#status", (long)statusCode);
}

void dumpLogMessage_Bridge(void *tlsData, const char *logMessage)
{
    record("dumpLogMessage_Bridge", tlsData, 1, "message", logMessage);
}

void sendStackTraceDetails(void *tlsData, const char *stackTrace, const char *fileName, const char *className,
                           const char *throwingClassName, const char *message, const char *throwingMethodName,
                           int lineNumber, const char *exceptionCause)
{
    record("sendStackTraceDetails", tlsData, 8, "stackTrace", stackTrace, "file", fileName, "class", className,
           "throwingClass", throwingClassName, "message", message, "throwingMethod", throwingMethodName,
           "#line", (long)lineNumber, "cause", exceptionCause);
}

int SendStackTraceData(const char *stacktrace)
{
    record("SendStackTraceData", current, 1, "stackTrace", stacktrace);
    return 1;
}

void Log(int level, const char *logStr, const char *file, int line, const char *funcName)
{
    record("Log", current, 5, "#level", (long)level, "message", logStr, "file", file, "#line", (long)line,
           "function", funcName);
}
