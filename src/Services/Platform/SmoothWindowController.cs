/*
 * Declares a delegate matching the Win32 window-procedure signature with pointer-sized parameters.
 */
using ZalraDex.Services.Platform;

internal delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
