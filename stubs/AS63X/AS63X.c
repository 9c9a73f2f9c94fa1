/*
 * Stand-in for AS63X.dll, the NAS maker's native library, which is not in these sources.
 * MibeRex's PrinterMan.Init() / Clear() call its init_socket / cleanup_socket: here they start
 * and end Winsock 2.2 for the calling process and return WSAStartup's / WSACleanup's result.
 * Build (x86-64 Windows DLL): x86_64-w64-mingw32-gcc -shared -o AS63X.dll AS63X.c -lws2_32
 */
#include <winsock2.h>

__declspec(dllexport) int init_socket(void)
{
    WSADATA wsaData;
    return WSAStartup(MAKEWORD(2, 2), &wsaData);
}

__declspec(dllexport) int cleanup_socket(void)
{
    return WSACleanup();
}
