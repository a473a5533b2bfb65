/*
 * Stand-in for the maker's native battery-table library HpBwcDecode.dll, which can't be had
 * here. Built with gcc into a shared object that Mono's DllImport finds beside BatteryTest.exe.
 * Strings arrive as UTF-16 (CharSet.Unicode). Each answer is derived from the pack supplier
 * code in the manufacturer string ("NNN-C..." or "NN-D...", as BatteryTest reads it):
 *   calibration type: suppliers 1-3 type 1, 4-5 type 2, 7-9 type 3, A-C type 4; on the CPC
 *                     thin clients (system IDs 8375, 8376, 8590) every pack is type 3;
 *   warranty length:  1095 days for suppliers A-C, 365 days for the others;
 *   design cycles:    1000 for suppliers A-C, 500 for the others;
 * and 0 for a manufacturer string with no supplier code.
 */
#include <stdint.h>

static int is_digit(uint16_t c)
{
    return c >= '0' && c <= '9';
}

static int length16(const uint16_t *s)
{
    int n = 0;
    while (s != 0 && s[n] != 0)
    {
        n++;
    }
    return n;
}

/* The supplier code character, or 0 when the string has none. */
static uint16_t supplier_code(const uint16_t *m)
{
    int n = length16(m);
    if (n >= 5 && is_digit(m[0]) && is_digit(m[1]) && is_digit(m[2]) && m[3] == '-' &&
        (is_digit(m[4]) || (m[4] >= 'A' && m[4] <= 'C')))
    {
        return m[4];
    }
    if (n >= 4 && is_digit(m[0]) && is_digit(m[1]) && m[2] == '-' && is_digit(m[3]))
    {
        return m[3];
    }
    return 0;
}

static int equals16(const uint16_t *s, const char *ascii)
{
    int i = 0;
    if (s == 0)
    {
        return 0;
    }
    for (; ascii[i] != 0; i++)
    {
        if (s[i] != (uint16_t)ascii[i])
        {
            return 0;
        }
    }
    return s[i] == 0;
}

uint16_t SysDiagsBatteryGetCalibrationType(const uint16_t *Manufacturer, const uint16_t *SystemID)
{
    uint16_t code = supplier_code(Manufacturer);
    if (code == 0 || code == '0' || code == '6')
    {
        return 0;
    }
    if (equals16(SystemID, "8375") || equals16(SystemID, "8376") || equals16(SystemID, "8590"))
    {
        return 3;
    }
    if (code >= 'A')
    {
        return 4;
    }
    if (code <= '3')
    {
        return 1;
    }
    return (code <= '5') ? 2 : 3;
}

uint16_t SysDiagsBatteryGetWarrantyLength(const uint16_t *Manufacturer)
{
    uint16_t code = supplier_code(Manufacturer);
    if (code == 0)
    {
        return 0;
    }
    return (code >= 'A') ? 1095 : 365;
}

uint16_t SysDiagsBatteryGetDesignCycleCount(const uint16_t *Manufacturer)
{
    uint16_t code = supplier_code(Manufacturer);
    if (code == 0)
    {
        return 0;
    }
    return (code >= 'A') ? 1000 : 500;
}
