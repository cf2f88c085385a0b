/* Stand-in for the Brooktrout and Eicon fax board driver DLLs (FaxDriver.Brooktrout.dll, FaxDriver.Eicon.dll).
   Built twice: libFaxDriver.Brooktrout.so and, with -DNO_SUSPEND, libFaxDriver.Eicon.so. A plain board whose
   channels, modules and channel numbers come from the config file given to Start; its only line is itself:
   a fax sent to one of its own channels' numbers arrives on that channel. Structures match WelsaRix.Common. */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { char Number[64]; char File[260]; int Pages; int Result; } FaxJob;
typedef struct { int Channel; int Module; int State; char Number[64]; } ChannelInfo;
typedef struct { int Module; int Channels; } ModuleInfo;
typedef struct { char CallingNumber[64]; char File[260]; int Pages; } FaxReceive;
typedef void (*StatusCb)(int, int);
enum { Idle = 0, Dialing = 2, Answering = 3, Sending = 5, Receiving = 6 };
enum { Success = 0, InProgress = 2, LineBusy = 3, NoAnswer = 7, InvalidOrMissingFile = 9, InvalidChannel = 10,
       ChannelUnavailable = 13, NothingToCancel = 14, FileNotFound = 20, Cancelled = 23, InvalidParameter = 101 };
#define MAXCH 64
static struct { int module, state, cancel; char number[64]; StatusCb status; } ch[MAXCH];
static int nch, nmod, suspended, rxcount;
static char svc[260], deps[256];
static void (*logcb)(const char *, const char *);
static void (*sendcb)(int, FaxJob *);
static void (*recvcb)(int, FaxReceive *);
static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;

static void say(const char *level, const char *fmt, ...)
{
    char m[600];
    va_list a;
    va_start(a, fmt);
    vsnprintf(m, sizeof m, fmt, a);
    va_end(a);
    if (logcb) logcb(level, m);
}
static void state(int c, int s)
{
    ch[c].state = s;
    if (ch[c].status) ch[c].status(c, s);
}
/* Takes an idle channel into state s; 0 if it is busy. */
static int claim(int c, int s)
{
    int ok;
    pthread_mutex_lock(&mx);
    ok = ch[c].state == Idle;
    if (ok) { ch[c].state = s; ch[c].cancel = 0; }
    pthread_mutex_unlock(&mx);
    if (ok && ch[c].status) ch[c].status(c, s);
    return ok;
}
static unsigned rd(const unsigned char *b, int n, int be)
{
    unsigned v = 0;
    int i;
    for (i = 0; i < n; i++) v |= (unsigned)b[be ? i : n - 1 - i] << 8 * (n - 1 - i);
    return v;
}
/* Pages of a TIFF: the IFD chain's length; -1 if the file is missing or not a TIFF. */
static int tiffpages(const char *file)
{
    unsigned char b[8];
    unsigned off;
    int be, n = 0;
    FILE *f = fopen(file, "rb");
    if (!f) return -1;
    if (fread(b, 1, 8, f) != 8 || (b[0] != 'I' && b[0] != 'M') || b[0] != b[1]) { fclose(f); return -1; }
    be = b[0] == 'M';
    for (off = rd(b + 4, 4, be); off && n < 10000; n++)
    {
        if (fseek(f, off, SEEK_SET) || fread(b, 1, 2, f) != 2 || fseek(f, rd(b, 2, be) * 12, SEEK_CUR) || fread(b, 1, 4, f) != 4) break;
        off = rd(b, 4, be);
    }
    fclose(f);
    return n;
}
static int copyfile(const char *from, const char *to)
{
    char b[8192];
    size_t n;
    FILE *i = fopen(from, "rb"), *o = fopen(to, "wb");
    if (i && o) while ((n = fread(b, 1, sizeof b, i)) > 0) fwrite(b, 1, n, o);
    if (i) fclose(i);
    return o ? fclose(o) : -1;
}
static void transmit(int c, FaxJob *job)
{
    int r, i, n = tiffpages(job->File);
    FaxReceive fr;
    for (r = 0; r < nch && (r == c || !ch[r].number[0] || strcmp(ch[r].number, job->Number)); r++);
    job->Pages = 0;
    job->Result = n < 0 ? InvalidOrMissingFile : r == nch ? NoAnswer : !claim(r, Answering) ? LineBusy : Success;
    say("Info", "Channel %d dials %s: %s", c, job->Number, job->File);
    if (job->Result == Success)
    {
        state(c, Sending);
        state(r, Receiving);
        for (i = 0; i < n && !ch[c].cancel; i++) { usleep(50000); job->Pages++; }
        memset(&fr, 0, sizeof fr);
        snprintf(fr.CallingNumber, sizeof fr.CallingNumber, "%s", ch[c].number);
        pthread_mutex_lock(&mx);
        snprintf(fr.File, sizeof fr.File, "%s/rx%d_ch%d.tif", svc, ++rxcount, r);
        pthread_mutex_unlock(&mx);
        fr.Pages = n;
        job->Result = ch[c].cancel ? Cancelled : copyfile(job->File, fr.File) ? InvalidOrMissingFile : Success;
        state(r, Idle);
        if (job->Result == Success)
        {
            say("Info", "Channel %d received %d pages from %s: %s", r, n, fr.CallingNumber, fr.File);
            if (recvcb) recvcb(r, &fr);
        }
    }
    say("Info", "Channel %d sent %d pages to %s, result %d", c, job->Pages, job->Number, job->Result);
    state(c, Idle);
    if (sendcb) sendcb(c, job);
}
typedef struct { int c; FaxJob *job; } Job;
static void *run(void *p)
{
    Job j = *(Job *)p;
    free(p);
    transmit(j.c, j.job);
    return NULL;
}
static int active(void)
{
    int c, n = 0;
    for (c = 0; c < nch; c++) n += ch[c].state != Idle;
    return n;
}

int Start(const char *configPath, const char *servicePath)
{
    char line[512], key[64], val[256];
    int c;
    FILE *f = fopen(configPath, "r");
    if (!f) { say("Error", "Start: no config file %s", configPath); return FileNotFound; }
    memset(ch, 0, sizeof ch);
    nch = nmod = suspended = 0;
    deps[0] = 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, " %63[^=# \t] = %255[^\r\n]", key, val) == 2)
        {
            if (!strcmp(key, "channels")) nch = atoi(val);
            else if (!strcmp(key, "modules")) nmod = atoi(val);
            else if (!strcmp(key, "dependencies")) snprintf(deps, sizeof deps, "%s", val);
            else if (sscanf(key, "number%d", &c) == 1 && c >= 0 && c < MAXCH) snprintf(ch[c].number, 64, "%s", val);
        }
    fclose(f);
    if (nch < 1 || nch > MAXCH || nmod < 1 || nmod > nch)
    {
        say("Error", "Start: %s needs channels (1-%d) and modules (1-channels)", configPath, MAXCH);
        nch = nmod = 0;
        return InvalidParameter;
    }
    for (c = 0; c < nch; c++) ch[c].module = c * nmod / nch;
    snprintf(svc, sizeof svc, "%s", servicePath);
    say("Info", "Started: %d channels on %d modules", nch, nmod);
    return Success;
}
int Stop(void)
{
    nch = nmod = 0;
    say("Info", "Stopped");
    return Success;
}
#ifndef NO_SUSPEND
void Suspend(void)
{
    suspended = 1;
    say("Info", "Suspended");
}
void Resume(void)
{
    suspended = 0;
    say("Info", "Resumed");
}
#endif
char *GetServiceDependencies(void) { return strdup(deps); }
void SetLogCallback(void (*cb)(const char *, const char *)) { logcb = cb; }
void SetSendCallback(void (*cb)(int, FaxJob *)) { sendcb = cb; }
void SetReceiveCallback(void (*cb)(int, FaxReceive *)) { recvcb = cb; }
int GetChannelCount(void) { return nch; }
int GetModuleCount(void) { return nmod; }
int GetActiveChannelCount(void) { return active(); }
int GetDriverUtilization(void) { return nch ? active() * 100 / nch : 0; }
int SendFax(int channel, FaxJob *job, int wait)
{
    pthread_t t;
    Job *p;
    if (channel < 0 || channel >= nch) return InvalidChannel;
    if (suspended || !claim(channel, Dialing)) return ChannelUnavailable;
    if (wait) { transmit(channel, job); return job->Result; }
    p = malloc(sizeof *p);
    p->c = channel;
    p->job = job;
    pthread_create(&t, NULL, run, p);
    pthread_detach(t);
    return InProgress;
}
int CancelFax(int channel)
{
    if (channel < 0 || channel >= nch) return InvalidChannel;
    if (ch[channel].state != Dialing && ch[channel].state != Sending) return NothingToCancel;
    ch[channel].cancel = 1;
    say("Info", "Channel %d cancelling", channel);
    return Success;
}
int GetChannelInfo(int channel, ChannelInfo *info)
{
    if (channel < 0 || channel >= nch) return InvalidChannel;
    info->Channel = channel;
    info->Module = ch[channel].module;
    info->State = ch[channel].state;
    snprintf(info->Number, sizeof info->Number, "%s", ch[channel].number);
    return Success;
}
int SetChannelInfo(int channel, ChannelInfo *info, StatusCb statusCallback)
{
    if (channel < 0 || channel >= nch) return InvalidChannel;
    if (info->Number[0]) snprintf(ch[channel].number, 64, "%s", info->Number);
    ch[channel].status = statusCallback;
    return Success;
}
int GetModuleInfo(int module, ModuleInfo *info)
{
    int c;
    if (module < 0 || module >= nmod) return InvalidParameter;
    info->Module = module;
    info->Channels = 0;
    for (c = 0; c < nch; c++) info->Channels += ch[c].module == module;
    return Success;
}
