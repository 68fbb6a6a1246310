using System.IO;

namespace Avion.Tests;

static class Clip
{
    public const long Frame = 400000;

    /// Writes raw 16x16 RGBA frames in a new folder; byte b of frame i is i * 31 + b * 7.
    public static string Write(int frames, string name = "clip.raw")
    {
        // Each 16x16 RGBA frame is 16 * 16 * 4 = 1024 bytes, so zero frames writes an empty file.
        var bytes = new byte[frames * 1024];
        for (int b = 0; b < bytes.Length; b++)
            bytes[b] = (byte)(b / 1024 * 31 + b * 7);
        string path = Path.Combine(Directory.CreateTempSubdirectory("avion").FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
