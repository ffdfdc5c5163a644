/* CyberSc.c - a stand-in for the document scanner and its native driver
 * CyberSc.dll; the device itself is not rebuilt.
 * Paper is simulated by image files a person drops into a feed folder:
 * $CYBERSC_FEED_DIR, else ./scanfeed (created if missing). ScInit starts a
 * thread that polls the folder and takes each file in name order (names
 * starting with '.' and non-regular files are skipped): reads the page,
 * removes the file and hands the page to the callbacks.
 * Pages: binary PPM (P6) or PGM (P5), maxval 255. Rows go out top first as
 * 24-bit B,G,R, or 8-bit grey after ScSCalibrate(PixelDepth, 8 or 1).
 * Image data is valid only during the callback.
 * Error callback: error 1 = unreadable page (not P5/P6, bad header, short
 * data, maxval not 255), type 0. The file is removed as well.
 * Build: gcc -O2 -shared -fPIC CyberSc.c -o libCyberSc.so -lpthread */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    void *Data;
    int Width;
    int Height;
    int Stride;
    int BitsPerPixel;
} CyberImg;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static void (*scanCb)(CyberImg *);
static void (*errorCb)(int, int);
static int (*partCb)(CyberImg *);
static int *partSteps;
static int numPartSteps;
static int calib[3] = { 0, 24, 0 };   /* Dpi, PixelDepth, Gamma */
static char dir[PATH_MAX];

/* Reads a header number after whitespace and # comments, and the one
 * whitespace byte after it; -1 if malformed. */
static int num(FILE *f)
{
    int c = getc(f), n = 0;
    while (c == '#' || isspace(c))
    {
        if (c == '#')
            while (c != '\n' && c != EOF)
                c = getc(f);
        c = getc(f);
    }
    if (!isdigit(c))
        return -1;
    for (; isdigit(c); c = getc(f))
    {
        if (n > 65536)
            return -1;
        n = n * 10 + c - '0';
    }
    return isspace(c) ? n : -1;
}

/* Loads a page into img; returns its pixel buffer, or NULL if unreadable. */
static unsigned char *load(const char *path, CyberImg *img, int grey)
{
    FILE *f = fopen(path, "rb");
    unsigned char *raw = NULL, *out = NULL;
    int t = 0, ch, w, h, m;
    size_t n, i;
    if (!f)
        return NULL;
    if (getc(f) == 'P')
        t = getc(f);
    ch = t == '6' ? 3 : t == '5' ? 1 : 0;
    w = num(f);
    h = num(f);
    m = num(f);
    if (ch && w > 0 && h > 0 && w <= 65536 && h <= 65536 && m == 255)
    {
        n = (size_t)w * h;
        raw = malloc(n * ch);
        out = malloc(n * (grey ? 1 : 3));
        if (raw && out && fread(raw, ch, n, f) == n)
        {
            for (i = 0; i < n; i++)
            {
                unsigned char *p = raw + i * ch;
                int r = p[0], g = p[ch > 1], b = p[(ch > 1) * 2];
                if (grey)
                    out[i] = (r + g + b) / 3;
                else
                {
                    out[3 * i] = b;
                    out[3 * i + 1] = g;
                    out[3 * i + 2] = r;
                }
            }
            img->Data = out;
            img->Width = w;
            img->Height = h;
            img->BitsPerPixel = grey ? 8 : 24;
            img->Stride = w * (grey ? 1 : 3);
        }
        else
        {
            free(out);
            out = NULL;
        }
    }
    free(raw);
    fclose(f);
    return out;
}

/* Puts one file through the scanner. */
static void feed(const char *path)
{
    void (*scan)(CyberImg *);
    void (*error)(int, int);
    int (*part)(CyberImg *);
    int *steps = NULL, nsteps, grey, i, ok = 1;
    unsigned char *px;
    CyberImg img;
    struct stat st;
    if (stat(path, &st) || !S_ISREG(st.st_mode))
        return;
    pthread_mutex_lock(&lock);
    scan = scanCb;
    error = errorCb;
    part = partCb;
    grey = calib[1] == 8 || calib[1] == 1;
    nsteps = part ? numPartSteps : 0;
    if (nsteps && (steps = malloc(nsteps * sizeof(int))))
        memcpy(steps, partSteps, nsteps * sizeof(int));
    else
        nsteps = 0;
    pthread_mutex_unlock(&lock);
    px = load(path, &img, grey);
    remove(path);
    if (!px)
    {
        if (error)
            error(1, 0);
    }
    else
    {
        for (i = 0; i < nsteps && ok; i++)
        {
            CyberImg p = img;
            p.Height = steps[i] < 0 ? 0 : steps[i] < img.Height ? steps[i] : img.Height;
            ok = part(&p) != 0;
        }
        if (ok && scan)
            scan(&img);
        free(px);
    }
    free(steps);
}

static int visible(const struct dirent *d)
{
    return d->d_name[0] != '.';
}

static int byName(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* Callbacks run on a short thread per page: once a thread has called into
 * Mono it is attached, and Mono waits for it at exit. */
static void *feedThread(void *path)
{
    feed(path);
    return NULL;
}

static void *watch(void *arg)
{
    char path[PATH_MAX + 256];
    pthread_t t;
    struct dirent **names;
    int i, n;
    (void)arg;
    for (;;)
    {
        n = scandir(dir, &names, visible, byName);
        for (i = 0; i < n; i++)
        {
            snprintf(path, sizeof path, "%s/%s", dir, names[i]->d_name);
            if (pthread_create(&t, NULL, feedThread, path) == 0)
                pthread_join(t, NULL);
            free(names[i]);
        }
        if (n >= 0)
            free(names);
        usleep(250000);
    }
    return NULL;
}

int ScInit(void (*scan)(CyberImg *), void (*error)(int, int))
{
    static int started;
    const char *d;
    pthread_t t;
    int rc = 0;
    pthread_mutex_lock(&lock);
    scanCb = scan;
    errorCb = error;
    if (!started)
    {
        d = getenv("CYBERSC_FEED_DIR");
        if (!d || !*d)
            d = "scanfeed";
        mkdir(d, 0777);
        if (!realpath(d, dir))
            snprintf(dir, sizeof dir, "%s", d);
        rc = pthread_create(&t, NULL, watch, NULL);
        if (rc == 0)
        {
            pthread_detach(t);
            started = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int ScSetupPartScan(int *steps, int numSteps, int (*part)(CyberImg *))
{
    int *copy = NULL;
    if (numSteps > 0)
    {
        if (!steps || !(copy = malloc(numSteps * sizeof(int))))
            return -1;
        memcpy(copy, steps, numSteps * sizeof(int));
    }
    pthread_mutex_lock(&lock);
    free(partSteps);
    partSteps = copy;
    numPartSteps = copy ? numSteps : 0;
    partCb = part;
    pthread_mutex_unlock(&lock);
    return 0;
}

int ScSCalibrate(int step, int param)
{
    static const char *names[] = { "Dpi", "PixelDepth", "Gamma" };
    if (step < 0 || step > 2)
    {
        fprintf(stderr, "CyberSc: unknown setting %d\n", step);
        return -1;
    }
    pthread_mutex_lock(&lock);
    calib[step] = param;
    pthread_mutex_unlock(&lock);
    fprintf(stderr, "CyberSc: %s set to %d\n", names[step], param);
    return 0;
}

void ScRejectPaper(void)
{
    fprintf(stderr, "CyberSc: page rejected\n");
}
