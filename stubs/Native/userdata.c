/*
 * Stand-in for userdata.dll, the CAD host's library that reports which product of the CAD host
 * is running. The plug-in (HostService.GetCurrentProduct) P/Invokes its export
 * "?acudGetCurrentProduct@@YAIPEA_WK_N@Z", i.e. unsigned int f(wchar_t*, unsigned long, bool)
 * on the host's side; the plug-in passes (StringBuilder as UTF-16 LPWStr, int size).
 *
 * GNU ld refuses that name ("@@" reads as a symbol version), so the function is linked under the
 * placeholder PLACEHOLDER_NAME below (same length) and rename_symbol.py then writes the real name
 * into the built library.
 *
 * The host runner sets the product with StubSetCurrentProduct (the runner cannot hand it over
 * through the environment: .NET's Environment.SetEnvironmentVariable does not reach getenv).
 */
#include <stddef.h>
#include <stdint.h>

/* Same length as "?acudGetCurrentProduct@@YAIPEA_WK_N@Z" (37 characters). */
#define PLACEHOLDER_NAME acudGetCurrentProduct_PLACEHOLDER_XYZ

#define MAX_PRODUCT 256
static uint16_t g_product[MAX_PRODUCT];
static int g_has_product;

/* Sets the reported product (UTF-16, NUL-terminated); NULL clears it. */
void StubSetCurrentProduct(const uint16_t *product)
{
    size_t i = 0;
    g_has_product = 0;
    if (product)
        for (; i < MAX_PRODUCT - 1 && product[i]; i++) g_product[i] = product[i];
    g_product[i] = 0;
    g_has_product = product != NULL;
}

/* Copies the product name into buf (at most size - 1 characters and a NUL).
 * Returns nonzero when a product is set, 0 otherwise. The size is taken as 32-bit: the host's
 * unsigned long is 32-bit and the plug-in passes an int. The third (bool) argument is unused. */
unsigned int PLACEHOLDER_NAME(uint16_t *buf, unsigned int size, int flag)
{
    size_t i = 0;
    (void)flag;
    if (!buf || size == 0) return 0;
    if (g_has_product)
        for (; i < size - 1 && g_product[i]; i++) buf[i] = g_product[i];
    buf[i] = 0;
    return g_has_product ? 1u : 0u;
}
