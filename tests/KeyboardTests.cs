/*
 * Checks the drawn keyboard: it types only into a text box that was tapped, and footer buttons
 * erase and send Enter.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class KeyboardTests
{
    [Fact]
    public void KeyboardTypesIntoPressedTextBox()
    {
        Keys pressedKey = Keys.None;
        TextBox box = new TextBox { Bounds = new Rectangle(10, 100, 300, 30), TabIndex = 1 };
        box.KeyDown += (sender, e) => pressedKey = e.KeyCode;
        using (Hub hub = new Hub(0, new Button { Bounds = new Rectangle(10, 10, 100, 40), TabIndex = 0 }, box))
        {
            // Footer buttons are 1000 / 6 = 166 pixels wide from row 600: KEYBOARD is the fourth.
            hub.Tap(580, 620);
            // Before the box is tapped, a key tap types nothing and records no error.
            hub.Tap(250, 500);
            Assert.Equal("", box.Text);
            Assert.Null(hub.Bridge.LastError);
            hub.Tap(20, 110);
            hub.Tap(250, 500);
            hub.Tap(350, 500);
            Assert.Equal("er", box.Text);
            // The fifth footer button deletes the last character; the sixth raises KeyDown with
            // Enter.
            hub.Tap(750, 620);
            Assert.Equal("e", box.Text);
            hub.Tap(950, 620);
            Assert.Equal(Keys.Enter, pressedKey);
        }
    }
}
