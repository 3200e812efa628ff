/*
 * Stand-in for ScanVST, the product's VST3 plug-in scanner that the Process rack runs (on this
 * platform the code launches "Engine\Windows\ScanVST" beside the app), which is not here.
 *
 * It lists the .vst3 bundles in the folders it is given (every argument other than
 * "--skipfile <name>"; with none, the VST3 folders of Linux: ~/.vst3, /usr/lib/vst3 and
 * /usr/local/lib/vst3), leaving out the names given with --skipfile. For each bundle it prints
 * "path<TAB>name<TAB>OK" (the app counts these lines as its progress), and it writes the bundle
 * paths as the VSTPlugins list of the app's PluginScan.settings (the XML the app reads back when
 * the scan ends), keeping the rest of that file. No plug-in is loaded.
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>

static char **skips;
static int nskips;
static char **found;
static int nfound, capfound;

static int ends_with(const char *s, const char *tail)
{
    size_t ls = strlen(s), lt = strlen(tail);
    return ls >= lt && strcmp(s + ls - lt, tail) == 0;
}

/* A bundle is skipped when a --skipfile name is its name, with or without ".vst3". */
static int skipped(const char *name)
{
    size_t stem = strlen(name) - 5;
    for (int i = 0; i < nskips; i++)
    {
        if (strcmp(skips[i], name) == 0 || (strlen(skips[i]) == stem && strncmp(skips[i], name, stem) == 0))
            return 1;
    }
    return 0;
}

static void add_found(const char *path)
{
    if (nfound == capfound)
    {
        capfound = capfound ? capfound * 2 : 16;
        found = realloc(found, capfound * sizeof(char *));
    }
    found[nfound++] = strdup(path);
}

static void scan(const char *folder, int depth)
{
    DIR *dir = opendir(folder);
    if (!dir || depth > 8)
    {
        if (dir)
            closedir(dir);
        return;
    }
    struct dirent *e;
    while ((e = readdir(dir)) != NULL)
    {
        if (e->d_name[0] == '.')
            continue;
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", folder, e->d_name);
        struct stat st;
        if (stat(path, &st) != 0)
            continue;
        if (ends_with(e->d_name, ".vst3"))
        {
            if (skipped(e->d_name))
                continue;
            add_found(path);
            printf("%s\t%.*s\tOK\n", path, (int)(strlen(e->d_name) - 5), e->d_name);
            fflush(stdout);
        }
        else if (S_ISDIR(st.st_mode))
        {
            scan(path, depth + 1);
        }
    }
    closedir(dir);
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(n + 1);
    size_t got = fread(text, 1, n, f);
    text[got] = 0;
    fclose(f);
    return text;
}

static void write_escaped(FILE *f, const char *s)
{
    for (; *s; s++)
    {
        if (*s == '&') fputs("&amp;", f);
        else if (*s == '<') fputs("&lt;", f);
        else if (*s == '>') fputs("&gt;", f);
        else fputc(*s, f);
    }
}

static void write_plugins(FILE *f)
{
    if (nfound == 0)
    {
        fputs("<VSTPlugins />", f);
        return;
    }
    fputs("<VSTPlugins>\n", f);
    for (int i = 0; i < nfound; i++)
    {
        fputs("    <string>", f);
        write_escaped(f, found[i]);
        fputs("</string>\n", f);
    }
    fputs("  </VSTPlugins>", f);
}

/* The app's settings folder: its ApplicationData folder ($XDG_CONFIG_HOME or ~/.config) + elvezo. */
static void settings_path(char *out, size_t size)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    char base[4096];
    if (config && *config)
        snprintf(base, sizeof base, "%s", config);
    else
        snprintf(base, sizeof base, "%s/.config", getenv("HOME") ? getenv("HOME") : ".");
    mkdir(base, 0755);
    snprintf(out, size, "%s/elvezo", base);
    mkdir(out, 0755);
    strncat(out, "/PluginScan.settings", size - strlen(out) - 1);
}

static int write_settings(void)
{
    char path[4096], tmp[4200];
    settings_path(path, sizeof path);
    char *old = read_file(path);
    snprintf(tmp, sizeof tmp, "%s.scan", path);
    FILE *f = fopen(tmp, "wb");
    if (!f)
    {
        fprintf(stderr, "can't write %s: %s\n", tmp, strerror(errno));
        return 1;
    }
    char *start = old ? strstr(old, "<VSTPlugins") : NULL;
    char *end = NULL;
    if (start)
    {
        char *close = strchr(start, '>');
        if (close && close[-1] == '/')
            end = close + 1;
        else if ((end = strstr(start, "</VSTPlugins>")) != NULL)
            end += strlen("</VSTPlugins>");
    }
    char *root_end = old ? strstr(old, "</PluginScanOption>") : NULL;
    if (start && end)
    {
        fwrite(old, 1, start - old, f);
        write_plugins(f);
        fputs(end, f);
    }
    else if (root_end)
    {
        fwrite(old, 1, root_end - old, f);
        fputs("  ", f);
        write_plugins(f);
        fputs("\n", f);
        fputs(root_end, f);
    }
    else
    {
        fputs("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
              "<PluginScanOption xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n"
              "  <Finalized>true</Finalized>\n"
              "  <VSTBlackList />\n  ", f);
        write_plugins(f);
        fputs("\n  <VSTInstruments />\n  <InstrumentFlag />\n</PluginScanOption>\n", f);
    }
    fclose(f);
    free(old);
    if (rename(tmp, path) != 0)
    {
        fprintf(stderr, "can't write %s: %s\n", path, strerror(errno));
        return 1;
    }
    return 0;
}

int main(int argc, char **argv)
{
    char **folders = calloc(argc + 3, sizeof(char *));
    int nfolders = 0;
    skips = calloc(argc, sizeof(char *));
    for (int i = 1; i < argc; i++)
    {
        if (strcmp(argv[i], "--skipfile") == 0 && i + 1 < argc)
            skips[nskips++] = argv[++i];
        else
            folders[nfolders++] = argv[i];
    }
    char home_vst3[4096];
    if (nfolders == 0)
    {
        snprintf(home_vst3, sizeof home_vst3, "%s/.vst3", getenv("HOME") ? getenv("HOME") : ".");
        folders[nfolders++] = home_vst3;
        folders[nfolders++] = "/usr/lib/vst3";
        folders[nfolders++] = "/usr/local/lib/vst3";
    }
    for (int i = 0; i < nfolders; i++)
        scan(folders[i], 0);
    return write_settings();
}
