/* Versión de sustitución de la API Win32 (user32, shell32, kernel32) para Mono en Linux: sólo las llamadas de
   RalteTo, con un escritorio sin otras barras de aplicación ni ventanas de otros procesos.
   Se compila como libuser32.so (copiada como libshell32.so); DeleteFile llega por LD_PRELOAD. */
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

int SetProcessDPIAware(void) { return 1; }

/* El mismo número para el mismo nombre, desde 0xC000. */
static char *nombres[256];
static int cuantos;
int RegisterWindowMessage(const char *nombre) {
  int i;
  for (i = 0; i < cuantos; i++) if (!strcmp(nombres[i], nombre)) return 0xC000 + i;
  if (cuantos == 256) return 0;
  nombres[cuantos] = strdup(nombre);
  return 0xC000 + cuantos++;
}

int EnumWindows(void *f, intptr_t l) { return 1; }
unsigned GetWindowThreadProcessId(void *h, unsigned *pid) { *pid = 0; return 0; }
int PostMessage(void *h, unsigned m, intptr_t w, intptr_t l) { return 0; }

/* Un shell sin otras barras: ABM_QUERYPOS deja el rectángulo propuesto tal cual; lo demás sale bien. */
intptr_t SHAppBarMessage(int msg, void *datos) { return 1; }

/* Borra el fichero de la ruta en UTF-16, pasada a UTF-8. */
int DeleteFile(const uint16_t *ruta) {
  char sal[4096], *o = sal, *i = (char *)ruta;
  size_t ni = 0, no = sizeof sal - 1;
  while (ruta[ni / 2]) ni += 2;
  iconv_t c = iconv_open("UTF-8", "UTF-16LE");
  iconv(c, &i, &ni, &o, &no);
  iconv_close(c);
  *o = 0;
  return unlink(sal) == 0;
}
