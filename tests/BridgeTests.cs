/*
 * Drives VRHubBridge through the Hub helper in two ways: calling ProcessPointer with frame
 * coordinates, or writing pointer state into the block with Send, which pumps messages so the
 * bridge's timers read it. Each test builds its own 1000 by 600 form, whose frame adds a strip of
 * footer buttons from row 600, and checks capture, taps, scrolling, hiding and errors against the
 * block and the form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TrueThrough;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// Returns a button at bounds whose Click runs the action, so a test can count clicks or throw.
    /// </summary>
    private static Button Counted(Rectangle bounds, Action click) { Button button = new Button { Bounds = bounds }; button.Click += delegate { click(); }; return button; }

    [Fact]
    public void CapturesOnlyWhilePulseIsFresh()
    {
        using (Hub hub = new Hub(0))
        {
            int seq = hub.View.ReadInt32(16);
            // With no pulse written at 36, the sequence at 16 stays put for 300 ms, and a pulse
            // 1300 ms old does no better.
            Assert.False(Hub.Until(() => hub.View.ReadInt32(16) != seq, 300));
            hub.View.Write(36, Environment.TickCount - 1300);
            Assert.False(Hub.Until(() => hub.View.ReadInt32(16) != seq, 300));
            hub.Pulse();
            Assert.True(Hub.Until(() => hub.View.ReadInt32(16) != seq));
        }
    }

    [Fact]
    public void PointerClicksFlipsAndScales()
    {
        int clicks = 0, labelClicks = 0, farClicks = 0;
        CheckBox check = new CheckBox { Bounds = new Rectangle(10, 60, 100, 30) };
        Label label = new Label { Bounds = new Rectangle(10, 100, 100, 30) };
        label.Click += delegate { labelClicks++; };
        using (Hub hub = new Hub(0, Counted(new Rectangle(10, 10, 100, 40), () => clicks++), check, label, Counted(new Rectangle(1000, 300, 200, 50), () => farClicks++)))
        {
            // These three points fall inside the button, the check box and the label in turn.
            hub.Tap(50, 30);
            hub.Tap(50, 75);
            hub.Tap(50, 115);
            Assert.Equal(new[] { 1, 1 }, new[] { clicks, labelClicks });
            Assert.True(check.Checked);
            // A press released off the button gives no click, while the same press and release
            // written through the block do.
            hub.Bridge.ProcessPointer(50, 30, true);
            hub.Bridge.ProcessPointer(300, 300, false);
            Assert.Equal(1, clicks);
            hub.Send(50, 30, 1);
            hub.Send(50, 30, 0);
            Assert.Equal(2, clicks);
            // 2000 wide gives scale 0.8, so canvas (880, 260) is form (1100, 325) on the far button.
            hub.Form.ClientSize = new Size(2000, 600);
            // Capture runs after the resize, so the tap is read at the new 0.8 scale.
            hub.Bridge.Capture();
            hub.Tap(880, 260);
            Assert.Equal(1, farClicks);
        }
    }

    [Fact]
    public void TrackBarsFollowPressAndDrag()
    {
        TrackBar bar = new TrackBar { Bounds = new Rectangle(10, 200, 226, 45), Maximum = 10 };
        TrackBar tall = new TrackBar { Orientation = Orientation.Vertical, Bounds = new Rectangle(300, 100, 45, 226), Maximum = 10 };
        using (Hub hub = new Hub(0, bar, tall))
        {
            // The bar spans x 10 to 236, so x 123 is halfway and gives 5 of 10; dragging to 236
            // with the button held gives 10.
            hub.Bridge.ProcessPointer(10 + 113, 220, true);
            Assert.Equal(5, bar.Value);
            hub.Bridge.ProcessPointer(10 + 226, 220, true);
            Assert.Equal(10, bar.Value);
            hub.Bridge.ProcessPointer(10 + 226, 220, false);
            // On the vertical bar a point 13 pixels below the top gives 10, so the top is the high
            // end.
            hub.Tap(320, 100 + 13);
            Assert.Equal(10, tall.Value);
        }
    }

    [Fact]
    public void ComboBoxOpensDrawnListAndPicks()
    {
        int clicks = 0;
        ComboBox combo = new ComboBox { Bounds = new Rectangle(10, 400, 200, 30) };
        combo.Items.AddRange(new object[] { "A", "B", "C" });
        using (Hub hub = new Hub(0, combo, Counted(new Rectangle(600, 50, 100, 40), () => clicks++)))
        {
            // A tap on the box leaves the native drop-down closed.
            hub.Tap(50, 410);
            Assert.False(combo.DroppedDown);
            hub.Bridge.Capture();
            // The list opens under the box in 36-pixel rows; row 2 is item C.
            hub.Tap(50, combo.Bottom + 2 * 36 + 18);
            Assert.Equal(2, combo.SelectedIndex);
            hub.Tap(50, 410);
            hub.Bridge.Capture();
            // With the list reopened, a tap on the other button only closes it: no click, and a
            // tap where row 0 was leaves index 2.
            hub.Tap(650, 70);
            hub.Tap(50, combo.Bottom + 18);
            Assert.Equal(new[] { 2, 0 }, new[] { combo.SelectedIndex, clicks });
        }
    }

    [Fact]
    public void FooterWheelAndHeldButtonScroll()
    {
        Panel panel = new Panel { Bounds = new Rectangle(520, 20, 460, 560), AutoScroll = true };
        panel.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 400, 3000) });
        Func<int> top = () => -panel.AutoScrollPosition.Y;
        using (Hub hub = new Hub(0, panel))
        {
            // (420, 620) is the third footer button and scrolls down 120; (250, 620), the second,
            // scrolls up, and two ups from 120 stop at 0.
            hub.Tap(420, 620);
            Assert.Equal(120, top());
            hub.Tap(250, 620);
            hub.Tap(250, 620);
            Assert.Equal(0, top());
            // Two wheel steps at 56, taken when Send bumps the count at 40, scroll to 120.
            hub.View.Write(56, 2);
            hub.Send(0, 0, 0);
            Assert.True(Hub.Until(() => top() == 120));
            // Holding the third button through the block repeats the scroll past 120 + 120 + 90 =
            // 330 within a second.
            hub.Send(420, 620, 1);
            Assert.True(Hub.Until(() => top() >= 120 + 120 + 90));
            hub.Send(420, 620, 0);
            // With the keyboard shown, a press on SCROLL DOWN dragged up into the keyboard rows and
            // let go there stops the repeat.
            hub.Tap(580, 620);
            hub.Send(420, 620, 1);
            hub.Send(420, 500, 1);
            hub.Send(420, 500, 0);
            int stopped = top();
            Hub.Until(() => false, 500);
            Assert.Equal(stopped, top());
        }
    }

    [Fact]
    public void HideAndToggleRequests()
    {
        int clicks = 0;
        bool? changed = null;
        using (Hub hub = new Hub(5, Counted(new Rectangle(10, 10, 100, 40), () => clicks++)))
        {
            // Request 5 at 64 was written before the bridge existed, yet the panel shows and 68
            // holds 5, so that request counts as already seen.
            hub.Bridge.VisibilityChanged += value => changed = value;
            hub.Send(0, 0, 0);
            Assert.True(hub.Bridge.PanelVisible);
            Assert.Equal(5, hub.View.ReadInt32(68));
            // HIDE HUB clears 24 and reports false; while hidden, a tap on the button does
            // nothing.
            hub.Tap(50, 620);
            Assert.Equal(new object[] { 0, false }, new object[] { hub.View.ReadInt32(24), changed });
            hub.Tap(50, 30);
            Assert.Equal(0, clicks);
            // Raising the request to 6 with a fresh pulse shows the panel again, and 68 follows to
            // 6.
            hub.View.Write(64, 6);
            hub.Pulse();
            Assert.True(Hub.Until(() => hub.Bridge.PanelVisible));
            Assert.Equal(new object[] { 6, 1, true }, new object[] { hub.View.ReadInt32(68), hub.View.ReadInt32(24), changed });
        }
    }

    [Fact]
    public void DisabledIgnoresInputAndDisposeClearsFlag()
    {
        int clicks = 0;
        using (Hub hub = new Hub(0, Counted(new Rectangle(10, 10, 100, 40), () => clicks++)))
        {
            // Disabling clears 28, which HubPanel checks before writing input, and input written
            // anyway gives no click.
            hub.Bridge.Enabled = false;
            Assert.Equal(0, hub.View.ReadInt32(28));
            hub.Send(50, 30, 1);
            hub.Send(50, 30, 0);
            Assert.Equal(0, clicks);
            // Disposing a second bridge over the same form and name leaves 28 at 0.
            new VRHubBridge(hub.Form, hub.Name).Dispose();
            Assert.Equal(0, hub.View.ReadInt32(28));
        }
    }

    [Fact]
    public void SavePreviewWritesFramePng()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (Hub hub = new Hub(0))
        {
            hub.Bridge.SavePreview(path);
            using (Image image = Image.FromFile(path))
                Assert.Equal(new object[] { hub.Bridge.FrameSize, ImageFormat.Png.Guid }, new object[] { image.Size, image.RawFormat.Guid });
        }
        // The file is deleted only after the using, since Image.FromFile holds it until the image
        // is disposed.
        File.Delete(path);
    }

    [Fact]
    public void TimerKeepsClickError()
    {
        // The handler's exception, thrown when the timer delivers the click, ends up as LastError.
        using (Hub hub = new Hub(0, Counted(new Rectangle(10, 10, 100, 40), () => { throw new InvalidOperationException("boom"); })))
        {
            hub.Send(50, 30, 1);
            hub.Send(50, 30, 0);
            Assert.Equal("boom", hub.Bridge.LastError);
        }
    }
}
