/* Controfigura di user32.dll (Windows) per Mono: le cinque funzioni che Programma e Finestra
 * importano riescono sempre; le ultime quattro scrivono la chiamata sullo standard error. */
#include <stdint.h>
#include <stdio.h>

int SetProcessDPIAware(void) {
  return 1;
}

int SetForegroundWindow(void *h) {
  fprintf(stderr, "user32: SetForegroundWindow(%p)\n", h);
  return 1;
}

int ShowWindow(void *h, int cmd) {
  fprintf(stderr, "user32: ShowWindow(%p, %d)\n", h, cmd);
  return 1;
}

int ReleaseCapture(void) {
  fprintf(stderr, "user32: ReleaseCapture()\n");
  return 1;
}

intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) {
  fprintf(stderr, "user32: SendMessage(%p, 0x%x, %ld, %ld)\n", h, msg, (long)w, (long)l);
  return 0;
}
