/* Stand-in for Windows' wintrust.dll (RobotStudio's host system): no file is ever trusted here. */
#include <stdint.h>

uint32_t WinVerifyTrust(void *hwnd, void *actionId, void *data)
{
    (void)hwnd; (void)actionId; (void)data;
    return 0x800b0004u; /* TRUST_E_SUBJECT_NOT_TRUSTED */
}
