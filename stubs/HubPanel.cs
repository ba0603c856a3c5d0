/*
 * Stand-in for the hub process, which on Windows is another program: a plain window that opens the
 * bridge's block by name, keeps the pulse at 36 fresh, shows the frames and writes its mouse, wheel
 * and toggle input back. It does only what VRHubBridge reads. Under Mono a named map is seen only
 * inside the process that made it, so it runs in the same process as the bridge.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TrueThrough
{
    public sealed class HubPanel : Form
    {
        private readonly MemoryMappedFile mapping;
        private readonly MemoryMappedViewAccessor view;
        private readonly Timer timer = new Timer { Interval = 50 };
        private Bitmap frame;
        /// <summary>shownSeq is the frame sequence on screen, or -1 when the panel is empty.</summary>
        private int shownSeq = -1;

        public HubPanel(string name)
        {
            Text = "Hub: " + name;
            DoubleBuffered = true;
            mapping = MemoryMappedFile.OpenExisting(name);
            view = mapping.CreateViewAccessor();
            timer.Tick += delegate { Pulse(); };
            timer.Start();
        }

        private void Pulse()
        {
            view.Write(36, Environment.TickCount);
            // While the bridge says hidden (24 is 0) the panel is empty.
            if (view.ReadInt32(24) == 0) { if (frame != null) { frame.Dispose(); frame = null; shownSeq = -1; Invalidate(); } return; }
            int seq = view.ReadInt32(16);
            if (seq % 2 != 0 || seq == shownSeq) return;
            int width = view.ReadInt32(8), height = view.ReadInt32(12);
            byte[] pixels = new byte[width * height * 4];
            view.ReadArray(VRHubBridge.Header, pixels, 0, pixels.Length);
            // A sequence that changed during the copy means the frame may be torn; the next tick tries again.
            if (view.ReadInt32(16) != seq) return;
            Bitmap next = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = next.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try { Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); } finally { next.UnlockBits(data); }
            if (frame != null) frame.Dispose();
            frame = next; shownSeq = seq; ClientSize = frame.Size; Invalidate();
        }

        private bool Accepting() { return view.ReadInt32(28) != 0; }
        private void Add(int offset, int step) { view.Write(offset, view.ReadInt32(offset) + step); }
        /// <summary>
        /// Writes x at 44, y at 48 and the buttons still held at 52 (bit 0 is the left button), then
        /// adds 1 at 40; released names the button that a release lets go of.
        /// </summary>
        private void Send(MouseEventArgs e, MouseButtons released)
        {
            // The example's form shares this process, and its text boxes take the keyboard focus; the
            // hub takes it back under the pointer so that the wheel and T reach it.
            if (!Focused) Focus();
            if (!Accepting()) return;
            view.Write(44, e.X); view.Write(48, e.Y); view.Write(52, (MouseButtons & ~released & MouseButtons.Left) != 0 ? 1 : 0);
            Add(40, 1);
        }

        protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0); }
        protected override void OnMouseMove(MouseEventArgs e) { Send(e, MouseButtons.None); }
        protected override void OnMouseDown(MouseEventArgs e) { Send(e, MouseButtons.None); }
        protected override void OnMouseUp(MouseEventArgs e) { Send(e, e.Button); }
        /// <summary>One wheel step is a Delta of 120 and down is positive, so turning down two steps adds 2 at 56.</summary>
        protected override void OnMouseWheel(MouseEventArgs e) { if (Accepting()) { Add(56, -e.Delta / 120); Add(40, 1); } }
        /// <summary>T adds 1 to the toggle request at 64.</summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.T && Accepting()) Add(64, 1); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); view.Dispose(); mapping.Dispose(); if (frame != null) frame.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
