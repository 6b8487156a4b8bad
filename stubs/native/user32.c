/* Stand-in for the user32 keyboard functions that KeyboardHook calls: a global low-level hook
   over the X display in $DISPLAY, recorded with the XRecord extension, with the key state of the
   keys seen so far. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/record.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <semaphore.h>
#include <string.h>

typedef int (*HookProc)(int code, int wParam, void *lParam);

static Display *control, *data;
static XRecordContext context;
static pthread_t thread;
static sem_t started;
static HookProc proc;
static unsigned char vkOf[256], down[256];

static int vk(KeySym sym)
{
	if (sym >= XK_a && sym <= XK_z) { return sym - XK_a + 0x41; }
	if (sym >= XK_0 && sym <= XK_9) { return sym - XK_0 + 0x30; }
	if (sym >= XK_F1 && sym <= XK_F12) { return sym - XK_F1 + 0x70; }
	switch (sym)
	{
		case XK_space: return 0x20;
		case XK_Return: return 0x0D;
		case XK_Escape: return 0x1B;
		case XK_Tab: return 0x09;
		case XK_BackSpace: return 0x08;
		case XK_bracketleft: return 0xDB;
		case XK_bracketright: return 0xDD;
		case XK_backslash: return 0xDC;
		case XK_Shift_L: return 0xA0;
		case XK_Shift_R: return 0xA1;
		case XK_Control_L: return 0xA2;
		case XK_Control_R: return 0xA3;
		case XK_Alt_L: return 0xA4;
		case XK_Alt_R: return 0xA5;
	}
	return 0;
}

short GetKeyState(int key)
{
	int on = down[key];
	if (key == 0x10) { on = down[0xA0] || down[0xA1]; }
	if (key == 0x11) { on = down[0xA2] || down[0xA3]; }
	if (key == 0x12) { on = down[0xA4] || down[0xA5]; }
	return on ? (short)0xFF80 : 0;
}

int GetKeyboardState(unsigned char *state)
{
	for (int key = 0; key < 256; key++) { state[key] = GetKeyState(key) ? 0x80 : 0; }
	return 1;
}

int ToAscii(int key, int scanCode, unsigned char *state, unsigned char *buffer, int flags)
{
	if (key >= 0x41 && key <= 0x5A) { buffer[0] = (state[0x10] & 0x80) ? key : key + 0x20; return 1; }
	if ((key >= 0x30 && key <= 0x39) || key == 0x20) { buffer[0] = key; return 1; }
	return 0;
}

/* args: wParam, then the five ints of the hook's info. */
static void *deliver(void *args)
{
	proc(0, ((int *)args)[0], (int *)args + 1);
	return NULL;
}

static void record(XPointer closure, XRecordInterceptData *recorded)
{
	if (recorded->category == XRecordStartOfData) { sem_post(&started); }
	if (recorded->category == XRecordFromServer)
	{
		unsigned char *event = recorded->data;
		int key = vkOf[event[1]], release = event[0] == KeyRelease;
		int alt = GetKeyState(0x12) != 0;
		if (key)
		{
			/* Each event is handed to managed code on a thread of its own, so the runtime never
			   waits at its exit for this recording thread, which ends only with the hook. */
			pthread_t deliverer;
			int args[6] = { (release ? 0x101 : 0x100) + (alt ? 4 : 0), key, event[1] - 8, release ? 0x80 : 0, 0, 0 };
			memcpy(&args[4], event + 4, 4);
			pthread_create(&deliverer, NULL, deliver, args);
			pthread_join(deliverer, NULL);
			down[key] = !release;
		}
	}
	XRecordFreeData(recorded);
}

static void *run(void *unused)
{
	XRecordEnableContext(data, context, record, NULL);
	return NULL;
}

int SetWindowsHookEx(int id, HookProc hookProc, void *instance, int threadId)
{
	XRecordRange *range;
	XRecordClientSpec clients = XRecordAllClients;

	if (id != 13 || (control = XOpenDisplay(NULL)) == NULL) { return 0; }
	data = XOpenDisplay(NULL);
	for (int code = 8; code < 256; code++) { vkOf[code] = vk(XkbKeycodeToKeysym(control, code, 0, 0)); }
	memset(down, 0, sizeof down);
	range = XRecordAllocRange();
	range->device_events.first = KeyPress;
	range->device_events.last = KeyRelease;
	context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
	XFree(range);
	XSync(control, False);
	proc = hookProc;
	sem_init(&started, 0, 0);
	pthread_create(&thread, NULL, run, NULL);
	/* Keys pressed after this returns are all seen. */
	sem_wait(&started);
	return 1;
}

int UnhookWindowsHookEx(int hook)
{
	XRecordDisableContext(control, context);
	XSync(control, False);
	pthread_join(thread, NULL);
	XRecordFreeContext(control, context);
	XCloseDisplay(data);
	XCloseDisplay(control);
	return 1;
}

int CallNextHookEx(int hook, int code, int wParam, void *lParam)
{
	return 0;
}
