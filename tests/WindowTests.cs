/*
 * Checks AvionWindow, which plays by itself and reports through polled events: command ids and
 * acknowledgements, pausing, a prompt Stop, the end of media and a missing file.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using static Avion.Tests.Clip;

namespace Avion.Tests;

public class WindowTests
{
    /// Polls until an event of the kind arrives, passing over the others.
    static Native.Event Next(AvionWindow window, Native.EventKind kind)
    {
        // Next waits at most five seconds and drops events of other kinds along the way.
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 5000) {
            if (window.Poll() is not { } e) Thread.Sleep(1);
            else if (e.Kind == kind) return e;
        }
        throw new TimeoutException("no " + kind + " event");
    }

    [Fact]
    public void Window_plays_and_acknowledges_commands()
    {
        using var window = new AvionWindow();
        window.Play(Write(50), 0);
        Assert.True(window.Playing);
        // Command ids count from 1, and each acknowledgement echoes its id with a status.
        Assert.Equal(1u, window.Command("pause"));
        var ack = Next(window, Native.EventKind.Command);
        Assert.Equal((1u, Native.Ok), (ack.CommandId, ack.Status));
        Assert.Equal(1, Next(window, Native.EventKind.State).Paused);
        Assert.Equal(2u, window.Command("jump"));
        ack = Next(window, Native.EventKind.Command);
        Assert.Equal((2u, Native.ErrorUnsupported), (ack.CommandId, ack.Status));
        var clock = Stopwatch.StartNew();
        window.Stop();
        // Stop has to return within two seconds.
        Assert.InRange(clock.ElapsedMilliseconds, 0, 2000);
        Assert.False(window.Playing);
    }

    [Fact]
    public void Window_ends_with_the_media_and_refuses_missing_files()
    {
        using var window = new AvionWindow();
        window.Play(Write(2), 0);
        Assert.Equal(Native.EndReason.Media, Next(window, Native.EventKind.Ended).Reason);
        // A missing file leaves the window not playing instead of throwing.
        window.Play(Write(0) + ".missing", 0);
        Assert.False(window.Playing);
    }
}
