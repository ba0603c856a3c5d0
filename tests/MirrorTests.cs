/*
 * Checks the header and pixels VRHubBridge writes into a block it creates, opened here by name as
 * HubPanel does.
 */
using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using TrueThrough;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MirrorTests
{
    [Fact]
    public void MirrorsFormIntoBlock()
    {
        string name = "mirror-" + Guid.NewGuid();
        using (Form form = new Form { ClientSize = new Size(1000, 600) })
        {
            form.Controls.Add(new Button { Text = "OK", Bounds = new Rectangle(10, 10, 100, 40) });
            form.Show();
            using (VRHubBridge bridge = new VRHubBridge(form, name))
            using (MemoryMappedFile block = MemoryMappedFile.OpenExisting(name))
            using (MemoryMappedViewAccessor view = block.CreateViewAccessor())
            {
                Assert.Equal(VRHubBridge.Magic, view.ReadInt32(0));
                Assert.Equal(1, view.ReadInt32(4));
                Assert.Equal(1, view.ReadInt32(28));
                Assert.Equal(1000, view.ReadInt32(8));
                // 652 rows are the 600 form rows plus 52 footer rows, and 20 then holds 1000 × 652
                // × 4 bytes.
                Assert.Equal(652, view.ReadInt32(12));
                Assert.Equal(1000 * 652 * 4, view.ReadInt32(20));
                Assert.Equal(1, view.ReadInt32(24));
                int seq = view.ReadInt32(16);
                Assert.Equal(0, seq % 2);
                bridge.Capture();
                // One Capture advances the sequence by exactly 2, so it is even again.
                Assert.Equal(seq + 2, view.ReadInt32(16));
                // Row 610, column 10 lies in HIDE HUB; pixels are stored as B, G, R, A.
                long at = VRHubBridge.Header + (610 * 1000 + 10) * 4;
                Assert.Equal(new byte[] { 251, 233, 220 }, new[] { view.ReadByte(at), view.ReadByte(at + 1), view.ReadByte(at + 2) });
                form.ClientSize = new Size(2000, 1000);
                bridge.Capture();
                // A 2000 by 1000 form gives a frame 1600 wide, scale 0.8, with 1000 × 0.8 + 52 =
                // 852 rows.
                Assert.Equal(new Size(1600, 852), bridge.FrameSize);
            }
        }
    }
}
