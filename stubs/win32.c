/* 대체 구현(stand-in): TelveNex가 부르는 Windows API(kernel32, user32).
   libkernel32.so와 libuser32.so로 빌드된다. 받은 요청을 stderr에 한 줄 찍고, 성공했을 때 진짜 API가 돌려주는 값을 돌려준다. */
#include <stdio.h>
#include <stdint.h>

static unsigned state = 0x80000000;

unsigned SetThreadExecutionState(unsigned f)
{
    unsigned old = state;
    if (f != state)
        fprintf(stderr, "[win32] SetThreadExecutionState 0x%x%s%s%s\n", f, f & 0x80000000 ? " ES_CONTINUOUS" : "",
                f & 1 ? " ES_SYSTEM_REQUIRED" : "", f & 2 ? " ES_DISPLAY_REQUIRED" : "");
    state = f;
    return old;
}

void *GetModuleHandleW(const void *name)
{
    fprintf(stderr, "[win32] GetModuleHandle %s\n", name ? "(name)" : "NULL");
    return (void *)0x400000;
}

int ChangeDisplaySettingsW(void *mode, unsigned flags)
{
    fprintf(stderr, "[win32] ChangeDisplaySettings %s, %u: 레지스트리 화면 모드로 복원\n", mode ? "(mode)" : "NULL", flags);
    return 0; /* DISP_CHANGE_SUCCESSFUL */
}

void mouse_event(unsigned f, int x, int y, int data, uintptr_t extra)
{
    fprintf(stderr, "[win32] mouse_event flags=0x%x x=%d y=%d\n", f, x, y);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned f, uintptr_t extra)
{
    fprintf(stderr, "[win32] keybd_event vk=%u flags=0x%x\n", vk, f);
}

void *SetWindowsHookExW(int id, void *fn, void *mod, unsigned thread)
{
    fprintf(stderr, "[win32] SetWindowsHookEx %s\n", id == 13 ? "WH_KEYBOARD_LL" : id == 14 ? "WH_MOUSE_LL" : "?");
    return (void *)(intptr_t)id;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l)
{
    fprintf(stderr, "[win32] CallNextHookEx %d\n", code);
    return 0;
}
