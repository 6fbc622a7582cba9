/*
 * Scales hand-built WinForms forms for the screen DPI instead of relying on automatic scaling. A
 * form goes through Begin, then has its controls built with 96-DPI pixel values, then goes through
 * Finish. Finish multiplies each control's bounds, margins, padding, size limits and some
 * control-specific sizes by Scale, resumes layout and sizes and centres the form in the screen
 * work area. The remaining helpers set up panels and labels, and WrapText and ScrollPage attach
 * handlers that keep wrap width and scroll height in step with the container. TestScale and
 * TestWorkArea, when set, replace the measured values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PC_MAIN
{
    internal static class DesktopLayout
    {
        /// <summary>
        /// Cached screen DPI divided by 96; zero until first measured.
        /// </summary>
        private static float systemScale;
        internal static float TestScale;
        internal static Rectangle TestWorkArea;

        /// <summary>
        /// A positive TestScale wins; otherwise the DPI of the screen device context is read once
        /// and cached, so 144 DPI gives 1.5.
        /// </summary>
        public static float Scale
        {
            get
            {
                if (TestScale > 0f) return TestScale;
                if (systemScale <= 0f)
                {
                    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) systemScale = graphics.DpiX / 96f;
                }
                return systemScale;
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so at Scale 1.25 Px(10) is 12 (12.5 rounds to even)
        /// and Px(9) is 11.
        /// </summary>
        public static int Px(int value) { return (int)Math.Round(value * Scale); }
        public static Padding Pixels(Padding p) { return new Padding(Px(p.Left), Px(p.Top), Px(p.Right), Px(p.Bottom)); }

        /// <summary>
        /// Turns off WinForms autoscaling so Finish is the only scaling applied; the form's layout
        /// stays suspended until Finish resumes it.
        /// </summary>
        public static void Begin(Form form)
        {
            form.AutoScaleMode = AutoScaleMode.None;
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.SuspendLayout();
        }

        private static void Collect(Control control, List<Control> result)
        {
            result.Add(control);
            foreach (Control child in control.Controls) Collect(child, result);
        }

        public static void Finish(Form form, int width, int height)
        {
            // oldScale is the scale applied to sizes and may come from TestScale, so the real
            // system scale is measured separately below.
            float oldScale = Scale;
            if (systemScale <= 0f)
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) systemScale = graphics.DpiX / 96f;
            }
            // Fonts are already rendered at the system DPI and only need the ratio of applied to
            // system scale; without a test override this is 1 and fonts are left alone.
            float fontScale = oldScale / systemScale;
            List<Control> controls = new List<Control>();
            Collect(form, controls);
            Font[] fonts = new Font[controls.Count];
            Rectangle[] bounds = new Rectangle[controls.Count];
            Padding[] margins = new Padding[controls.Count], paddings = new Padding[controls.Count];
            Size[] minimum = new Size[controls.Count], maximum = new Size[controls.Count];
            // Every value is captured before anything changes, because setting a parent's font or
            // bounds can pass to or move its children, and reading them afterwards could scale
            // some values twice.
            for (int i = 0; i < controls.Count; i++)
            {
                var c = controls[i];
                fonts[i] = c.Font; bounds[i] = c.Bounds; margins[i] = c.Margin; paddings[i] = c.Padding;
                minimum[i] = c.MinimumSize; maximum[i] = c.MaximumSize;
                if (c != form) c.SuspendLayout();
            }
            for (int i = 0; i < controls.Count; i++)
            {
                var c = controls[i];
                if (Math.Abs(fontScale - 1f) > 0.001)
                    c.Font = new Font(fonts[i].FontFamily, fonts[i].SizeInPoints * fontScale, fonts[i].Style);
                if (c == form) continue;
                var r = bounds[i];
                // Each call multiplies the current values again, so Finish should run once per
                // form while the controls are still in 96-DPI units.
                c.SetBounds(Px(r.X), Px(r.Y), Px(r.Width), Px(r.Height));
                c.Margin = Pixels(margins[i]); c.Padding = Pixels(paddings[i]);
                c.MinimumSize = new Size(Px(minimum[i].Width), Px(minimum[i].Height));
                c.MaximumSize = new Size(Px(maximum[i].Width), Px(maximum[i].Height));
                var table = c as TableLayoutPanel;
                if (table != null)
                {
                    // Absolute row and column sizes are floats, so they are multiplied directly
                    // instead of being rounded through Px.
                    foreach (RowStyle style in table.RowStyles)
                        if (style.SizeType == SizeType.Absolute) style.Height *= oldScale;
                    foreach (ColumnStyle style in table.ColumnStyles)
                        if (style.SizeType == SizeType.Absolute) style.Width *= oldScale;
                }
                var tree = c as TreeView;
                if (tree != null) tree.ItemHeight = Px(tree.ItemHeight);
                var grid = c as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersHeight = Px(grid.ColumnHeadersHeight);
                    grid.RowTemplate.Height = Px(grid.RowTemplate.Height);
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.Width = Px(column.Width);
                        column.MinimumWidth = Px(column.MinimumWidth);
                    }
                }
            }
            // Collect lists parents before children, so walking backwards resumes the innermost
            // controls first.
            for (int i = controls.Count - 1; i >= 0; i--) if (controls[i] != form) controls[i].ResumeLayout(true);
            Rectangle screen = TestWorkArea.IsEmpty
                ? Screen.FromControl(form).WorkingArea
                : TestWorkArea;
            form.ClientSize = new Size(Px(width), Px(height));
            // The minimum is capped by the work area less 16 pixels, but never below 320 by 240;
            // on an 800 by 600 work area at Scale 1.5 the minimum width is min(1080, 784) = 784.
            form.MinimumSize = new Size(Math.Min(Px(720), Math.Max(320, screen.Width - 16)),
                Math.Min(Px(480), Math.Max(240, screen.Height - 16)));
            // Shrinks the window to the same bounds, then centres it in the work area.
            form.Size = new Size(
                Math.Min(form.Width, Math.Max(320, screen.Width - 16)),
                Math.Min(form.Height, Math.Max(240, screen.Height - 16)));
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(
                screen.Left + (screen.Width - form.Width) / 2,
                screen.Top + (screen.Height - form.Height) / 2);
            form.ResumeLayout(true);
        }

        public static FlowLayoutPanel Flow(bool wrap = true)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = wrap, Margin = new Padding(0), Padding = new Padding(0)
            };
        }

        public static FlowLayoutPanel Group(params Control[] controls)
        {
            var group = Flow(false);
            // This margin is in 96-DPI units, so Finish scales it when the group exists before
            // Finish runs.
            group.Dock = DockStyle.None; group.Margin = new Padding(0, 0, 10, 0);
            group.Controls.AddRange(controls);
            return group;
        }

        public static void AutoText(Label label)
        {
            label.AutoSize = true; label.Dock = DockStyle.None;
            // UseMnemonic false shows an ampersand in the text literally.
            label.Margin = new Padding(0, 7, 10, 6); label.UseMnemonic = false;
        }

        public static void WrapText(Label label, Control parent, int horizontalInset = 0)
        {
            label.AutoSize = true; label.Dock = DockStyle.Top; label.UseMnemonic = false;
            // A MaximumSize height of 0 leaves height unlimited, so the auto-sized label wraps at
            // the parent's width less the scaled inset; a width of 1 or less means the parent is
            // not laid out yet.
            EventHandler fit = delegate {
                int width = parent.ClientSize.Width - Px(horizontalInset);
                if (width <= 1) return;
                // Assigning only on change avoids an extra layout pass, which would call this
                // handler again through the parent's Layout event.
                if (label.MaximumSize.Width != width) label.MaximumSize = new Size(width, 0);
            };
            parent.ClientSizeChanged += fit;
            parent.Layout += delegate { fit(parent, EventArgs.Empty); };
            label.TextChanged += fit;
            fit(parent, EventArgs.Empty);
        }

        public static void ScrollPage(ScrollableControl page, TableLayoutPanel content, Func<int> minimumHeight)
        {
            page.AutoScroll = true;
            content.Dock = DockStyle.Top;
            content.AutoSize = false;
            // Guards against re-entry, since changing content.Height raises content.Layout, which
            // calls fit again.
            bool updating = false;
            EventHandler fit = delegate {
                if (updating || page.IsDisposed) return;
                updating = true;
                try
                {
                    int minimum = Math.Max(1, minimumHeight());
                    // Content fills the page when the page is tall enough and otherwise keeps its
                    // minimum and scrolls. With a 400-pixel client area, padding 20 and minimum
                    // 600, height and scroll range are both 600; a minimum of 300 gives height
                    // 380.
                    int height = Math.Max(page.ClientSize.Height - page.Padding.Vertical, minimum);
                    if (content.Height != height) content.Height = height;
                    page.AutoScrollMinSize = new Size(0, minimum);
                }
                finally { updating = false; }
            };
            page.ClientSizeChanged += fit;
            content.Layout += delegate { fit(page, EventArgs.Empty); };
            page.Controls.Add(content);
            fit(page, EventArgs.Empty);
        }
    }
}
