/*
 * Keeps one overlay for each mirror session that is not audio-only, and while visible polls every
 * 50 ms to place and relabel each overlay over its target window. FpsDisplay owns a message-only
 * window that receives WM_HOTKEY, plus a foreground WinEvent hook. Each change of foreground
 * window decides whether the hotkeys are registered, from whether the window's process is this one
 * or a session's. FpsOverlay instances are created, retargeted and disposed only by FpsDisplay,
 * and each hides itself when its target cannot be shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelex.Core;

namespace Pelex.UI
{
    // A message-only window that receives the overlay hotkeys and keeps a frame-rate overlay on each mirrored window.
    internal sealed class FpsDisplay : NativeWindow, IDisposable
    {
        public event Action HotkeyPressed;
        const int HotkeyId = 1, HotkeyShiftId = 2;

        readonly Func<IEnumerable<MirrorSession>> activeSessions;
        /// <summary>
        /// Entries are added in FollowWindows and removed only through CloseOverlays, which
        /// disposes each overlay as it goes.
        /// </summary>
        readonly Dictionary<MirrorSession, FpsOverlay> overlays = new Dictionary<MirrorSession, FpsOverlay>();
        /// <summary>
        /// This is a Windows Forms timer, so ticks run on the UI thread alongside the Visible
        /// setter. It stays disabled until Visible turns it on.
        /// </summary>
        readonly Timer follow = new Timer { Interval = 50 };
        /// <summary>
        /// Held in a field so the delegate stays reachable for as long as the native hook can call
        /// it.
        /// </summary>
        readonly Native.WinEventProc onForeground;
        readonly IntPtr hook;
        readonly int ownProcess = Process.GetCurrentProcess().Id;
        bool hotkeyActive, visible;

        public FpsDisplay(Func<IEnumerable<MirrorSession>> activeSessions)
        {
            this.activeSessions = activeSessions;
            // HWND_MESSAGE: no window of our own. Mono's X11 windows have no message-only parent and
            // need a caption, so there a hidden top-level window takes its place.
            bool win32 = Environment.OSVersion.Platform == PlatformID.Win32NT;
            CreateHandle(new CreateParams { Parent = win32 ? new IntPtr(-3) : IntPtr.Zero, Caption = "" });
            follow.Tick += delegate { FollowWindows(); };
            onForeground = (h, e, window, o, c, t, time) => ForegroundChanged(window);
            hook = Native.SetWinEventHook(Native.EventSystemForeground, Native.EventSystemForeground, // window activated
                IntPtr.Zero, onForeground, 0, 0, Native.WinEventOutOfContext);
            // The hook reports only later changes, so the window already in front is checked once
            // here.
            ForegroundChanged(Native.GetForegroundWindow());
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                follow.Enabled = value;
                // Turning on refreshes at once instead of after the first 50 ms tick. The keys are
                // copied because CloseOverlays removes entries while it loops.
                if (value) FollowWindows();
                else CloseOverlays(overlays.Keys.ToList());
            }
        }

        // The hotkeys only exist while one of our windows is in the foreground, and use the key that types a double
        // quote in the foreground window's keyboard layout.
        void ForegroundChanged(IntPtr window)
        {
            int process;
            var thread = Native.GetWindowThreadProcessId(window, out process);
            // A process id of 0 means the window could not be resolved, which counts as not ours.
            var ours = process != 0 && (process == ownProcess || activeSessions().Any(s => s.ProcessId == process));
            // Registration changes only when focus moves into or out of our windows, so the key is
            // picked once for each entry, from the layout of the thread owning that window.
            if (ours == hotkeyActive) return;
            hotkeyActive = ours;

            if (!ours)
            {
                Native.UnregisterHotKey(Handle, HotkeyId);
                Native.UnregisterHotKey(Handle, HotkeyShiftId);
                return;
            }

            var key = QuoteKey(Native.GetKeyboardLayout(thread));
            Native.RegisterHotKey(Handle, HotkeyId, Native.ModControl | Native.ModNoRepeat, key);
            // The digit keys '0' to '9' share their virtual-key codes with the characters, so this
            // compares the key code directly.
            if (key < '0' || key > '9')  // Ctrl+Shift+0..9 already selects viewport presets
                Native.RegisterHotKey(Handle, HotkeyShiftId, Native.ModControl | Native.ModShift | Native.ModNoRepeat, key);
        }

        static uint QuoteKey(IntPtr layout)
        {
            var key = Native.VkKeyScanEx('"', layout);
            // VkKeyScanEx packs the key code in the low byte and the shift state in the high byte.
            // Only the key code is kept, so the hotkey modifiers stay fixed whatever shift state
            // the layout needs.
            return key == -1 ? 0xDE : (uint)(key & 0xFF);  // VK_OEM_7 when the layout has no key for the quote
        }

        protected override void WndProc(ref Message m)
        {
            // Every WM_HOTKEY raises the same event, so subscribers cannot tell HotkeyId from
            // HotkeyShiftId.
            if (m.Msg == Native.WmHotkey && HotkeyPressed != null) HotkeyPressed();
            base.WndProc(ref m);
        }

        void FollowWindows()
        {
            var sessions = activeSessions().Where(s => !s.Request.Extras.AudioOnly).ToList();
            // Sessions that ended or became audio-only drop out of the list, and their overlays
            // are closed here.
            CloseOverlays(overlays.Keys.Except(sessions).ToList());
            foreach (var session in sessions)
            {
                FpsOverlay overlay;
                if (!overlays.TryGetValue(session, out overlay)) overlays.Add(session, overlay = new FpsOverlay());
                // This covers both a new overlay, whose Target is still zero, and a window that
                // has since been destroyed. If no window is found, Follow hides the overlay and
                // the lookup is retried on the next tick.
                if (!Native.IsWindow(overlay.Target)) overlay.Target = session.FindWindow();
                overlay.Follow(session.Fps);
            }
        }

        void CloseOverlays(List<MirrorSession> closed)
        {
            // Every session passed in must be a key in overlays, or the indexer throws.
            foreach (var session in closed) { overlays[session].Dispose(); overlays.Remove(session); }
        }

        public void Dispose()
        {
            // This stops the timer and disposes every overlay before the timer itself is disposed.
            Visible = false;
            follow.Dispose();
            Native.UnhookWinEvent(hook);
            Native.UnregisterHotKey(Handle, HotkeyId);
            Native.UnregisterHotKey(Handle, HotkeyShiftId);
            // Mono's X11 DestroyWindow only accepts a control's window, so there the handle is let
            // go instead and its hidden window ends with the process.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyHandle(); else ReleaseHandle();
        }
    }

    // A borderless, click-through label that sits over the top-left corner of a window's client area. Topmost only
    // while the window it follows is, so other applications can draw over it.
    internal sealed class FpsOverlay : Form
    {
        const int Gap = 12;
        public IntPtr Target;
        string text = "";

        public FpsOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            Font = new Font("Segoe UI Semibold", 13);
            BackColor = System.Drawing.Color.FromArgb(16, 44, 46);
            ForeColor = System.Drawing.Color.FromArgb(255, 244, 224);
            Opacity = 0.85;
            // Sized once from sample text plus padding, and not resized when the label changes.
            Size = TextRenderer.MeasureText("000 fps", Font) + new Size(14, 8);
        }

        /// <summary>
        /// Showing never takes focus from the mirrored window, so it never fires the foreground
        /// hook.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The tool-window style keeps it out of Alt+Tab. The transparent style, together
                // with the layering that Opacity below 1 brings, lets clicks pass through to the
                // window beneath.
                cp.ExStyle |= Native.ExToolWindow | Native.ExNoActivate | Native.ExTransparent;
                return cp;
            }
        }

        public void Follow(int? fps)
        {
            Native.Rect rect;
            // GetClientRect serves only as a check that the window still exists; rect is not read
            // afterwards.
            if (Target == IntPtr.Zero || !Native.IsWindowVisible(Target) || Native.IsIconic(Target) || !Native.GetClientRect(Target, out rect))
            {
                if (Visible) Hide(); return;  // minimized, hidden, or the window is gone
            }

            var label = (fps == null ? "--" : fps.ToString()) + " fps";
            // Repaints only when the label changes, for example from "59 fps" to "60 fps".
            if (label != text) { text = label; Invalidate(); }

            var point = new Point(0, 0);
            Native.ClientToScreen(Target, ref point);
            // Location is set directly only before the first Show; on later ticks SetWindowPos
            // below moves it.
            if (!Visible) { Location = new Point(point.X + Gap, point.Y + Gap); Show(); }

            var above = IsTopmost(Target);
            // The style is changed only when the overlay and its target are in different topmost
            // bands.
            if (above != IsTopmost(Handle))
                Native.SetWindowPos(Handle, new IntPtr(above ? Native.HwndTopmost : Native.HwndNoTopmost),
                                    0, 0, 0, 0, Native.SwpNoMove | Native.SwpNoSize | Native.SwpNoActivate);

            // Slotting in right above the window keeps it with the window when other windows are raised
            var behind = Native.GetWindow(Target, Native.GwHwndPrev);
            var flags = Native.SwpNoSize | Native.SwpNoActivate;
            // Passing the window above the target as the insert-after window puts the overlay
            // right over the target. If the overlay is already there, only its position is
            // updated.
            if (behind == Handle) flags |= Native.SwpNoZOrder;
            else if (behind != IntPtr.Zero && IsTopmost(behind) != above) behind = IntPtr.Zero;  // never promote it into the always-on-top band
            // A zero insert-after handle is HWND_TOP, which puts the overlay at the top of its
            // current band.
            Native.SetWindowPos(Handle, behind, point.X + Gap, point.Y + Gap, 0, 0, flags);
        }

        static bool IsTopmost(IntPtr window) { return (Native.GetWindowLong(window, Native.GwlExStyle) & Native.ExTopmost) != 0; }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
