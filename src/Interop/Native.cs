/*
 * Binds a native media engine library through P/Invoke and wraps it in two ways of driving
 * playback. Native mirrors the library's status codes, flag bits and explicit-layout structs, and
 * the wrappers fill in a StructSize field on several of those structs before passing them by ref.
 * Storage checks the library's API version and allocates an aligned block that the engine is
 * created inside, so that block must outlive the engine. AvionHost sets up host-driven playback,
 * where the caller's clock advances the engine and pumps audio through Step. AvionWindow instead
 * runs the engine's own loop on a background thread, publishes its handle for Command and Poll,
 * and tears it down after Stop.
 */
using System;
using System.Runtime.InteropServices;

namespace Avion;

/// <summary>
/// Holds the raw entry points and constants. Every struct offset and size here must match the
/// native layout exactly, because the structs cross the boundary by reference with no translation.
/// </summary>
public static class Native
{
    /// <summary>
    /// Storage's constructor rejects any library whose media_api_version reports less than this
    /// number, before any engine memory is sized.
    /// </summary>
    public const uint ApiVersion = 17;
    private const string Dll = "avion.dll";

    /// <summary>
    /// The module values are single bits that get OR-ed into Config.Modules. ModuleAll is their
    /// sum, 1+2+4+8+16+32 = 63.
    /// </summary>
    public const uint ModuleVoice = 1, ModuleHud = 2, ModuleSubtitles = 4;
    public const uint ModuleNeural = 8, ModuleChapters = 16, ModuleTelemetry = 32;
    public const uint ModuleAll = 63;

    /// <summary>
    /// Check treats every status other than Ok as failure. AvionHost.Step handles ErrorEmpty
    /// separately, reporting it as false instead of throwing.
    /// </summary>
    public const int Ok = 0, ErrorInvalidArgument = 1, ErrorState = 3, ErrorUnsupported = 4;
    public const int ErrorOpen = 5, ErrorPlayback = 6, ErrorRefused = 7, ErrorEmpty = 8;
    /// <summary>
    /// AvionHost selects PlaybackHost. AvionWindow leaves whatever value media_engine_config_init
    /// writes.
    /// </summary>
    public const int PlaybackWindow = 0, PlaybackHost = 1;
    /// <summary>
    /// AvionHost sets this flag in Config.OutputFlags only when a nonzero texture width is
    /// requested.
    /// </summary>
    public const uint OutputTexture = 1;
    public const uint OutputFormatRgba8 = 0, OutputFormatPq10 = 1, OutputFormatScrgb16 = 2;
    /// <summary>
    /// The VideoDecoder property maps these values to names, and any value not listed here reads as
    /// "none".
    /// </summary>
    public const uint DecoderNone = 0, DecoderSoftware = 1, DecoderHost = 2, DecoderHardware = 3;
    public const uint TensorF32 = 1, TensorF16 = 2;
    public const uint TensorFovea = 0, TensorView = 1, TensorFull = 2, TensorRegion = 3;
    public const uint PixelsBgra8 = 1, PixelsRgba8 = 2;
    public const uint TelemetryLooming = 2;
    public const uint TelemetryObjects = 1024, TelemetryVibration = 2048;
    public const uint TelemetryVitals = 4096, TelemetryVirtualImu = 8192;
    /// <summary>
    /// Opened is 1 and each later member counts up from it, so Ended is 7.
    /// </summary>
    public enum EventKind : uint { Opened = 1, State, Position, SeekLanded,
        Command, FullscreenRequest, Ended }
    /// <summary>
    /// Members count up from zero, so Media is 0 and Limit is 4.
    /// </summary>
    public enum EndReason : uint { Media, Stopped, Closed, Error, Limit }

    /// <summary>
    /// Only the fields the wrappers touch are mapped. The gaps stay zero from new and are filled by
    /// media_engine_config_init, which must run before any field is overridden.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 176)]
    public struct Config
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Modules;
        [FieldOffset(48)] public int Visible;
        [FieldOffset(52)] public uint MaximumSeconds;
        [FieldOffset(100)] public int Playback;
        [FieldOffset(104)] public uint AudioRate;
        [FieldOffset(108)] public uint AudioChannels;
        [FieldOffset(152)] public IntPtr ParentWindow;
        [FieldOffset(160)] public uint OutputWidth;
        [FieldOffset(164)] public uint OutputHeight;
        [FieldOffset(168)] public uint OutputFlags;
        [FieldOffset(172)] public uint OutputFormat;
    }

    /// <summary>
    /// Poll sets StructSize on a fresh instance for every call and returns one filled event per
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public struct Event
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public EventKind Kind;
        [FieldOffset(8)] public long Time;
        [FieldOffset(16)] public long Position;
        [FieldOffset(24)] public long Duration;
        [FieldOffset(32)] public long Latency;
        [FieldOffset(40)] public uint CommandId;
        [FieldOffset(44)] public int Status;
        [FieldOffset(48)] public int Paused;
        [FieldOffset(52)] public int Muted;
        [FieldOffset(56)] public float Volume;
        [FieldOffset(60)] public float Speed;
        [FieldOffset(64)] public uint Width;
        [FieldOffset(68)] public uint Height;
        [FieldOffset(72)] public EndReason Reason;
        [FieldOffset(76)] public uint Lost;
    }

    /// <summary>
    /// Filled by media_engine_query_output_textures when the engine was created with OutputTexture.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public struct OutputTextures
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Count;
        [FieldOffset(8)] public uint Width;
        [FieldOffset(12)] public uint Height;
        [FieldOffset(16)] public uint Format;
        [FieldOffset(20)] public uint Generation;
        [FieldOffset(24)] public IntPtr Texture0;
        [FieldOffset(32)] public IntPtr Texture1;
        [FieldOffset(40)] public IntPtr Texture2;
        [FieldOffset(48)] public IntPtr Fence;
        [FieldOffset(56)] public IntPtr HostFence;
        /// <summary>
        /// The adapter LUID is split into an unsigned low part and a signed high part, the same
        /// shape as the Windows LUID structure.
        /// </summary>
        [FieldOffset(64)] public uint AdapterLuidLow;
        [FieldOffset(68)] public int AdapterLuidHigh;
        [FieldOffset(72)] public uint ColorSpace;
        [FieldOffset(76)] public float SdrWhiteNits;
    }

    /// <summary>
    /// Returned by Acquire. Its Index is handed back to Release along with a host fence value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct OutputFrame
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Index;
        [FieldOffset(8)] public ulong FenceValue;
        [FieldOffset(16)] public long Pts;
        [FieldOffset(24)] public uint Generation;
        [FieldOffset(28)] public uint Sequence;
        [FieldOffset(32)] public uint Transfer;
    }

    /// <summary>
    /// Has no StructSize of its own because it only appears embedded in FrameTelemetry.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct DetectedObject
    {
        [FieldOffset(0)] public uint TrackId;
        [FieldOffset(4)] public uint Flags;
        [FieldOffset(8)] public float X;
        [FieldOffset(12)] public float Y;
        [FieldOffset(16)] public float Width;
        [FieldOffset(20)] public float Height;
        [FieldOffset(24)] public float VelocityX;
        [FieldOffset(28)] public float VelocityY;
        [FieldOffset(32)] public float TtcSeconds;
        [FieldOffset(40)] public float Saliency;
        [FieldOffset(56)] public uint Age;
    }

    [StructLayout(LayoutKind.Explicit, Size = 472)]
    public struct FrameTelemetry
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Flags;
        [FieldOffset(8)] public long Pts;
        [FieldOffset(16)] public uint Sequence;
        [FieldOffset(36)] public float TtcSeconds;
        [FieldOffset(136)] public uint ObjectCount;
        [FieldOffset(140)] public uint TargetTrackId;
        /// <summary>
        /// The four object slots sit at a 64-byte stride, 144, 208, 272 and 336, so the last one
        /// ends at 400, where VibrationHz begins.
        /// </summary>
        [FieldOffset(144)] public DetectedObject Object0;
        [FieldOffset(208)] public DetectedObject Object1;
        [FieldOffset(272)] public DetectedObject Object2;
        [FieldOffset(336)] public DetectedObject Object3;
        [FieldOffset(400)] public float VibrationHz;
        [FieldOffset(404)] public float VibrometryConfidence;
        [FieldOffset(416)] public float VitalBpm;
        [FieldOffset(420)] public float VitalConfidence;
        [FieldOffset(428)] public float VibrometrySeconds;
        [FieldOffset(452)] public float EgoDx;
        [FieldOffset(456)] public float EgoDy;
        [FieldOffset(460)] public float EgoTurn;
    }

    /// <summary>
    /// media_tensor_request_init fills the defaults. ExportTensor then overrides only Width, Height
    /// and Region.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct TensorRequest
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Width;
        [FieldOffset(8)] public uint Height;
        [FieldOffset(12)] public uint Channels;
        [FieldOffset(16)] public uint Format;
        [FieldOffset(20)] public uint Normalize;
        [FieldOffset(24)] public uint Region;
        [FieldOffset(28)] public uint Flags;
        [FieldOffset(32)] public float Left;
        [FieldOffset(36)] public float Top;
        [FieldOffset(40)] public float Right;
        [FieldOffset(44)] public float Bottom;
    }

    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public struct TensorInfo
    {
        [FieldOffset(0)] public uint StructSize;
        [FieldOffset(4)] public uint Region;
        [FieldOffset(24)] public long Pts;
        [FieldOffset(32)] public ulong Bytes;
        [FieldOffset(40)] public uint TargetTrackId;
        [FieldOffset(44)] public uint Flags;
    }

    /// <summary>
    /// Unlike most of the other structs, this one has no StructSize field, so media_engine_state
    /// gets no size to check.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 88)]
    public struct State
    {
        [FieldOffset(0)] public long Position;
        [FieldOffset(8)] public long Duration;
        [FieldOffset(20)] public int Paused;
        [FieldOffset(24)] public int Muted;
        [FieldOffset(32)] public float Volume;
        [FieldOffset(36)] public float Speed;
        [FieldOffset(64)] public uint Presented;
        [FieldOffset(68)] public uint Dropped;
    }

    /// <summary>
    /// Sequential layout puts pixels after 4 bytes of padding in a 64-bit process. The fields then
    /// fall at 0, 4, 8, 16, 24, 28, 32, 36, 40 and 48, for 56 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SnapshotBuffer
    {
        public uint struct_size;
        public uint format;
        public IntPtr pixels;
        public ulong capacity_bytes;
        public uint stride;
        public uint width;
        public uint height;
        public uint reserved;
        public long pts_100ns;
        public ulong frame_hash;
    }

    /// <summary>
    /// The byte[] path and command arguments are expected as NUL-terminated UTF-8, which is what
    /// Utf8 produces.
    /// </summary>
    [DllImport(Dll)] public static extern uint media_api_version();
    [DllImport(Dll)] public static extern int media_engine_attach_subtitles(IntPtr engine, byte[] utf8_path);
    [DllImport(Dll)] public static extern int media_engine_snapshot_to_memory(IntPtr engine, ref SnapshotBuffer buffer);
    [DllImport(Dll)] public static extern int media_engine_post_control(
        IntPtr engine, uint control, double value, uint commandId);
    [DllImport(Dll)] public static extern int media_engine_last_error_text(
        IntPtr engine, byte[] text, nuint bytes);
    [DllImport(Dll)] public static extern void media_engine_cancel_open(IntPtr engine);
    [DllImport(Dll)] public static extern int media_engine_track_count(
        IntPtr engine, out uint count);
    [DllImport(Dll)] public static extern int media_engine_track_info(
        IntPtr engine, uint index, byte[] info);
    [DllImport(Dll)] public static extern void media_engine_config_init(ref Config config);
    [DllImport(Dll)] public static extern nuint media_engine_storage_bytes();
    [DllImport(Dll)] public static extern nuint media_engine_storage_alignment();
    /// <summary>
    /// The engine is created inside the caller's storage block, and the handle comes back through
    /// engine. The block must stay allocated until media_engine_destroy has run.
    /// </summary>
    [DllImport(Dll)] public static extern int media_engine_create(ref Config config,
        IntPtr storage, nuint bytes, out IntPtr engine);
    [DllImport(Dll)] public static extern int media_engine_open(IntPtr engine, byte[] utf8Path);
    /// <summary>
    /// AvionWindow calls this on its own thread and treats its return as the end of playback.
    /// </summary>
    [DllImport(Dll)] public static extern int media_engine_run(IntPtr engine);
    [DllImport(Dll)] public static extern void media_engine_stop(IntPtr engine);
    [DllImport(Dll)] public static extern int media_engine_close(IntPtr engine);
    [DllImport(Dll)] public static extern void media_engine_destroy(IntPtr engine);
    [DllImport(Dll)] public static extern int media_engine_command(IntPtr engine, byte[] utf8);
    [DllImport(Dll)] public static extern int media_engine_post_command(IntPtr engine, byte[] utf8, uint commandId);
    [DllImport(Dll)] public static extern int media_engine_poll_event(IntPtr engine, ref Event e);
    [DllImport(Dll)] public static extern int media_engine_state(IntPtr engine, ref State state);
    [DllImport(Dll)] public static extern int media_engine_step(IntPtr engine, long now100ns);
    /// <summary>
    /// AvionHost passes its 960-float buffer with 480 frames and the block's start time in 100 ns
    /// units.
    /// </summary>
    [DllImport(Dll)] public static extern int media_engine_pump_audio(IntPtr engine, float[] output, uint frames, long now100ns);
    [DllImport(Dll)] public static extern int media_query_frame_telemetry(
        IntPtr engine, ref FrameTelemetry telemetry);
    [DllImport(Dll)] public static extern void media_tensor_request_init(ref TensorRequest request);
    /// <summary>
    /// ExportTensor sizes its float array from this byte count before exporting into it.
    /// </summary>
    [DllImport(Dll)] public static extern nuint media_tensor_bytes(ref TensorRequest request);
    [DllImport(Dll)] public static extern int media_export_foveated_tensor(
        IntPtr engine, ref TensorRequest request, float[] tensor, nuint bytes, ref TensorInfo info);
    [DllImport(Dll)] public static extern int media_engine_query_output_textures(
        IntPtr engine, ref OutputTextures textures);
    [DllImport(Dll)] public static extern int media_engine_acquire_output_frame(
        IntPtr engine, ref OutputFrame frame);
    [DllImport(Dll)] public static extern int media_engine_release_output_frame(
        IntPtr engine, uint index, ulong hostFenceValue);
    [DllImport(Dll)] public static extern int media_engine_resize_output(
        IntPtr engine, uint width, uint height);
    [DllImport(Dll)] public static extern uint media_query_video_decoder(IntPtr engine);

    /// <summary>
    /// The '\0' is appended before encoding, so "a.mp4" becomes 6 bytes with a terminating zero.
    /// </summary>
    public static byte[] Utf8(string text) =>
        System.Text.Encoding.UTF8.GetBytes(text + '\0');

    /// <summary>
    /// Converts a failing status into an AvionException that names the call.
    /// </summary>
    public static void Check(string call, int status)
    {
        if (status != Ok)
            throw new AvionException(call, status);
    }
}

/// <summary>
/// A failure produces a message such as "media_engine_open returned 5", and Status keeps the raw
/// code for callers to compare against the Native constants.
/// </summary>
public sealed class AvionException(string call, int status)
    : Exception(call + " returned " + status) { public int Status { get; } = status; }

/// <summary>
/// Owns the memory an engine lives in. Dispose must come only after the engine created in it has
/// been destroyed.
/// </summary>
sealed class Storage : IDisposable
{
    /// <summary>
    /// Kept separately from Base because FreeHGlobal needs the unaligned pointer that AllocHGlobal
    /// returned.
    /// </summary>
    private readonly IntPtr raw;
    public IntPtr Base { get; }
    public nuint Bytes { get; }

    public Storage()
    {
        if (Native.media_api_version() < Native.ApiVersion)
            throw new InvalidOperationException("avion.dll is older than API " + Native.ApiVersion);
        Bytes = Native.media_engine_storage_bytes();
        long alignment = (long)Native.media_engine_storage_alignment();
        // Over-allocating by one alignment step guarantees that an aligned start with Bytes after
        // it still fits. For example, raw 1000 with alignment 64 rounds up to 1024, which uses 24
        // of the 64 spare bytes.
        raw = Marshal.AllocHGlobal((nint)((long)Bytes + alignment));
        Base = (nint)((raw.ToInt64() + alignment - 1) / alignment * alignment);
    }
    public void Dispose() => Marshal.FreeHGlobal(raw);
}

/// <summary>
/// Drives the engine from the caller's thread: Open, then repeated Step calls with a monotonic
/// clock, then Dispose.
/// </summary>
public sealed class AvionHost : IDisposable
{
    private readonly Storage storage = new();
    /// <summary>
    /// Sized as 480 frames times 2 channels, matching AudioChannels and the frame count Step passes
    /// to pump_audio.
    /// </summary>
    private readonly float[] audio = new float[960];
    private float[] tensor = [];
    private IntPtr engine;
    /// <summary>
    /// Holds the start time, in 100 ns units, of the next audio block to pump.
    /// </summary>
    private long audioDue;

    public AvionHost(uint textureWidth = 0, uint textureHeight = 0,
        uint outputFormat = Native.OutputFormatRgba8)
    {
        var config = new Native.Config();
        Native.media_engine_config_init(ref config);
        // Enables subtitles, neural, chapters and telemetry (4|8|16|32 = 60) and leaves voice and
        // HUD off.
        config.Modules = Native.ModuleSubtitles | Native.ModuleNeural
            | Native.ModuleChapters | Native.ModuleTelemetry;
        config.Playback = Native.PlaybackHost;
        // At 48000 Hz, one 480-frame block lasts 10 ms, or 100000 ticks of 100 ns, which is the
        // step Step adds to audioDue.
        config.AudioRate = 48000;
        config.AudioChannels = 2;
        // Texture output is switched on by the width alone. Height and format are copied as given.
        if (textureWidth != 0) {
            config.OutputFlags = Native.OutputTexture;
            config.OutputWidth = textureWidth;
            config.OutputHeight = textureHeight;
            config.OutputFormat = outputFormat;
        }
        Native.Check("media_engine_create", Native.media_engine_create(
            ref config, storage.Base, storage.Bytes, out engine));
    }

    public void Open(string path)
    {
        Native.Check("media_engine_open", Native.media_engine_open(engine, Native.Utf8(path)));
        // Restarts the audio clock, so the first Step after opening pumps from timestamp zero.
        audioDue = 0;
    }

    public bool Step(long now100ns)
    {
        int status = Native.media_engine_step(engine, now100ns);
        // When the engine reports ErrorEmpty, Step returns false before pumping any audio.
        if (status == Native.ErrorEmpty) return false;
        Native.Check("media_engine_step", status);
        // Catches audio up to the given time in 10 ms blocks. With audioDue at 0 and now at
        // 250000, blocks go out at 0, 100000 and 200000, leaving audioDue at 300000.
        while (audioDue <= now100ns) {
            Native.media_engine_pump_audio(engine, audio, 480, audioDue);
            audioDue += 100000;
        }
        return true;
    }
    /// <summary>
    /// Runs the command synchronously and reports only success or failure.
    /// </summary>
    public bool Command(string text) =>
        Native.media_engine_command(engine, Native.Utf8(text)) == Native.Ok;
    public string VideoDecoder => Native.media_query_video_decoder(engine) switch {
        Native.DecoderHardware => "hardware",
        Native.DecoderHost => "host",
        Native.DecoderSoftware => "software",
        _ => "none",
    };
    /// <summary>
    /// Returns null on any non-Ok status instead of throwing.
    /// </summary>
    public Native.FrameTelemetry? Telemetry()
    {
        var query = new Native.FrameTelemetry {
            StructSize = (uint)Marshal.SizeOf<Native.FrameTelemetry>(),
        };
        return Native.media_query_frame_telemetry(engine, ref query) == Native.Ok ? query : null;
    }
    public float[] ExportTensor(uint width = 224, uint height = 224,
        uint region = Native.TensorFovea)
    {
        var request = new Native.TensorRequest();
        Native.media_tensor_request_init(ref request);
        request.Width = width;
        request.Height = height;
        request.Region = region;
        nuint bytes = Native.media_tensor_bytes(ref request);
        // Reallocates only when the required size changes. A bytes value of 4000, for example,
        // gives an array of 1000 floats.
        if (tensor.Length * sizeof(float) != (long)bytes)
            tensor = new float[(long)bytes / sizeof(float)];
        var info = new Native.TensorInfo {
            StructSize = (uint)Marshal.SizeOf<Native.TensorInfo>(),
        };
        Native.Check("media_export_foveated_tensor", Native.media_export_foveated_tensor(
            engine, ref request, tensor, bytes, ref info));
        // The same array instance is returned on every call and overwritten by the next export, so
        // callers must copy anything they need to keep.
        return tensor;
    }
    public Native.OutputTextures? OutputTextures()
    {
        var textures = new Native.OutputTextures {
            StructSize = (uint)Marshal.SizeOf<Native.OutputTextures>(),
        };
        return Native.media_engine_query_output_textures(engine, ref textures) == Native.Ok
            ? textures : null;
    }
    /// <summary>
    /// Returns null when no frame is available. Every frame that is acquired is meant to be handed
    /// back through Release with its Index.
    /// </summary>
    public Native.OutputFrame? Acquire()
    {
        var frame = new Native.OutputFrame {
            StructSize = (uint)Marshal.SizeOf<Native.OutputFrame>(),
        };
        return Native.media_engine_acquire_output_frame(engine, ref frame) == Native.Ok ? frame : null;
    }
    public void Release(uint index, ulong hostFenceValue) =>
        Native.Check("media_engine_release_output_frame", Native.media_engine_release_output_frame(engine, index, hostFenceValue));
    /// <summary>
    /// The engine is destroyed before its storage is freed because it lives inside that block.
    /// Zeroing the handle makes a repeated Dispose skip the destroy.
    /// </summary>
    public void Dispose()
    {
        if (engine != 0) Native.media_engine_destroy(engine);
        engine = 0;
        storage.Dispose();
    }
}

/// <summary>
/// Runs the engine's own loop on a dedicated background thread. Create, open, run, close and
/// destroy all happen on that thread, while other threads reach the engine through the published
/// handle.
/// </summary>
public sealed class AvionWindow : IDisposable
{
    private readonly Storage storage = new();
    /// <summary>
    /// Holds the engine thread after media_engine_run returns, so close and destroy wait until Stop
    /// has removed the handle that Command and Poll read.
    /// </summary>
    private readonly System.Threading.ManualResetEventSlim release = new();
    private System.Threading.Thread? thread;
    private IntPtr engine;
    /// <summary>
    /// Starts at 1 so that Command can use 0 to mean the command was not posted.
    /// </summary>
    private uint nextId = 1;
    private volatile bool running;

    /// Opens and presents with the native platform window.
    public void Play(string path, IntPtr parent)
    {
        // Ends any earlier session first, because the new engine is created in the same storage
        // block.
        Stop();
        release.Reset();
        var opened = new System.Threading.ManualResetEventSlim();
        thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "AVION engine" };
        thread.Start();
        // Waits up to 10 s for the open outcome, then returns whether or not it succeeded. Playing
        // shows the result.
        opened.Wait(10_000);
        void Run()
        {
            var config = new Native.Config();
            Native.media_engine_config_init(ref config);
            config.Modules = Native.ModuleSubtitles | Native.ModuleNeural
                | Native.ModuleChapters | Native.ModuleTelemetry;
            config.ParentWindow = parent;
            // When creation fails, the thread signals the waiting caller and exits without
            // publishing a handle.
            if (Native.media_engine_create(ref config, storage.Base, storage.Bytes, out var created) != Native.Ok) {
                opened.Set(); return;
            }
            if (Native.media_engine_open(created, Native.Utf8(path)) == Native.Ok) {
                // Set before the handle is published, so Stop never sees a published engine whose
                // run is assumed finished.
                running = true;
                // Publishes the handle to other threads, which read it with Volatile.Read or
                // Interlocked.Exchange.
                System.Threading.Volatile.Write(ref engine, created);
                opened.Set();
                Native.media_engine_run(created);
                running = false;
                // When playback ends on its own, the handle stays published and Poll keeps working
                // until Stop is called.
                release.Wait();
                Native.media_engine_close(created);
            } else opened.Set();
            // Runs after close on success, and directly after a failed open.
            Native.media_engine_destroy(created);
        }
    }
    /// <summary>
    /// Returns the id attached to the posted command, or 0 if no engine is published or posting
    /// failed.
    /// </summary>
    public uint Command(string text)
    {
        IntPtr current = System.Threading.Volatile.Read(ref engine);
        if (current == 0) return 0;
        uint id = nextId++;
        return Native.media_engine_post_command(current, Native.Utf8(text), id) == Native.Ok ? id : 0;
    }
    /// <summary>
    /// Returns the next queued event, or null when none is pending or no engine is published.
    /// </summary>
    public Native.Event? Poll()
    {
        IntPtr current = System.Threading.Volatile.Read(ref engine);
        if (current == 0) return null;
        var e = new Native.Event { StructSize = (uint)Marshal.SizeOf<Native.Event>() };
        return Native.media_engine_poll_event(current, ref e) == Native.Ok ? e : null;
    }
    /// <summary>
    /// Stays true after media_engine_run returns until Stop clears the handle.
    /// </summary>
    public bool Playing => System.Threading.Volatile.Read(ref engine) != 0;
    public void Stop()
    {
        // The exchange hands the handle to exactly one caller, so a second Stop finds 0 and skips
        // the native stop.
        IntPtr current = System.Threading.Interlocked.Exchange(ref engine, 0);
        // The native stop is called only while run is still in progress.
        if (current != 0 && running) Native.media_engine_stop(current);
        // Setting release lets the engine thread proceed to close and destroy. Join then waits up
        // to 5 s for it to finish.
        release.Set();
        thread?.Join(5000);
        thread = null;
    }
    /// <summary>
    /// Stop runs before the storage is freed so that the engine thread can close and destroy the
    /// engine first.
    /// </summary>
    public void Dispose()
    {
        Stop();
        storage.Dispose();
        release.Dispose();
    }
}
