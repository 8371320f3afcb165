/*
 * Stand-in for the Windows keyboard API (User32.dll) that HIDKBListener polls: GetAsyncKeyState,
 * ToAscii and GetForegroundWindow. Mono is sent here by the dllmap in NGScannerCommunication.dll.config.
 *
 * Key presses wait in a queue. GetAsyncKeyState(vk) answers 1 once when vk is the key at the head
 * (and drops it); right after, it answers 1 once for each modifier (Shift, Control, Menu) that press
 * carried. Everything else answers 0. A key the listener does not poll would block the queue: queue
 * only HIDKeys members. PressKey, which fills the queue, is not a User32 call: it is for tests and
 * the example only. All calls take one mutex, since tests press keys while the listener polls.
 */
#include <pthread.h>
#include <stddef.h>

#define VK_SHIFT   0x10
#define VK_CONTROL 0x11
#define VK_MENU    0x12
#define MOD_SHIFT   1
#define MOD_CONTROL 2
#define MOD_MENU    4
#define QUEUE_SIZE 4096

struct press { int vk; int mods; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct press queue[QUEUE_SIZE];
static int head, count;
static int pending_mods; /* modifiers of the press last answered, not yet asked for */

/* Test hook: queues one key press; a non-zero shift means Shift was held. Dropped when the queue is full. */
void PressKey(int vk, int shift)
{
    pthread_mutex_lock(&lock);
    if (count < QUEUE_SIZE) {
        queue[(head + count) % QUEUE_SIZE].vk = vk;
        queue[(head + count) % QUEUE_SIZE].mods = shift ? MOD_SHIFT : 0;
        count++;
    }
    pthread_mutex_unlock(&lock);
}

short GetAsyncKeyState(int vk)
{
    short result = 0;
    int mod = vk == VK_SHIFT ? MOD_SHIFT : vk == VK_CONTROL ? MOD_CONTROL : vk == VK_MENU ? MOD_MENU : 0;

    pthread_mutex_lock(&lock);
    if (mod != 0 && (pending_mods & mod)) {
        pending_mods &= ~mod;
        result = 1;
    } else if (count > 0 && queue[head].vk == vk) {
        pending_mods = queue[head].mods;
        head = (head + 1) % QUEUE_SIZE;
        count--;
        result = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* US layout; writes one character and returns 1, or returns 0 for a key it does not map. */
int ToAscii(int uVirtKey, int uScanCode, const unsigned char *lpKeyState, unsigned char *lpChar, int uFlags)
{
    static const char shifted_digits[] = ")!@#$%^&*(";
    int shift = lpKeyState != NULL && (lpKeyState[VK_SHIFT] & 0x80);
    int c;

    (void)uScanCode;
    (void)uFlags;
    if (lpChar == NULL)
        return 0;
    if (uVirtKey >= 0x41 && uVirtKey <= 0x5A)
        c = shift ? uVirtKey : uVirtKey + ('a' - 'A');
    else if (uVirtKey >= 0x30 && uVirtKey <= 0x39)
        c = shift ? shifted_digits[uVirtKey - 0x30] : uVirtKey;
    else if (uVirtKey == 0x20 || uVirtKey == 0x0D || uVirtKey == 0x09)
        c = uVirtKey;
    else if (uVirtKey == 0xBD)
        c = shift ? '_' : '-';
    else if (uVirtKey == 0xBE)
        c = shift ? '>' : '.';
    else if (uVirtKey == 0xBF)
        c = shift ? '?' : '/';
    else
        return 0;
    lpChar[0] = (unsigned char)c;
    return 1;
}

/* Mono reports 0 as this process's main window handle, so 0 makes the listener accept the keys. */
void *GetForegroundWindow(void)
{
    return NULL;
}
