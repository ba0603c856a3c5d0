using System.Drawing;
using System.Windows.Forms;
using TrueThrough;
using Xunit;

public class KeyboardTests
{
    private static void Tap(VRHubBridge bridge, int x, int y) { bridge.ProcessPointer(x, y, true); bridge.ProcessPointer(x, y, false); }

    [Fact]
    public void KeyboardTypesIntoPressedTextBox()
    {
        using (Form form = new Form { ClientSize = new Size(1000, 600) })
        {
            Keys pressedKey = Keys.None;
            TextBox box = new TextBox { Bounds = new Rectangle(10, 100, 300, 30), TabIndex = 1 };
            box.KeyDown += (sender, e) => pressedKey = e.KeyCode;
            form.Controls.Add(new Button { Bounds = new Rectangle(10, 10, 100, 40), TabIndex = 0 });
            form.Controls.Add(box);
            form.Show();
            using (VRHubBridge bridge = new VRHubBridge(form, "keys-" + System.Guid.NewGuid()))
            {
                // Footer buttons are 1000 / 6 = 166 pixels wide from row 600: KEYBOARD is the fourth.
                Tap(bridge, 580, 620);
                Tap(bridge, 250, 500);
                Assert.Equal("", box.Text);
                Assert.Null(bridge.LastError);
                Tap(bridge, 20, 110);
                Tap(bridge, 250, 500);
                Tap(bridge, 350, 500);
                Assert.Equal("er", box.Text);
                Tap(bridge, 750, 620);
                Assert.Equal("e", box.Text);
                Tap(bridge, 950, 620);
                Assert.Equal(Keys.Enter, pressedKey);
            }
        }
    }
}
