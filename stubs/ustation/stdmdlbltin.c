/* Stand-in for MicroStation's native stdmdlbltin.dll: the list of loaded MDL applications,
   kept by the stand-in host's "mdl load" and "mdl unload" and read by the add-in. */
#include <string.h>
#include <strings.h>

#define MAXAPPS 64
static char names[MAXAPPS][256], paths[MAXAPPS][1024];

static int findApp(const char *name)
{
    for (int i = 0; i < MAXAPPS; i++)
        if (names[i][0] && !strcasecmp(names[i], name)) return i;
    return -1;
}

int mdlSystem_getTaskStatistics(int returnval, const char *name)
{
    return findApp(name) < 0 ? -1 : 0;
}

const char *mdlSystem_getApplicationPath(const char *name)
{
    int i = findApp(name);
    return i < 0 ? NULL : paths[i];
}

int host_mdlLoad(const char *name, const char *path)
{
    int i = findApp(name);
    for (int j = 0; i < 0 && j < MAXAPPS; j++)
        if (!names[j][0]) i = j;
    if (i < 0) return -1;
    strncpy(names[i], name, sizeof names[i] - 1);
    strncpy(paths[i], path, sizeof paths[i] - 1);
    return 0;
}

int host_mdlUnload(const char *name)
{
    int i = findApp(name);
    if (i >= 0) names[i][0] = 0;
    return i;
}
