/*
 * Declares the user32 functions, constants and types used to watch the foreground window, register
 * global hotkeys, map characters to keys, and inspect or reposition other windows. The constants
 * carry the standard Win32 values for those calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Pelex.UI
{
    internal static class Native
    {
        /// <summary>
        /// Used as both bounds of SetWinEventHook, so only foreground-change events are received.
        /// </summary>
        public const uint EventSystemForeground = 0x0003;
        public const uint WinEventOutOfContext = 0x0000;
        public const uint GwHwndPrev = 3;
        public const uint ModControl = 0x0002;
        public const uint ModShift = 0x0004;
        /// <summary>
        /// Combined with the control and shift flags in RegisterHotKey, so a held key fires the
        /// hotkey only once.
        /// </summary>
        public const uint ModNoRepeat = 0x4000;
        public const int WmHotkey = 0x0312;
        public const int GwlExStyle = -20;
        public const int ExTopmost = 0x00000008;
        public const int ExTransparent = 0x00000020;
        public const int ExToolWindow = 0x00000080;
        public const int ExNoActivate = 0x08000000;
        /// <summary>
        /// Flags for SetWindowPos that, when combined, leave the size, position, z-order or
        /// activation unchanged.
        /// </summary>
        public const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
        /// <summary>
        /// Insert-after handles for SetWindowPos that move a window into or out of the topmost band.
        /// </summary>
        public const int HwndTopmost = -1, HwndNoTopmost = -2;

        /// <summary>
        /// A delegate passed to SetWinEventHook must stay referenced by the caller for as long as
        /// the hook exists, or it can be collected while native code still calls it.
        /// </summary>
        public delegate void WinEventProc(IntPtr hook, uint e, IntPtr window, int objectId, int childId, uint thread, uint time);

        [DllImport("user32.dll")]
        public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint process, uint thread, uint flags);

        [DllImport("user32.dll")]
        public static extern bool UnhookWinEvent(IntPtr hook);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out int process);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr window, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetKeyboardLayout(uint thread);

        /// <summary>
        /// The result packs the virtual key in the low byte and the shift state in the high byte,
        /// and is -1 when the layout has no key for the character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern short VkKeyScanEx(char c, IntPtr layout);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr window, out Rect rect);

        /// <summary>
        /// System.Drawing.Point has the same two-integer layout as the Win32 POINT, so it can be
        /// passed by reference here.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ClientToScreen(IntPtr window, ref Point point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr window, uint relation);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// The field order must stay Left, Top, Right, Bottom to match the Win32 RECT that
        /// GetClientRect fills in.
        /// </summary>
        public struct Rect { public int Left, Top, Right, Bottom; }
    }
}
