/*
 * A combo-style input built from a borderless TextBox for typing plus a painted border and
 * down-arrow. Clicking the arrow zone or pressing Down opens DropForm, a borderless topmost popup
 * placed under the box. DropForm reads the same _items list that ItemCollection fills. Choosing a
 * row copies its text into the TextBox, closes the popup and raises SelectedIndexChanged. The
 * popup also closes when it loses activation or on Escape. _drop tracks the open popup, so at most
 * one exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RFLauncher
{
    // Custom combo style -- a flat dark box with a themed border and text, and a
    // down-arrow on the right that opens a dark drop-down
    // (no native list-box highlight bar; the popup paints its own rows).
    public class FlatAccountBox : UserControl
    {
        /// <summary>
        /// A thin wrapper over the owner's _items. Add drops null or empty strings but allows
        /// duplicates.
        /// </summary>
        public class ItemCollection
        {
            private readonly FlatAccountBox _owner;
            internal ItemCollection(FlatAccountBox o) { _owner = o; }
            public void Clear() { _owner._items.Clear(); }
            public void Add(string s) { if (!string.IsNullOrEmpty(s)) _owner._items.Add(s); }
            public void AddRange(string[] arr) { if (arr != null) foreach (string s in arr) Add(s); }
            public int Count { get { return _owner._items.Count; } }
        }

        public FlatAccountBox()
        {
            // _edit is null until this assignment, which is why Text, MaxLength and LayoutChildren
            // check it for null.
            _edit = new TextBox {
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Location = new Point(3, 3)
            };
            // Re-raises the TextBox's TextChanged as this control's own, so typing reaches
            // subscribers of the box.
            _edit.TextChanged += delegate { OnTextChanged(EventArgs.Empty); };
            _edit.KeyDown += Edit_KeyDown;
            // Focus changes trigger a repaint so OnPaint can switch the border colour.
            _edit.GotFocus += delegate { Invalidate(); };
            _edit.LostFocus += delegate { Invalidate(); };

            Items = new ItemCollection(this);

            // Painting is done entirely in OnPaint, double-buffered, and repeated on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Field;
            ForeColor = Theme.Text;
            Controls.Add(_edit);
            Size = new Size(85, 21);
            LayoutChildren();
        }
        private readonly TextBox _edit;
        private DropForm _drop;
        /// <summary>
        /// Width of the arrow zone on the right, shared by layout, painting and mouse hit-testing.
        /// </summary>
        private const int ArrowW = 17;


        // Box text
        public override string Text { get { return _edit == null ? base.Text : _edit.Text; } set { if (_edit != null) _edit.Text = value; else base.Text = value; } }
        public int MaxLength { get { return _edit == null ? 0 : _edit.MaxLength; } set { if (_edit != null) _edit.MaxLength = value; } }
        public ItemCollection Items { get; private set; }
        /// <summary>
        /// Returns the stored item that equals the typed text without regard to case, in its stored
        /// casing, or null. With items ["Bob"] and text "bob" it returns "Bob". The setter only
        /// accepts strings and does not raise SelectedIndexChanged.
        /// </summary>
        public object SelectedItem { get { return (_edit == null || _items.FindIndex(delegate(string s) { return string.Equals(s, _edit.Text, StringComparison.OrdinalIgnoreCase); }) < 0) ? (object)null : _items[_items.FindIndex(delegate(string s) { return string.Equals(s, _edit.Text, StringComparison.OrdinalIgnoreCase); })]; } set { var s = value as string; if (s != null && _edit != null) _edit.Text = s; } }
        /// <summary>
        /// Raised only when a row is picked in the popup, not while typing.
        /// </summary>
        public event EventHandler SelectedIndexChanged;
        private readonly List<string> _items = new List<string>();

        // We position the inner textbox to fill the requested Size. Keeps the
        // textbox stuck to the left padding and the down-arrow flush to the right.
        void LayoutChildren()
        {
            if (_edit == null) return;
            // Centres the TextBox vertically. For example, a 21-pixel box with a 15-pixel TextBox
            // puts it at y 3.
            _edit.Location = new Point(4, (Height - _edit.Height) / 2);
            // Leaves room for the arrow zone and padding. A width of 85 gives 85 - 17 - 8 = 60,
            // and the result never drops below 1.
            int tbW = Width - ArrowW - 8;
            _edit.Width = tbW > 0 ? tbW : 1;
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutChildren(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); LayoutChildren(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Field);
            // outline -- accent colour when focused
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            // The border uses the accent colour while the inner TextBox has focus.
            using (var pen = new Pen(_edit != null && _edit.Focused ? Theme.Accent : Theme.Border))
                g.DrawRectangle(pen, rc);
            // down-arrow separator + glyph (right side)
            int arrowX = Width - ArrowW;
            using (var pen = new Pen(Theme.Border))
                g.DrawLine(pen, arrowX, 1, arrowX, Height - 2);
            // The glyph is centred in the arrow zone. For an 85×21 box, arrowX is 68, gx is 76 and
            // gy is 10, giving a triangle at (72,8), (80,8) and (76,13).
            int gx = arrowX + ArrowW / 2;
            int gy = Height / 2;
            Point[] tri = new Point[] {
                new Point(gx - 4, gy - 2),
                new Point(gx + 4, gy - 2),
                new Point(gx,     gy + 3)
            };
            using (var b = new SolidBrush(Theme.TextDim))
                g.FillPolygon(b, tri);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks in the rightmost ArrowW pixels toggle the popup. Other clicks on the frame
            // focus the TextBox.
            if (e.X >= Width - ArrowW)
            {
                ToggleDrop();
                return;
            }
            if (_edit != null) _edit.Focus();
        }

        void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            // Down opens the popup, which does nothing when it is already open or the list is
            // empty. Escape is only consumed while a popup is open.
            if (e.KeyCode == Keys.Down) { ShowDrop(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && _drop != null) { CloseDrop(); e.Handled = true; }
        }

        void ToggleDrop()
        {
            if (_drop != null) { CloseDrop(); return; }
            ShowDrop();
        }

        void ShowDrop()
        {
            // No popup for an empty list. The popup matches the box's width and font and uses the
            // header colour as its background.
            if (_drop != null || _items.Count == 0) return;
            _drop = new DropForm(_items, Theme.Text, Theme.Header, Font, Width);
            _drop.ItemChosen += delegate(object s, string name)
            {
                // The text is set before closing, and the caret then moves to the end.
                _edit.Text = name;
                CloseDrop();
                _edit.Focus();
                _edit.SelectionStart = _edit.TextLength;
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            };
            // Clicking anywhere outside the popup deactivates it, which closes it. A click on the
            // arrow zone is left to OnMouseDown, which then toggles the popup shut.
            _drop.Deactivate += delegate { if (!RectangleToScreen(new Rectangle(Width - ArrowW, 0, ArrowW, Height)).Contains(Cursor.Position)) CloseDrop(); };
            // The shown popup holds the keyboard focus, so it takes Escape itself.
            _drop.KeyDown += delegate(object s, KeyEventArgs ke) { if (ke.KeyCode == Keys.Escape) CloseDrop(); };

            // Placed directly under the box's bottom-left corner, in screen coordinates.
            Point screen = PointToScreen(new Point(0, Height));
            _drop.Location = screen;
            _drop.Show();
        }

        void CloseDrop()
        {
            if (_drop == null) return;
            DropForm f = _drop;
            // _drop is cleared before Close, so a Deactivate raised while closing calls back into
            // CloseDrop, finds null and returns.
            _drop = null;
            try { f.Close(); f.Dispose(); } catch { }
            Invalidate();
        }

        // ---------------------------------------------------------------- popup
        /// <summary>Borderless dark topmost list window so it always draws ON TOP
        /// of the launcher's other controls. Supports mouse-wheel scrolling with a
        /// thin scrollbar thumb.</summary>
        private class DropForm : Form
        {
            /// <summary>
            /// The same list object as the owner's _items, not a copy, so changes show on the next
            /// paint.
            /// </summary>
            readonly List<string> _list;
            readonly Color _fg, _bg;
            const int RowH = 20;
            const int MaxVisibleRows = 15;
            const int ScrollBarW = 4;
            /// <summary>
            /// Index of the item shown in the first row. It stays between 0 and MaxTop.
            /// </summary>
            int _top;
            readonly int _visible;
            /// <summary>
            /// Index of the row under the mouse, or -1 for none.
            /// </summary>
            int _hover = -1;
            public event EventHandler<string> ItemChosen;
            /// <summary>
            /// Win32 mouse-wheel message, handled directly in WndProc.
            /// </summary>
            const int WM_MOUSEWHEEL = 0x020A;
            public DropForm(List<string> items, Color fg, Color bg, Font font, int width)
            {
                _list = items;
                _fg = fg; _bg = bg;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                Font = font;
                BackColor = bg;
                DoubleBuffered = true;
                // At most 15 rows are shown. 3 items give a 62-pixel-high popup, and 40 items give
                // 15 rows and 302 pixels. The extra 2 pixels are for the border.
                _visible = Math.Min(items.Count, MaxVisibleRows);
                int h = _visible * RowH + 2;
                ClientSize = new Size(width, h);
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            bool Overflow { get { return _list.Count > _visible; } }
            /// <summary>
            /// Largest valid _top. 40 items with 15 visible give 25.
            /// </summary>
            int MaxTop { get { return Math.Max(0, _list.Count - _visible); } }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(_bg);
                using (var pen = new Pen(_fg)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                // Rows are narrowed by the scrollbar width only when the list overflows.
                int w = Width - 2 - (Overflow ? ScrollBarW : 0);
                using (var hot = new SolidBrush(Color.FromArgb(40, _fg)))
                for (int i = 0; i < _visible; i++)
                {
                    int idx = _top + i;
                    if (idx >= _list.Count) break;
                    var rc = new Rectangle(1, 1 + i * RowH, w - 1, RowH);
                    if (idx == _hover) g.FillRectangle(hot, rc);
                    TextRenderer.DrawText(g, _list[idx], Font, rc, _fg,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                if (Overflow)
                {
                    // scrollbar thumb
                    const int T = ScrollBarW;
                    int barX = Width - 1 - T;
                    int minY = 1, maxH = Height - 2;
                    // The thumb is sized by the visible fraction, with a minimum of 12 pixels. At
                    // a height of 302, maxH is 300 and 40 items give a 112-pixel thumb. The range
                    // is 188, so _top 25 puts it at y 189.
                    int thumbH = Math.Max(12, maxH * _visible / _list.Count);
                    int range = maxH - thumbH;
                    int thumbY = minY + (MaxTop == 0 ? 0 : range * _top / MaxTop);
                    using (var th = new SolidBrush(Color.FromArgb(90, _fg)))
                        g.FillRectangle(th, barX, thumbY, T, thumbH);
                }
            }
            void ScrollBy(int rows)
            {
                if (!Overflow) return;
                // The new top is clamped to 0..MaxTop. An unchanged value skips the repaint.
                int newTop = Math.Max(0, Math.Min(MaxTop, _top + rows));
                if (newTop == _top) return;
                _top = newTop;
                // The rows moved under a still cursor, so the hover index is recomputed from the
                // current mouse position.
                Point p = PointToClient(Cursor.Position);
                int visRow = (p.Y - 1) / RowH;
                int idx = _top + visRow;
                _hover = (visRow >= 0 && visRow < _visible && idx < _list.Count) ? idx : -1;
                Invalidate();
            }
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_MOUSEWHEEL)
                {
                    // The signed high word of WParam is the wheel delta. A positive delta scrolls
                    // up three rows, and a negative one scrolls down three.
                    int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                    ScrollBy(delta > 0 ? -3 : 3);
                    // The message is consumed here and not passed to the base handler.
                    return;
                }
                base.WndProc(ref m);
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                // The row comes from y minus the 1-pixel border, divided by RowH. The hover is -1
                // when that row is outside the visible range or past the end of the list.
                int visRow = (e.Y - 1) / RowH;
                int idx = _top + visRow;
                int newHover = (visRow >= 0 && visRow < _visible && idx < _list.Count) ? idx : -1;
                if (newHover != _hover) { _hover = newHover; Invalidate(); }
            }
            protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                int visRow = (e.Y - 1) / RowH;
                int idx = _top + visRow;
                // The click is mapped to a row the same way as hover, and that item's text is
                // passed to ItemChosen.
                if (visRow >= 0 && visRow < _visible && idx >= 0 && idx < _list.Count && ItemChosen != null)
                    ItemChosen(this, _list[idx]);
            }
        }
    }
}
