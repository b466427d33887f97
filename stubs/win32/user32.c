/* Stand-in de user32.dll (Windows) pour QuaviLin sous Mono/Linux : les seules fonctions
 * qu'appellent Analyse.Fenetres et Capture.Prendre, sur l'écran X où Mono ouvre ses fenêtres.
 * Une fenêtre (HWND) est ici l'identifiant X d'une fenêtre de premier niveau. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

typedef int (*EnumWindowsProc)(intptr_t h, intptr_t l);

static Display *ecran(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

int EnumWindows(EnumWindowsProc rappel, intptr_t l)
{
    Display *d = ecran();
    Window racine, parent, *enfants = NULL;
    unsigned int n = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &racine, &parent, &enfants, &n)) return 0;
    for (unsigned int i = 0; i < n; i++)
        if (!rappel((intptr_t)enfants[i], l)) break;
    if (enfants) XFree(enfants);
    return 1;
}

int IsWindowVisible(intptr_t h)
{
    Display *d = ecran();
    XWindowAttributes a;
    return d && XGetWindowAttributes(d, (Window)h, &a) && a.map_state != IsUnmapped;
}

/* Titre en UTF-16 : _NET_WM_NAME (UTF-8), sinon WM_NAME (Latin-1). Retourne le nombre d'unités. */
static int titre(intptr_t h, uint16_t *sortie, int max)
{
    Display *d = ecran();
    if (!d) return 0;
    unsigned char *texte = NULL;
    int utf8 = 1;
    Atom type;
    int format;
    unsigned long nb, reste;
    if (XGetWindowProperty(d, (Window)h, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(d, "UTF8_STRING", False), &type, &format, &nb, &reste, &texte) != Success
        || !texte)
    {
        char *nom = NULL;
        utf8 = 0;
        if (!XFetchName(d, (Window)h, &nom) || !nom) return 0;
        texte = (unsigned char *)nom;
    }
    int n = 0;
    for (unsigned char *p = texte; *p;)
    {
        uint32_t c = *p++;
        if (utf8 && c >= 0xC0)
        {
            int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> suite;
            while (suite-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        uint16_t unites[2];
        int k = 0;
        if (c >= 0x10000) { c -= 0x10000; unites[k++] = 0xD800 | (c >> 10); unites[k++] = 0xDC00 | (c & 0x3FF); }
        else unites[k++] = (uint16_t)c;
        for (int j = 0; j < k; j++, n++)
            if (sortie && n < max) sortie[n] = unites[j];
    }
    XFree(texte);
    return n;
}

int GetWindowTextLengthW(intptr_t h) { return titre(h, NULL, 0); }

int GetWindowTextW(intptr_t h, uint16_t *texte, int max)
{
    if (!texte || max <= 0) return 0;
    int n = titre(h, texte, max - 1);
    if (n > max - 1) n = max - 1;
    texte[n] = 0;
    return n;
}

intptr_t GetForegroundWindow(void)
{
    Display *d = ecran();
    Window w;
    int revert;
    if (!d) return 0;
    XGetInputFocus(d, &w, &revert);
    return w == None || w == PointerRoot ? 0 : (intptr_t)w;
}
