/* Stand-in for the host's Windows user32 GetAsyncKeyState, part of the host stand-in (stubs/).
   Reports whether a virtual key or mouse button is down, read from X11. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static int key_down(const char *keys, KeySym sym)
{
	KeyCode code = sym ? XKeysymToKeycode(display, sym) : 0;
	return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int vKey)
{
	char keys[32];
	Window root, child;
	int rx, ry, wx, wy;
	unsigned int mask;
	KeySym left = NoSymbol, right = NoSymbol;

	if (!display && !(display = XOpenDisplay(NULL)))
		return 0;
	if (vKey == 1 || vKey == 2 || vKey == 4) {
		if (!XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rx, &ry, &wx, &wy, &mask))
			return 0;
		return mask & (vKey == 1 ? Button1Mask : vKey == 2 ? Button3Mask : Button2Mask) ? (short)0x8000 : 0;
	}
	switch (vKey) {
	case 0x09: left = XK_Tab; break;
	case 0x10: left = XK_Shift_L; right = XK_Shift_R; break;
	case 0x11: left = XK_Control_L; right = XK_Control_R; break;
	case 0x12: left = XK_Alt_L; right = XK_Alt_R; break;
	case 0xA0: left = XK_Shift_L; break;
	case 0xA1: left = XK_Shift_R; break;
	case 0xA2: left = XK_Control_L; break;
	case 0xA3: left = XK_Control_R; break;
	case 0xA4: left = XK_Alt_L; break;
	case 0xA5: left = XK_Alt_R; break;
	default:
		if ((vKey >= '0' && vKey <= '9') || (vKey >= 'A' && vKey <= 'Z'))
			left = vKey; /* the X keysyms of digits and capitals equal their virtual-key codes */
	}
	XQueryKeymap(display, keys);
	return key_down(keys, left) || key_down(keys, right) ? (short)0x8000 : 0;
}
