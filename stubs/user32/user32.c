/* Stand-in for user32's RegisterDeviceNotification, which Mono lacks. Mapped for PELNENIX.DGT by the dllmap in
   PELNENIX.DGT.dll.config. It records the registration and returns its handle; hot-plug messages are not sent. */
#include <stdlib.h>

struct registration {
    void *recipient;
    void *filter;
    int flags;
};

void *RegisterDeviceNotification(void *recipient, void *filter, int flags)
{
    struct registration *r = malloc(sizeof *r);
    if (r) {
        r->recipient = recipient;
        r->filter = filter;
        r->flags = flags;
    }
    return r;
}
