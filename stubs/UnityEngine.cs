// Stand-in for the Unity engine: the clock, screen, input, cursor and component calls that the
// plug-in and the example make. There is no renderer: a screenshot is a blank PNG of the screen's
// size. The host program (example/) runs the frame loop and feeds Input from its standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>The last frame's length, set by the frame loop.</summary>
        public static float unscaledDeltaTime { get; set; } = 1f / 60;
        public static float smoothDeltaTime { get; set; } = 1f / 60;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Screen
    {
        public static int width => 1140;
        public static int height => 640;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    /// <summary>The frame's input, as the host program sets it.</summary>
    public static class Input
    {
        /// <summary>In screen pixels, y counted from the bottom.</summary>
        public static Vector3 mousePosition { get; set; }
        public static bool anyKeyDown { get; set; }
        /// <summary>Left button held, and pressed this frame.</summary>
        public static bool mouseHeld, mousePressed;

        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && mousePressed;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank (black, opaque) RGB PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string path)
        {
            int w = Screen.width, h = Screen.height;
            var raw = new byte[(w * 3 + 1) * h];   // each row: filter 0, then black pixels
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, w); BigEndian(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = 2;   // 8-bit RGB, not interlaced
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir != null) Directory.CreateDirectory(dir);
            using var f = File.Create(path);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", ihdr);
            Chunk(f, "IDAT", z.ToArray());
            Chunk(f, "IEND", System.Array.Empty<byte>());
        }

        /// <summary>Length, type, data, then the CRC of type and data.</summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            var word = new byte[4];
            BigEndian(word, 0, data.Length);
            s.Write(word); s.Write(body);
            BigEndian(word, 0, (int)Crc(body));
            s.Write(word);
        }

        private static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        /// <summary>Halves go to the even number, as in Unity.</summary>
        public static float Round(float v) => (float)Math.Round(v);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        /// <summary>Every live component, in the order they were added.</summary>
        private static readonly List<Object> live = new();

        public HideFlags hideFlags { get; set; }

        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }

        internal static void Track(Object o) { lock (live) live.Add(o); }

        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (live) return live.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        /// <summary>Builds the component as IL2CPP does, through its (IntPtr) constructor.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            Track(c);
            return c;
        }
    }

    public class Component : Object
    {
        public Component(IntPtr ptr) : base(ptr) { }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    /// <summary>A playing sound; there is no audio device, so it holds nothing.</summary>
    public class AudioSource : Component
    {
        public AudioSource(IntPtr ptr) : base(ptr) { }
    }
}
