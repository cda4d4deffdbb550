using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The real desktop: the helper's commands move Windows' mouse and press its keys.
/// </summary>
class RealInput : IInput
{
    const uint KEYEVENTF_KEYUP = 0x0002;
    const uint MOUSEEVENTF_WHEEL = 0x0800;
    /// <summary>
    /// Held buttons are kept as this plus the button number, held keys as their virtual-key code.
    /// </summary>
    const int ButtonBase = 256;
    readonly HashSet<int> held = new HashSet<int>();

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

    // "mm X Y", "md B", "mu B", "mw D", "kd VK", "ku VK"; anything else does nothing.
    public void Apply(string[] command)
    {
        int a, b = 0;
        if (command.Length != (command[0] == "mm" ? 3 : 2) || !int.TryParse(command[1], out a)
            || (command.Length == 3 && !int.TryParse(command[2], out b))) return;
        lock (held)
        {
            if (command[0] == "mm")
            {
                // X and Y count from the top-left corner of the virtual screen, as the picture does.
                Rectangle screen = SystemInformation.VirtualScreen;
                SetCursorPos(screen.Left + a, screen.Top + b);
            }
            else if (command[0] == "mw") mouse_event(MOUSEEVENTF_WHEEL, 0, 0, a, UIntPtr.Zero);
            else if ((command[0] == "md" || command[0] == "mu") && a >= 0 && a <= 2) Button(a, command[0] == "md");
            else if ((command[0] == "kd" || command[0] == "ku") && a > 0 && a < ButtonBase) Key(a, command[0] == "kd");
        }
    }

    public void Note(string text)
    {
    }

    // Hech narsa bosilganicha qolib ketmasin
    public void ReleaseAll()
    {
        lock (held)
        {
            foreach (int h in new List<int>(held))
            {
                if (h >= ButtonBase) Button(h - ButtonBase, false);
                else Key(h, false);
            }
        }
    }

    void Button(int button, bool down)
    {
        // Left, right and middle down are 0x02, 0x08 and 0x20; each up flag is twice its down flag.
        uint flag = 2u << (2 * button);
        mouse_event(down ? flag : flag * 2, 0, 0, 0, UIntPtr.Zero);
        if (down) held.Add(ButtonBase + button); else held.Remove(ButtonBase + button);
    }

    void Key(int vk, bool down)
    {
        keybd_event((byte)vk, 0, down ? 0 : KEYEVENTF_KEYUP, UIntPtr.Zero);
        if (down) held.Add(vk); else held.Remove(vk);
    }
}
