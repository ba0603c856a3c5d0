using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Windows.Forms;
using TrueThrough;

/// <summary>
/// A shown 1000 by 600 form with the given controls, the block made first with a toggle request
/// at 64, as by a hub that started earlier, and a bridge over both; Send writes input as the hub does.
/// </summary>
public sealed class Hub : IDisposable
{
    public readonly Form Form = new Form { ClientSize = new Size(1000, 600) };
    public readonly string Name = "test-" + Guid.NewGuid();
    public readonly MemoryMappedFile Block;
    public readonly MemoryMappedViewAccessor View;
    public readonly VRHubBridge Bridge;

    public Hub(int toggle, params Control[] controls)
    {
        Form.Controls.AddRange(controls);
        Form.Show();
        Block = MemoryMappedFile.CreateOrOpen(Name, VRHubBridge.Capacity);
        View = Block.CreateViewAccessor();
        View.Write(64, toggle);
        Bridge = new VRHubBridge(Form, Name);
    }

    public void Tap(int x, int y) { Bridge.ProcessPointer(x, y, true); Bridge.ProcessPointer(x, y, false); }
    public void Pulse() { View.Write(36, Environment.TickCount); }
    /// <summary>A fresh pulse, x at 44, y at 48, buttons at 52, then 1 more at 40; pumps 100 ms for the bridge to read it.</summary>
    public void Send(int x, int y, int buttons) { Pulse(); View.Write(44, x); View.Write(48, y); View.Write(52, buttons); View.Write(40, View.ReadInt32(40) + 1); Until(() => false, 100); }
    /// <summary>Pumps messages, the bridge's timers among them, until the condition holds or ms have passed.</summary>
    public static bool Until(Func<bool> condition, int ms = 1000)
    {
        int start = Environment.TickCount;
        while (!condition() && Environment.TickCount - start < ms) { Application.DoEvents(); Thread.Sleep(5); }
        return condition();
    }
    public void Dispose() { Bridge.Dispose(); View.Dispose(); Block.Dispose(); Form.Dispose(); }
}
