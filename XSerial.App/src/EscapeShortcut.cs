/*
 * Pressing Esc minimizes the window and starts a two-second timer; when it fires, the physical key
 * state is polled and requestExit runs only if Esc is still down. Releasing Esc stops the timer,
 * and the captured timer variable marks a countdown as pending.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace XSerial.App;

/// <summary>
/// Esc 한 번은 창을 최소화하고, 2초 동안 누르고 있으면 종료를 요청한다.
/// </summary>
public static class EscapeShortcut
{
    private const int VkEscape = 27;

    /// <summary>
    /// Reads the live keyboard state rather than relying on WPF key events; the high bit (0x8000)
    /// means the key is down now.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int virtualKey);

    public static void Attach(Window window, Action requestExit)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(requestExit);
        DispatcherTimer? timer = null;

        window.PreviewKeyDown += (_, e) =>
        {
            // Auto-repeat events and an already pending timer are ignored, so holding Esc starts
            // only one countdown.
            if (e.Key != Key.Escape || e.IsRepeat || timer is not null)
                return;
            e.Handled = true;
            window.WindowState = WindowState.Minimized;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                // Clearing the timer before the check lets the next Esc press start a fresh
                // countdown.
                timer.Stop();
                timer = null;
                // 아직 Esc가 눌려 있으면 종료.
                if ((GetAsyncKeyState(VkEscape) & 0x8000) != 0)
                    requestExit();
            };
            timer.Start();
        };

        window.PreviewKeyUp += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            timer?.Stop();
            timer = null;
        };
    }
}
