using System.Drawing;

namespace RFLauncher {
    /// <summary>
    /// Shared palette — charcoal + steel-blue:
    /// --bg #0f1115 / --card #151a21, borders #2e3540, accent #4c8dff ("soft blue").
    /// </summary>
    public static class Theme {
        public static readonly Color Bg        = Color.FromArgb(15, 17, 21);    // page background
        public static readonly Color Header    = Color.FromArgb(22, 26, 32);    // card surface (titlebar + action strip)
        public static readonly Color Panel     = Color.FromArgb(30, 35, 43);    // input / surface-2
        public static readonly Color Field     = Color.FromArgb(11, 13, 16);    // recessed inputs
        public static readonly Color Border    = Color.FromArgb(46, 53, 64);    // --border (#2e3540)
        public static readonly Color Divider   = Color.FromArgb(33, 38, 46);    // header underline
        public static readonly Color Hover     = Color.FromArgb(39, 46, 56);    // surface brighten
        public static readonly Color Pressed   = Color.FromArgb(48, 56, 68);
        public static readonly Color Accent    = Color.FromArgb(76, 141, 255);  // soft blue (#4c8dff)
        public static readonly Color AccentLight = Color.FromArgb(108, 163, 255); // gradient end
        public static readonly Color AccentDark  = Color.FromArgb(52, 112, 222); // pressed
        public static readonly Color Text      = Color.FromArgb(226, 230, 235);
        public static readonly Color TextDim   = Color.FromArgb(139, 147, 161);
        public static readonly Color Danger    = Color.FromArgb(196, 43, 28);
        public static readonly Font  Ui        = new Font("Segoe UI", 9f);
        public static readonly Font  UiSmall   = new Font("Segoe UI", 8f);
        public static readonly Font  Tiny      = new Font("Segoe UI", 7.5f);
        public static readonly Font  Title     = new Font("Segoe UI Semibold", 12f);
        public static readonly Font  Play      = new Font("Segoe UI Semibold", 11f);

        public const int HeaderHeight = 72;  // title row (34) + action strip (38)
        public const int TitleRow     = 34;
        public const int BrowserTop   = 74;
        public const int FooterTop    = 416;
    }
}
