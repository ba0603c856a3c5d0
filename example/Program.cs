/*
 * The one short example: a form with each kind of control the bridge handles, the bridge over it,
 * and the hub stand-in (stubs/HubPanel.cs) showing it in a second window of the same process.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TrueThrough
{
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, and the hub window
        /// shares this thread's message loop.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // The form is placed at the screen's top-left with a manual start, so the hub window,
            // put at x 1020, opens just to its right.
            Form form = new Form { Text = "Example", ClientSize = new Size(1000, 600), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            // Every handler below writes here, so input the hub sends through the bridge shows up
            // as text on this label.
            Label status = new Label { Bounds = new Rectangle(20, 540, 460, 30), Text = "Nothing yet" };
            Button button = new Button { Bounds = new Rectangle(20, 70, 200, 40), Text = "Click me" };
            button.Click += delegate { status.Text = "Button clicked"; };
            CheckBox check = new CheckBox { Bounds = new Rectangle(20, 130, 200, 30), Text = "Check me" };
            check.CheckedChanged += delegate { status.Text = "Checked: " + check.Checked; };
            // DropDownList lets a pick come only from the three items, never from typed text.
            ComboBox combo = new ComboBox { Bounds = new Rectangle(20, 180, 200, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(new object[] { "Red", "Green", "Blue" });
            combo.SelectedIndexChanged += delegate { status.Text = "Picked " + combo.SelectedItem; };
            TrackBar track = new TrackBar { Bounds = new Rectangle(20, 240, 300, 45), Maximum = 10 };
            track.ValueChanged += delegate { status.Text = "Track " + track.Value; };
            Label label = new Label { Bounds = new Rectangle(20, 310, 200, 30), Text = "Click this label" };
            label.Click += delegate { status.Text = "Label clicked"; };
            // The panel covers (750, 300), three quarters across and halfway down, where Scroll looks.
            Panel panel = new Panel { Bounds = new Rectangle(520, 20, 460, 560), AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
            // Eighty text lines make the label far taller than the 560-pixel panel, so AutoScroll
            // has content to scroll.
            panel.Controls.Add(new Label { Location = new Point(10, 10), AutoSize = true, Text = string.Join("\n", Enumerable.Range(1, 80).Select(i => "Line " + i)) });
            form.Controls.AddRange(new Control[] { new TextBox { Bounds = new Rectangle(20, 20, 300, 30) }, button, check, combo, track, label, panel, status });
            VRHubBridge bridge = null;
            // The bridge is made before the hub window because HubPanel opens the block with
            // OpenExisting, which needs the block to exist already.
            form.Shown += delegate
            {
                bridge = new VRHubBridge(form, "VRHubExample");
                new HubPanel("VRHubExample") { StartPosition = FormStartPosition.Manual, Location = new Point(1020, 0) }.Show();
            };
            // bridge is still null if the form closes before Shown has run.
            form.FormClosed += delegate { if (bridge != null) bridge.Dispose(); };
            // Blocks until the form closes, and pumps messages for the hub window too.
            Application.Run(form);
        }
    }
}
