/*
 * Stand-in for the native mirroring library ScreenMirror.dll (a renderer these machines lack). It shows
 * no video: it keeps the program's callback and answers the commands of WraperAPI as the program
 * handles them. Connect opens a plain window, kept by a thread of its own, and calls back
 * SCR_CATEGORY_FIRST_FRAME with that window's handle and its size as "width,height"; full screen and
 * quit full screen call back SCR_CATEGORY_FULLSCREEN and SCR_CATEGORY_QUIT_FULLSCREEN; quit closes the
 * window and calls back SCR_CATEGORY_START_SDL_QUIT from a thread of its own, once scr_do_action has
 * returned. A window closed by hand (Alt+F4) stands for a lost picture: it is forgotten and answered
 * with the same quit callback. Every other command answers 0.
 * Build on Windows (x64 Native Tools prompt): cl /LD ScreenMirror.c user32.lib gdi32.lib
 */
#include <windows.h>
#include <stdio.h>

typedef int(__stdcall *fp_scr_callback)(HWND handle, int category, const wchar_t *content, BSTR response);

/* The values of CmdType and CategoryType in PcToPhoneWindow/Common/WraperAPI.cs. */
enum { CMD_STR_WINDOW_FULLSCREEN = 7, CMD_STR_WINDOW_QUIT_FULLSCREEN = 8, CMD_STR_CONNECT = 10, CMD_SDL_QUIT = 100 };
enum { SCR_CATEGORY_FIRST_FRAME = 6, SCR_CATEGORY_FULLSCREEN = 9, SCR_CATEGORY_QUIT_FULLSCREEN = 10, SCR_CATEGORY_START_SDL_QUIT = 100 };

static fp_scr_callback callback;
static HWND phone;
static HANDLE ready;

static void notify(HWND handle, int category, const wchar_t *content)
{
    if (callback)
    {
        callback(handle, category, content, NULL);
    }
}

/* The quit is answered a moment later from a thread of its own: the program's quit branch waits on its
 * UI thread, which may still be in scr_do_action or moving the phone window. */
static DWORD WINAPI QuitThread(LPVOID unused)
{
    Sleep(200);
    notify(NULL, SCR_CATEGORY_START_SDL_QUIT, L"");
    return 0;
}

static void quit_later(void)
{
    CloseHandle(CreateThread(NULL, 0, QuitThread, NULL, 0, NULL));
}

static LRESULT CALLBACK PhoneProc(HWND hwnd, UINT msg, WPARAM wParam, LPARAM lParam)
{
    if (msg == WM_DESTROY)
    {
        PostQuitMessage(0);
        return 0;
    }
    return DefWindowProcW(hwnd, msg, wParam, lParam);
}

/* The phone window lives on this thread, which pumps its messages until the window is closed. */
static DWORD WINAPI PhoneThread(LPVOID unused)
{
    WNDCLASSW wc = {0};
    MSG msg;
    HWND mine;
    wc.lpfnWndProc = PhoneProc;
    wc.hInstance = GetModuleHandleW(NULL);
    wc.hbrBackground = (HBRUSH)GetStockObject(GRAY_BRUSH);
    wc.lpszClassName = L"ScreenMirrorPhone";
    RegisterClassW(&wc);
    phone = mine = CreateWindowExW(WS_EX_TOOLWINDOW, wc.lpszClassName, L"phone", WS_POPUP | WS_VISIBLE, 0, 0, 360, 780, NULL, NULL, wc.hInstance, NULL);
    SetEvent(ready);
    while (GetMessageW(&msg, NULL, 0, 0) > 0)
    {
        TranslateMessage(&msg);
        DispatchMessageW(&msg);
    }
    /* Still the library's window: it was closed without a quit command. */
    if (InterlockedCompareExchangePointer((PVOID *)&phone, NULL, mine) == mine)
    {
        quit_later();
    }
    return 0;
}

__declspec(dllexport) int __stdcall scr_initalize(fp_scr_callback cb)
{
    callback = cb;
    return 1;
}

/* Callbacks but quit run on the caller's thread, so the window's thread never waits on the program. */
__declspec(dllexport) int __stdcall scr_do_action(HWND handle, int category, const wchar_t *content, BSTR *response)
{
    RECT rect;
    wchar_t size[32];
    HWND closing;
    switch (category)
    {
    case CMD_STR_CONNECT:
        if (!phone)
        {
            ready = CreateEventW(NULL, TRUE, FALSE, NULL);
            CloseHandle(CreateThread(NULL, 0, PhoneThread, NULL, 0, NULL));
            WaitForSingleObject(ready, INFINITE);
            CloseHandle(ready);
        }
        GetClientRect(phone, &rect);
        swprintf(size, 32, L"%ld,%ld", rect.right - rect.left, rect.bottom - rect.top);
        notify(phone, SCR_CATEGORY_FIRST_FRAME, size);
        return 1;
    case CMD_STR_WINDOW_FULLSCREEN:
        notify(phone, SCR_CATEGORY_FULLSCREEN, L"");
        return 1;
    case CMD_STR_WINDOW_QUIT_FULLSCREEN:
        notify(phone, SCR_CATEGORY_QUIT_FULLSCREEN, L"");
        return 1;
    case CMD_SDL_QUIT:
        closing = InterlockedExchangePointer((PVOID *)&phone, NULL);
        if (closing)
        {
            PostMessageW(closing, WM_CLOSE, 0, 0);
        }
        quit_later();
        return 1;
    default:
        return 0;
    }
}
