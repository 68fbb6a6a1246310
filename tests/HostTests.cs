/*
 * Checks AvionHost against raw clips from Clip.Write, using a separate host in each test. In these
 * clips, frame i has pts i * Frame. Telemetry's Sequence counts presented frames, so after a seek
 * it keeps rising instead of following pts.
 */
using System.IO;
using Xunit;
using static Avion.Tests.Clip;

namespace Avion.Tests;

public class HostTests
{
    /// <summary>
    /// Callers step at least one frame first, so Telemetry is not null here; the tuple compare
    /// reports pts and sequence together.
    /// </summary>
    static void AssertFrame(AvionHost host, long pts, uint sequence)
    {
        var telemetry = host.Telemetry()!.Value;
        Assert.Equal((pts, sequence), (telemetry.Pts, telemetry.Sequence));
    }

    [Fact]
    public void Open_plays_clips_with_any_path()
    {
        using var host = new AvionHost();
        host.Open(Write(2));
        // A second Open on the same host is accepted, with spaces and non-ASCII letters in the
        // name.
        host.Open(Write(2, "видео ünïcødé.raw"));
        Assert.True(host.Step(0));
    }

    [Fact]
    public void Open_refuses_missing_and_empty_files()
    {
        using var host = new AvionHost();
        // Write(0) makes an existing but empty file, and the .missing suffix makes a path that
        // does not exist; both fail with the same status and message.
        string empty = Write(0);
        foreach (string path in new[] { empty + ".missing", empty }) {
            var error = Assert.Throws<AvionException>(() => host.Open(path));
            Assert.Equal(Native.ErrorOpen, error.Status);
            Assert.Equal("media_engine_open returned 5", error.Message);
        }
    }

    [Fact]
    public void Step_follows_the_clock_until_the_clip_ends()
    {
        using var host = new AvionHost();
        Assert.False(host.Step(0));
        host.Open(Write(3));
        long start = 5_000_000;
        // The first Step anchors pts 0 at 5,000,000, so later times count from there: start +
        // Frame / 2 still shows frame 0, and start + 2.5 frames shows the third.
        Assert.True(host.Step(start));
        Assert.True(host.Step(start + Frame / 2));
        AssertFrame(host, 0, 1);
        Assert.True(host.Step(start + Frame));
        AssertFrame(host, Frame, 2);
        Assert.True(host.Step(start + 2 * Frame + Frame / 2));
        AssertFrame(host, 2 * Frame, 3);
        Assert.False(host.Step(start + 3 * Frame));
    }

    [Fact]
    public void Commands_pause_play_and_seek()
    {
        using var host = new AvionHost();
        // Commands fail while no media is open.
        Assert.False(host.Command("play"));
        host.Open(Write(5));
        host.Step(0);
        Assert.True(host.Command("pause"));
        // The clock moves while paused but the frame stays at pts 0; after play, Step(3 * Frame)
        // shows only the next frame, so paused time is not counted.
        host.Step(Frame);
        host.Step(2 * Frame);
        AssertFrame(host, 0, 1);
        Assert.True(host.Command("play"));
        host.Step(3 * Frame);
        AssertFrame(host, Frame, 2);
        // The seek target is in seconds: 0.08 lands on pts 2 * Frame = 800000.
        Assert.True(host.Command("seek 0.08"));
        host.Step(3 * Frame);
        AssertFrame(host, 2 * Frame, 3);
        // An unknown verb, a non-numeric target and 0.2 seconds (2,000,000, the end of the
        // five-frame clip) are all refused.
        Assert.False(host.Command("rewind"));
        Assert.False(host.Command("seek soon"));
        Assert.False(host.Command("seek 0.2"));
    }

    [Fact]
    public void Decoder_is_software_while_media_is_open()
    {
        using var host = new AvionHost();
        Assert.Equal("none", host.VideoDecoder);
        host.Open(Write(1));
        Assert.Equal("software", host.VideoDecoder);
    }

    [Fact]
    public void Telemetry_starts_with_the_first_frame()
    {
        using var host = new AvionHost();
        host.Open(Write(2));
        // Opening alone presents nothing, so Telemetry stays null until the first Step.
        Assert.Null(host.Telemetry());
        host.Step(0);
        AssertFrame(host, 0, 1);
    }

    [Fact]
    public void Tensor_holds_the_presented_frame()
    {
        using var host = new AvionHost();
        string path = Write(2);
        host.Open(path);
        host.Step(0);
        host.Step(Frame);
        byte[] clip = File.ReadAllBytes(path);
        // The tensor is planar RGB with alpha dropped: channel c of pixel p sits at c * 256 + p
        // and equals the second frame's byte / 255.
        float[] tensor = host.ExportTensor(16, 16);
        Assert.Equal(16 * 16 * 3, tensor.Length);
        for (int c = 0; c < 3; c++)
            for (int p = 0; p < 256; p++)
                Assert.Equal(clip[1024 + p * 4 + c] / 255f, tensor[c * 256 + p]);
        // The length follows the requested size, 8 * 4 * 3 = 96, not the clip's 16x16.
        Assert.Equal(8 * 4 * 3, host.ExportTensor(8, 4).Length);
    }

    [Fact]
    public void Texture_frames_are_acquired_and_released()
    {
        using var host = new AvionHost(32, 16, Native.OutputFormatPq10);
        var textures = host.OutputTextures()!.Value;
        Assert.Equal((32u, 16u, Native.OutputFormatPq10),
            (textures.Width, textures.Height, textures.Format));
        host.Open(Write(2));
        host.Step(0);
        var frame = host.Acquire()!.Value;
        // Each presented frame is acquired once; another Acquire, or a Step still inside the same
        // frame, gives null.
        Assert.Null(host.Acquire());
        host.Step(Frame / 2);
        Assert.Null(host.Acquire());
        host.Step(Frame);
        var next = host.Acquire()!.Value;
        Assert.NotEqual(frame.Index, next.Index);
        Assert.Equal((Frame, 2u), (next.Pts, next.Sequence));
        host.Release(frame.Index, frame.FenceValue);
        // Releasing the same slot twice fails with ErrorState, and index 7 is rejected as an
        // invalid argument.
        Assert.Equal(Native.ErrorState, Assert.Throws<AvionException>(() => host.Release(frame.Index, 0)).Status);
        Assert.Equal(Native.ErrorInvalidArgument, Assert.Throws<AvionException>(() => host.Release(7, 0)).Status);

        using var plain = new AvionHost();
        plain.Open(Write(1));
        plain.Step(0);
        // A host made without an output size has no textures, so Acquire gives null even after a
        // frame.
        Assert.Null(plain.OutputTextures());
        Assert.Null(plain.Acquire());
    }
}
