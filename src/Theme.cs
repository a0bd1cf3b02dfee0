using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenviVio
{
    // Paleta oscura o clara; Changed avisa a cada control para repintarse.
    internal static class Theme
    {
        public static bool Dark { get; private set; } = true;
        public static event Action Changed;

        public static Color Bg, Panel, Field, Line, Text, Muted, Hover, Accent, AccentHover, OnAccent;

        static Theme() { Apply(true); }

        public static void Set(bool dark)
        {
            Apply(dark);
            Changed?.Invoke();
        }

        private static void Apply(bool dark)
        {
            Dark = dark;
            if (dark)
            {
                Bg = Color.FromArgb(20, 20, 22); Panel = Color.FromArgb(30, 30, 33); Field = Color.FromArgb(42, 42, 46);
                Line = Color.FromArgb(58, 58, 63); Text = Color.FromArgb(237, 237, 237); Muted = Color.FromArgb(154, 154, 160);
                Hover = Color.FromArgb(50, 50, 55); Accent = Color.FromArgb(232, 179, 58); AccentHover = Color.FromArgb(242, 196, 87);
                OnAccent = Color.FromArgb(26, 26, 26);
            }
            else
            {
                Bg = Color.FromArgb(244, 244, 245); Panel = Color.White; Field = Color.FromArgb(240, 240, 242);
                Line = Color.FromArgb(216, 216, 220); Text = Color.FromArgb(28, 28, 30); Muted = Color.FromArgb(107, 107, 114);
                Hover = Color.FromArgb(233, 233, 236); Accent = Color.FromArgb(201, 142, 18); AccentHover = Color.FromArgb(176, 124, 14);
                OnAccent = Color.White;
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>Dark or light title bar on Windows 10/11; elsewhere nothing.</summary>
        public static void ApplyTitleBar(Form f)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !f.IsHandleCreated) return;
            int on = Dark ? 1 : 0;
            // DWMWA_USE_IMMERSIVE_DARK_MODE
            try { DwmSetWindowAttribute(f.Handle, 20, ref on, 4); } catch { }
        }
    }
}
