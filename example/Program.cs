/*
 * Plays one media file two ways. First a host runs on a hand-advanced clock and prints each
 * frame's telemetry, tensor mean and texture index. Then a window plays the file and prints the
 * events it polls until the media ends.
 */
using System;
using System.Linq;
using System.Threading;
using Avion;

using var host = new AvionHost(64, 64);
host.Open(args[0]);
Console.WriteLine("decoder: " + host.VideoDecoder);
// Step returns false once the clip has no frame left at that time.
for (long now = 0; host.Step(now); now += 400000) {
    var telemetry = host.Telemetry()!.Value;
    float mean = host.ExportTensor(32, 32).Average();
    var frame = host.Acquire();
    Console.WriteLine($"frame {telemetry.Sequence} pts {telemetry.Pts} tensor mean {mean:F4} texture {frame?.Index}");
    // Each acquired texture is released with its fence value before the next step.
    if (frame is { } f) host.Release(f.Index, f.FenceValue);
}

using var window = new AvionWindow();
window.Play(args[0], 0);
window.Command("pause");
window.Command("play");
while (window.Playing) {
    if (window.Poll() is not { } e) {
        Thread.Sleep(10);
        continue;
    }
    Console.WriteLine($"{e.Kind}: command {e.CommandId} status {e.Status} position {e.Position} reason {e.Reason}");
    if (e.Kind == Native.EventKind.Ended) break;
}
window.Stop();
