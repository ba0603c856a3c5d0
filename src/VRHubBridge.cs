/*
 * Mirrors a form into a named shared-memory block so another process can show it as a panel, and
 * turns that process's pointer, wheel and toggle input back into actions on the form. Two
 * UI-thread timers drive everything: the fast one reads input and the slow one repaints. Capture
 * renders the form's client area, scaled to fit, plus a six-button footer, an optional on-screen
 * keyboard and any open drop-down list into one canvas, then copies it after the 128-byte header.
 * Pointer positions arrive in canvas pixels and are divided by the current scale to reach form
 * coordinates, so Capture must run before they mean anything.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TrueThrough
{
    public sealed class VRHubBridge : IDisposable
    {
        /// <summary>
        /// Pixel data starts at Header; the canvas is at most 1600 by 1080+52 pixels, about 7.2 MB
        /// at 4 bytes each, which fits in Capacity.
        /// </summary>
        public const int Magic = 0x54544842, Capacity = 16 * 1024 * 1024, Header = 128;

        private readonly System.Windows.Forms.Timer inputTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer captureTimer = new System.Windows.Forms.Timer();
        private readonly Form form;
        private readonly MemoryMappedFile mapping;
        private readonly MemoryMappedViewAccessor view;
        private bool enabled = true, shown = true;
        private Bitmap source, canvas;
        private byte[] pixels;
        /// <summary>
        /// toggleSeq holds the last toggle request already acted on; clientHeight is the scaled
        /// height of the form area, and the footer starts at that row.
        /// </summary>
        private int frameSeq, inputSeq, lastButtons, lastWheel, clientHeight, toggleSeq = -1;
        private float scale = 1f;
        private bool keyboard;
        private Point pointer;
        private Control pressed;
        private TextBoxBase editor;
        private ComboBox combo;
        private Rectangle comboRect;
        /// <summary>
        /// footerPressed is the index of the footer button held down, or -1; lastRepeat is the tick
        /// of its last repeat.
        /// </summary>
        private int footerPressed = -1, lastRepeat;
        private readonly Font font = new Font("Segoe UI", 16, FontStyle.Regular), small = new Font("Segoe UI", 12);
        private static readonly string[] Footer = { "HIDE HUB", "SCROLL UP", "SCROLL DOWN", "KEYBOARD", "BACKSPACE", "ENTER" };
        private static readonly string[] KeysRows = { "1234567890", "qwertyuiop", "asdfghjkl-", "zxcvbnm., " };
        /// <summary>
        /// Used to raise Click on controls that are neither Button nor CheckBox, since OnClick is
        /// protected.
        /// </summary>
        private static readonly MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                // Offset 28 tells the reader whether the bridge is accepting input; Dispose clears
                // it as well.
                view.Write(28, value ? 1 : 0);
                if (!value) ReleasePointer();
            }
        }

        public event Action<bool> VisibilityChanged;
        public string LastError { get; private set; }
        public bool PanelVisible
        {
            get { return shown; }
            set
            {
                if (shown == value) return;
                // Hiding or showing drops the keyboard, any open list and any held press, then
                // captures at once so the reader sees the new state without waiting for the timer.
                shown = value;
                keyboard = false;
                combo = null;
                ReleasePointer();
                Capture();
                if (VisibilityChanged != null) VisibilityChanged(value);
            }
        }
        public int FrameSequence { get { return frameSeq; } }
        public Size FrameSize { get { return canvas == null ? Size.Empty : canvas.Size; } }

        public VRHubBridge(Form owner, string name)
        {
            form = owner;
            mapping = MemoryMappedFile.CreateOrOpen(name, Capacity);
            view = mapping.CreateViewAccessor();
            view.Write(0, Magic);
            view.Write(4, 1);
            view.Write(28, 1);
            // Clearing the pulse at 36 means Live stays false until the other side writes a fresh
            // tick.
            view.Write(36, 0);
            toggleSeq = view.ReadInt32(64);
            // Echoing the current toggle request at startup keeps a request left from an earlier
            // session from flipping visibility.
            view.Write(68, toggleSeq);
            // Starting from the input sequence at 40 and the wheel count at 56 left by an earlier
            // session keeps a count of 7 from scrolling 420 pixels and an old press from replaying.
            inputSeq = view.ReadInt32(40); lastWheel = view.ReadInt32(56);
            inputTimer.Interval = 16;
            inputTimer.Tick += delegate
            {
                try { InputTick(); }
                catch (Exception ex) { LastError = ex.Message; ReleasePointer(); }
            };
            captureTimer.Interval = 67;
            // Capture runs only while the other side is live, so no frames are copied when nobody
            // reads them.
            captureTimer.Tick += delegate { if (Live()) { try { Capture(); } catch (Exception ex) { LastError = ex.Message; } } };
            inputTimer.Start();
            captureTimer.Start();
            Capture();
        }

        private bool Live()
        {
            int pulse = view.ReadInt32(36);
            // Offset 36 holds the reader's Environment.TickCount. The unsigned difference stays
            // correct when the tick count wraps, and a pulse older than 1200 ms counts as gone.
            return enabled && pulse != 0 && (uint)(Environment.TickCount - pulse) < 1200;
        }

        private void InputTick()
        {
            if (!Live()) { ReleasePointer(); return; }
            int toggle = view.ReadInt32(64);
            // The barrier orders the visibility change before the acknowledgement written to 68.
            if (toggle != toggleSeq) { toggleSeq = toggle; PanelVisible = !shown; Thread.MemoryBarrier(); view.Write(68, toggleSeq); }
            int seq = view.ReadInt32(40);
            if (seq != inputSeq)
            {
                int x = view.ReadInt32(44), y = view.ReadInt32(48), buttons = view.ReadInt32(52), wheel = view.ReadInt32(56);
                // If the sequence changed while the fields were read, the set may be mixed, so it
                // is skipped without updating inputSeq and read again on the next tick.
                if (seq != view.ReadInt32(40)) return;
                inputSeq = seq;
                // Each wheel step scrolls 60 pixels; a counter going from 3 to 5 scrolls down 120.
                if (wheel != lastWheel) { Scroll((wheel - lastWheel) * 60); lastWheel = wheel; }
                ProcessPointer(x, y, (buttons & 1) != 0);
            }
            // Holding SCROLL UP or SCROLL DOWN repeats a 90-pixel scroll roughly every 170 ms
            // until release clears footerPressed.
            if ((footerPressed == 1 || footerPressed == 2) && Environment.TickCount - lastRepeat > 170) { Scroll(footerPressed == 1 ? -90 : 90); lastRepeat = Environment.TickCount; }
        }

        public void ProcessPointer(int x, int y, bool down)
        {
            pointer = new Point(x, y);
            bool was = (lastButtons & 1) != 0;
            lastButtons = down ? 1 : 0;
            if (!shown) return;
            // The keyboard covers the bottom 192 pixels of the form area as 4 rows of 48. With
            // clientHeight 600 and width 1000, a press at (250, 500) gives row 92/48 = 1 and
            // column 2, which types 'e'.
            if (keyboard && y >= clientHeight - 192 && y < clientHeight)
            {
                if (down && !was)
                {
                    int row = (y - clientHeight + 192) / 48, col = x * 10 / Math.Max(1, canvas.Width);
                    if (row >= 0 && row < 4 && col >= 0 && col < 10) Type(KeysRows[row][col]);
                }
                // A release over the keys still ends a held footer button, so SCROLL DOWN held and
                // dragged up into the keys stops repeating when let go there.
                if (!down && was) ReleasePointer();
                return;
            }
            if (down && !was)
            {
                if (y >= clientHeight)
                {
                    if (y < clientHeight + 52)
                    {
                        // The 52-pixel footer is split into six equal parts; clamping keeps x at
                        // the right edge on the last button.
                        int part = Math.Max(0, Math.Min(5, x * 6 / Math.Max(1, canvas.Width)));
                        footerPressed = part;
                        lastRepeat = Environment.TickCount;
                        FooterAction(part);
                    }
                    return;
                }
                // While a list is open, the next press either picks the item under it, in 36-pixel
                // rows, or only closes the list; it never reaches the form.
                if (combo != null) { ComboBox choose = combo; combo = null; if (comboRect.Contains(pointer)) { int row = (y - comboRect.Y) / 36; if (row >= 0 && row < choose.Items.Count) choose.SelectedIndex = row; } return; }
                Point local = new Point((int)(x / scale), (int)(y / scale));
                pressed = Leaf(form, local);
                ComboBox open = pressed as ComboBox;
                // Pressing a ComboBox opens the drawn list instead of the native drop-down, which
                // would not appear in the captured image.
                if (open != null) { combo = open; pressed = null; return; }
                TextBoxBase box = pressed as TextBoxBase;
                if (box != null && !box.ReadOnly) { editor = box; box.Focus(); }
                TrackBar track = pressed as TrackBar;
                if (track != null) SetTrack(track, local);
            }
            // A held press on a TrackBar keeps updating its value as the pointer moves.
            if (down && pressed is TrackBar) SetTrack((TrackBar)pressed, new Point((int)(x / scale), (int)(y / scale)));
            if (!down && was)
            {
                footerPressed = -1;
                if (pressed != null && !pressed.IsDisposed)
                {
                    Control target = pressed; pressed = null;
                    // TrackBar and text boxes were already handled on press, so release clicks
                    // only other controls, and only if the pointer is still inside them.
                    if (!(target is TrackBar) && !(target is TextBoxBase))
                    {
                        Point p = target.PointToClient(form.PointToScreen(new Point((int)(x / scale), (int)(y / scale))));
                        if (target.ClientRectangle.Contains(p))
                        {
                            Button b = target as Button;
                            CheckBox cb = target as CheckBox;
                            if (b != null) b.PerformClick();
                            else if (cb != null) cb.Checked = !cb.Checked;
                            else click.Invoke(target, new object[] { EventArgs.Empty });
                            // A click can move focus, so the editor target is refreshed for the
                            // keyboard.
                            FindEditor();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Descends to the deepest visible, enabled child under the point, converting the point
        /// into each child's own coordinates through screen space.
        /// </summary>
        private static Control Leaf(Control parent, Point point)
        {
            Control child = parent.GetChildAtPoint(point, GetChildAtPointSkip.Invisible | GetChildAtPointSkip.Disabled | GetChildAtPointSkip.Transparent);
            return child == null ? parent : Leaf(child, child.PointToClient(parent.PointToScreen(point)));
        }

        /// <summary>
        /// Leaves 13 pixels at each end of the track and clamps the fraction to 0 to 1. On a
        /// 226-pixel horizontal bar with range 0 to 10, x = 113 gives 100/200 = 0.5 and value 5.
        /// Vertical bars are inverted so the top is the maximum.
        /// </summary>
        private void SetTrack(TrackBar track, Point point)
        {
            Point local = track.PointToClient(form.PointToScreen(point));
            double fraction = track.Orientation == Orientation.Horizontal ? (local.X - 13.0) / Math.Max(1, track.Width - 26) : 1 - (local.Y - 13.0) / Math.Max(1, track.Height - 26);
            track.Value = track.Minimum + (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * (track.Maximum - track.Minimum));
        }

        private void ReleasePointer() { pressed = null; lastButtons = 0; footerPressed = -1; }
        /// <summary>
        /// Follows the ActiveControl chain to the focused control and keeps the previous editor
        /// unless a writable text box has focus.
        /// </summary>
        private void FindEditor()
        {
            Control focus = form; while (focus is ContainerControl && ((ContainerControl)focus).ActiveControl != null) focus = ((ContainerControl)focus).ActiveControl;
            TextBoxBase box = focus as TextBoxBase; if (box != null && !box.ReadOnly) editor = box;
        }
        /// <summary>
        /// 0x0102 is WM_CHAR, so the character goes in as if typed into the editor.
        /// </summary>
        private void Type(char value) { FindEditor(); if (editor != null && !editor.IsDisposed && editor.Visible) SendMessage(editor.Handle, 0x0102, (IntPtr)value, IntPtr.Zero); }
        private void FooterAction(int part)
        {
            if (part == 0) PanelVisible = false;
            if (part == 1) Scroll(-120);
            if (part == 2) Scroll(120);
            if (part == 3) { keyboard = !keyboard; Capture(); }
            if (part == 4) Type('\b');
            // Enter is sent as WM_KEYDOWN then WM_KEYUP with key code 13 so the editor sees a full
            // key press.
            if (part == 5) { FindEditor(); if (editor != null && !editor.IsDisposed) { SendMessage(editor.Handle, 0x100, (IntPtr)13, IntPtr.Zero); SendMessage(editor.Handle, 0x101, (IntPtr)13, IntPtr.Zero); } }
        }
        /// <summary>
        /// Looks at the point three quarters across and halfway down, then walks up to the first
        /// auto-scrolling parent with a visible vertical bar. AutoScrollPosition reads back
        /// negative, so it is negated before setting, and the top is clamped at 0.
        /// </summary>
        private void Scroll(int pixels)
        {
            Point point = new Point(form.ClientSize.Width * 3 / 4, form.ClientSize.Height / 2);
            Control child = Leaf(form, point);
            while (child != null)
            {
                ScrollableControl scroll = child as ScrollableControl;
                if (scroll != null && scroll.AutoScroll && scroll.VerticalScroll.Visible) { Point current = scroll.AutoScrollPosition; scroll.AutoScrollPosition = new Point(-current.X, Math.Max(0, -current.Y + pixels)); return; }
                child = child.Parent;
            }
        }
        /// <summary>
        /// The canvas and pixel buffer are reallocated only when the size changes; the buffer holds
        /// 4 bytes per pixel with no row padding.
        /// </summary>
        private void EnsureCanvas(int width, int height) { if (canvas != null && canvas.Width == width && canvas.Height == height) return; if (canvas != null) canvas.Dispose(); canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb); pixels = new byte[width * height * 4]; }

        public void Capture()
        {
            if (form.IsDisposed || form.ClientSize.Width < 1) return;
            // While hidden, only the visible flag and timestamp are updated and the last frame
            // stays in memory.
            if (!shown && canvas != null) { view.Write(24, 0); view.Write(32, Environment.TickCount); return; }
            int srcW = form.ClientSize.Width, srcH = form.ClientSize.Height;
            // The form is shrunk, never enlarged, to fit 1600 by 1080. A 2000 by 1000 client gives
            // scale 0.8, a 1600 by 800 image and a canvas 852 pixels tall.
            scale = Math.Min(1f, Math.Min(1600f / srcW, 1080f / srcH));
            int width = (int)(srcW * scale); clientHeight = (int)(srcH * scale); EnsureCanvas(width, clientHeight + 52);
            if (source == null || source.Width != srcW || source.Height != srcH) { if (source != null) source.Dispose(); source = new Bitmap(srcW, srcH, PixelFormat.Format32bppArgb); }
            using (Graphics g = Graphics.FromImage(source))
            {
                g.Clear(form.BackColor);
                // Only the form's direct children are drawn, each onto its own bitmap at its own
                // position.
                foreach (Control child in form.Controls)
                {
                    if (!child.Visible || child.Width < 1 || child.Height < 1) continue;
                    using (Bitmap part = new Bitmap(child.Width, child.Height)) { child.DrawToBitmap(part, new Rectangle(0, 0, child.Width, child.Height)); g.DrawImageUnscaled(part, child.Left, child.Top); }
                }
            }
            using (Graphics g = Graphics.FromImage(canvas))
            {
                g.DrawImage(source, new Rectangle(0, 0, width, clientHeight));
                g.FillRectangle(Brushes.White, 0, clientHeight, width, canvas.Height - clientHeight);
                for (int i = 0; i < 6; i++)
                {
                    Rectangle rect = new Rectangle(i * width / 6, clientHeight, width / 6 - 2, 50);
                    using (Brush brush = new SolidBrush(i == 3 && keyboard ? Color.FromArgb(186, 216, 255) : Color.FromArgb(220, 233, 251))) g.FillRectangle(brush, rect);
                    TextRenderer.DrawText(g, Footer[i], small, rect, Color.FromArgb(15, 49, 91), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                if (keyboard) for (int row = 0; row < 4; row++) for (int column = 0; column < 10; column++)
                {
                    Rectangle rect = new Rectangle(column * width / 10, clientHeight - 192 + row * 48, width / 10 - 2, 46);
                    g.FillRectangle(Brushes.AliceBlue, rect);
                    TextRenderer.DrawText(g, KeysRows[row][column] == ' ' ? "SPACE" : KeysRows[row][column].ToString(), font, rect, Color.FromArgb(15, 49, 91), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                if (combo != null && !combo.IsDisposed)
                {
                    Point p = form.PointToClient(combo.PointToScreen(new Point(0, combo.Height)));
                    // The list opens under the combo box but is pushed up so it ends within the
                    // form area, and it is at least 200 pixels wide.
                    int itemsHeight = combo.Items.Count * 36; int top = Math.Min((int)(p.Y * scale), Math.Max(0, clientHeight - itemsHeight));
                    comboRect = new Rectangle((int)(p.X * scale), top, Math.Max(200, (int)(combo.Width * scale)), itemsHeight);
                    g.FillRectangle(Brushes.White, comboRect);
                    for (int index = 0; index < combo.Items.Count; index++)
                    {
                        Rectangle rect = new Rectangle(comboRect.X, top + index * 36, comboRect.Width, 36);
                        if (rect.Contains(pointer)) g.FillRectangle(Brushes.LightSkyBlue, rect);
                        TextRenderer.DrawText(g, combo.GetItemText(combo.Items[index]), small, rect, Color.FromArgb(15, 49, 91), TextFormatFlags.VerticalCenter);
                    }
                    g.DrawRectangle(Pens.DodgerBlue, comboRect);
                }
            }
            BitmapData data = canvas.LockBits(new Rectangle(Point.Empty, canvas.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); } finally { canvas.UnlockBits(data); }
            // The sequence is odd while pixels and sizes are written and even once they are
            // complete, so a reader that sees an odd or changed value knows the frame may be torn.
            view.Write(16, ++frameSeq);
            view.WriteArray(Header, pixels, 0, pixels.Length);
            view.Write(8, canvas.Width); view.Write(12, canvas.Height); view.Write(20, pixels.Length); view.Write(24, shown ? 1 : 0); view.Write(32, Environment.TickCount);
            view.Write(16, ++frameSeq);
        }

        public void SavePreview(string path) { Capture(); canvas.Save(path, ImageFormat.Png); }
        public void Dispose()
        {
            inputTimer.Stop(); captureTimer.Stop(); inputTimer.Dispose(); captureTimer.Dispose();
            // The enabled flag is cleared before the view closes so the reader stops sending
            // input.
            view.Write(28, 0); view.Dispose(); mapping.Dispose();
            if (canvas != null) canvas.Dispose();
            if (source != null) source.Dispose();
            font.Dispose(); small.Dispose();
        }
    }
}
