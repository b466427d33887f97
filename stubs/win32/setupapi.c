/* Stand-in de setupapi.dll (Windows) pour QuaviLin sous Mono/Linux : les seules fonctions
 * qu'appelle Analyse.IdentifiantsPeripheriques. Les périphériques présents sont les
 * périphériques USB que Linux liste dans /sys/bus/usb/devices (ou le dossier donné par
 * SETUPAPI_USB_DEVICES, même disposition), sous la forme USB\VID_xxxx&PID_yyyy\<série ou nom>. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERREUR ((intptr_t)-1)

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; intptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { int nombre; char (*ids)[320]; } Ensemble;

static int lire(const char *dossier, const char *appareil, const char *fichier, char *sortie, size_t taille)
{
    char chemin[1024];
    snprintf(chemin, sizeof chemin, "%s/%s/%s", dossier, appareil, fichier);
    FILE *f = fopen(chemin, "r");
    if (!f) return 0;
    int ok = fgets(sortie, (int)taille, f) != NULL;
    fclose(f);
    sortie[strcspn(sortie, "\r\n")] = 0;
    return ok && *sortie;
}

static void majuscules(char *s) { for (; *s; s++) *s = (char)toupper((unsigned char)*s); }

intptr_t SetupDiGetClassDevsW(intptr_t classe, const uint16_t *enumerateur, intptr_t parent, uint32_t drapeaux)
{
    const char *dossier = getenv("SETUPAPI_USB_DEVICES");
    if (!dossier || !*dossier) dossier = "/sys/bus/usb/devices";
    DIR *r = opendir(dossier);
    if (!r) return ERREUR;
    Ensemble *e = calloc(1, sizeof *e);
    struct dirent *a;
    while ((a = readdir(r)))
    {
        char vid[16], pid[16], serie[256];
        if (a->d_name[0] == '.' || !lire(dossier, a->d_name, "idVendor", vid, sizeof vid)) continue;
        if (!lire(dossier, a->d_name, "idProduct", pid, sizeof pid)) continue;
        if (!lire(dossier, a->d_name, "serial", serie, sizeof serie)) snprintf(serie, sizeof serie, "%s", a->d_name);
        majuscules(vid);
        majuscules(pid);
        e->ids = realloc(e->ids, (size_t)(e->nombre + 1) * sizeof *e->ids);
        snprintf(e->ids[e->nombre++], sizeof *e->ids, "USB\\VID_%s&PID_%s\\%s", vid, pid, serie);
    }
    closedir(r);
    return (intptr_t)e;
}

int SetupDiEnumDeviceInfo(intptr_t ensemble, uint32_t index, SP_DEVINFO_DATA *info)
{
    Ensemble *e = (Ensemble *)ensemble;
    if (!e || (intptr_t)e == ERREUR || !info || index >= (uint32_t)e->nombre) return 0;
    info->DevInst = index;
    return 1;
}

int SetupDiGetDeviceInstanceIdW(intptr_t ensemble, SP_DEVINFO_DATA *info, uint16_t *id, int taille, int *requis)
{
    Ensemble *e = (Ensemble *)ensemble;
    if (!e || (intptr_t)e == ERREUR || !info || info->DevInst >= (uint32_t)e->nombre) return 0;
    const char *s = e->ids[info->DevInst];
    int n = (int)strlen(s);
    if (requis) *requis = n + 1;
    if (!id || taille < n + 1) return 0;
    for (int i = 0; i <= n; i++) id[i] = (unsigned char)s[i];
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t ensemble)
{
    Ensemble *e = (Ensemble *)ensemble;
    if (!e || (intptr_t)e == ERREUR) return 0;
    free(e->ids);
    free(e);
    return 1;
}
