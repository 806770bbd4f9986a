/*
 * Stand-in for AcExperience.arx, the CAD host's native module behind the host's assistant
 * palette. The plug-in (HostService) P/Invokes RegisterAssistantCallback,
 * RegisterPaletteLaunchCallback, UpdateMCPServer and SendMessageToAssistantUI; this file keeps
 * the callbacks the plug-in registers and forwards what the plug-in sends to handlers that the
 * host runner registers (StubSetHostHandlers). The runner plays the palette through
 * StubInvokeAssistant and StubLaunchPalette.
 *
 * Strings are BSTRs (a pointer to UTF-16 text). The pointers are forwarded unchanged: native
 * code here never allocates or frees a BSTR; .NET allocates and frees them on both ends.
 * Booleans are 4-byte BOOLs (int), as .NET marshals a C# bool by default.
 */
#include <stddef.h>
#include <stdint.h>

typedef uint16_t *BSTR;

typedef int  (*assistant_cb)(BSTR message, BSTR args, BSTR *out_result); /* plug-in */
typedef void (*palette_cb)(BSTR json);                                    /* plug-in */
typedef int  (*update_fn)(BSTR mcp_servers);                              /* runner  */
typedef int  (*send_fn)(BSTR message, BSTR args, BSTR *out_result);       /* runner  */

static assistant_cb g_assistant;
static palette_cb g_palette;
static update_fn g_update;
static send_fn g_send;

/* --- called by the plug-in --- */

void RegisterAssistantCallback(assistant_cb cb) { g_assistant = cb; }

void RegisterPaletteLaunchCallback(palette_cb cb) { g_palette = cb; }

/* Returns the runner handler's result, or 0 when the runner registered none. */
int UpdateMCPServer(BSTR mcp_servers)
{
    update_fn f = g_update;
    return f ? f(mcp_servers) : 0;
}

/* Returns the runner handler's result (its out string goes to the plug-in unchanged),
 * or 0 with *out_result = NULL when the runner registered none. */
int SendMessageToAssistantUI(BSTR message, BSTR args, BSTR *out_result)
{
    send_fn f = g_send;
    if (!f) {
        if (out_result) *out_result = NULL;
        return 0;
    }
    return f(message, args, out_result);
}

/* --- called by the host runner --- */

void StubSetHostHandlers(update_fn update, send_fn send)
{
    g_update = update;
    g_send = send;
}

/* Hands message and args to the plug-in's assistant callback.
 * Returns 0 when no callback is registered (*out_result = NULL),
 * 1 when the callback returned false, 2 when it returned true. */
int StubInvokeAssistant(BSTR message, BSTR args, BSTR *out_result)
{
    assistant_cb cb = g_assistant;
    if (out_result) *out_result = NULL;
    if (!cb) return 0;
    return cb(message, args, out_result) ? 2 : 1;
}

/* Calls the plug-in's palette-launch callback. Returns 0 when none is registered, else 1. */
int StubLaunchPalette(BSTR json)
{
    palette_cb cb = g_palette;
    if (!cb) return 0;
    cb(json);
    return 1;
}
