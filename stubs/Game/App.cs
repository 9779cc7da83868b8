// Stand-in for the game's engine layer (the app.* and haxe.io packages of the IL2CPP game): entities,
// input, clock, random numbers, platform services and the visuals that a frame draws. Nothing is
// rendered; a Drawer only collects what a frame draws.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace haxe.io
{
    public class Bytes : Il2CppSystem.Object
    {
        public byte[] b = System.Array.Empty<byte>();

        public static Bytes ofData(byte[] data) => new Bytes { b = data };
    }
}

namespace app
{
    public class Clock : Il2CppSystem.Object
    {
        /// <summary>Seconds a game step lasts; 0 means each step lasts the frame's real delta.</summary>
        public static double fixedFrameDelta;

        public double time;
    }

    /// <summary>The game's xorshift128 generator; its four words are its whole state.</summary>
    public class Rand : Il2CppSystem.Object
    {
        public int a, b, c, d;

        public Rand(int seed) { a = seed; b = seed ^ 0x5DEECE6; c = ~seed; d = seed * 31 + 7; if ((a | b | c | d) == 0) d = 1; }
    }
}

namespace app.plat
{
    public abstract class PlatformDisk : Il2CppSystem.Object
    {
        public abstract string getPersistentString(string name);
        public abstract void setPersistentString(string name, string value);
    }

    public abstract class PlatformAudio : Il2CppSystem.Object
    {
        public abstract int play(string name);
        public abstract void stop(int id);
    }

    /// <summary>The host's services as the game sees them.</summary>
    public class Platform : Il2CppSystem.Object
    {
        public PlatformDisk disk;
        public PlatformAudio audio;

        public Platform(PlatformDisk disk, PlatformAudio audio) { this.disk = disk; this.audio = audio; }
    }
}

namespace app.vis
{
    public enum Align { LEFT, CENTER }

    public class PointData : Il2CppSystem.Object
    {
        public double x, y;

        public PointData(double x, double y) { this.x = x; this.y = y; }
    }

    public class Rect : Il2CppSystem.Object
    {
        public double x, y, width, height;

        public Rect(Il2CppSystem.Object x, Il2CppSystem.Object y, Il2CppSystem.Object width, Il2CppSystem.Object height)
        {
            this.x = x.Number; this.y = y.Number; this.width = width.Number; this.height = height.Number;
        }
    }

    public class Alloc : Il2CppSystem.Object
    {
        public haxe.io.Bytes bytes = null!;

        public static Alloc EXISTING(haxe.io.Bytes bytes) => new Alloc { bytes = bytes };
    }

    /// <summary>Pixels in BGRA order, four bytes each.</summary>
    public class Image : Il2CppSystem.Object
    {
        public int width, height;
        public Alloc alloc;

        public Image(int width, int height, Alloc alloc) { this.width = width; this.height = height; this.alloc = alloc; }
    }

    public class PartData : Il2CppSystem.Object
    {
        public Image image;
        public Rect rect;

        public PartData(Image image, Rect rect) { this.image = image; this.rect = rect; }
    }

    public class ColorData : Il2CppSystem.Object
    {
        public ColorData(Il2CppSystem.Object r, Il2CppSystem.Object g, Il2CppSystem.Object b, Il2CppSystem.Object a) { }
    }

    public class Visual : Il2CppSystem.Object
    {
        public int layer;
        public bool visible = true;
        public double alpha = 1;
        public PointData hostPos;
        public Container parent;

        public void removeFromParent() { parent?.children.Remove(this); parent = null; }
    }

    public class Container : Visual
    {
        public readonly List<Visual> children = new();

        public void addChild(Visual v) { v.removeFromParent(); children.Add(v); v.parent = this; }
    }

    public class Text : Visual
    {
        public string text;

        public Text(string text) { this.text = text; }
    }

    /// <summary>A rectangle of one colour; with no renderer it holds nothing but its place.</summary>
    public class Fill : Visual
    {
        public Fill(ColorData color, Il2CppSystem.Object width, Il2CppSystem.Object height) { }
    }

    public class Sprite : Visual
    {
        private PartData part;
        public double scaleX = 1, scaleY = 1;
        /// <summary>The drawn size: the part's size times the scale, as of the last refresh.</summary>
        public double width, height;

        public Sprite(PartData part) { imagePart = part; }

        /// <summary>Setting the part refreshes the drawn size.</summary>
        public PartData imagePart
        {
            get => part;
            set { part = value; width = value.rect.width * scaleX; height = value.rect.height * scaleY; }
        }

        /// <summary>With no renderer there are no tiles to build.</summary>
        public void buildTiles() { }
    }
}

namespace app.ent
{
    public class Ent : Il2CppSystem.Object
    {
        /// <summary>The id the next entity takes.</summary>
        public static uint nextGuid = 1;

        public uint guid = nextGuid++;
        public Ent parent;
        public app.vis.PointData pos = new(0, 0);
    }

    /// <summary>One of the host's (mouse or touch) pointers, in game coordinates.</summary>
    public class HostPointer : Il2CppSystem.Object
    {
        public int id;
        public bool down, fromTouch;
        public app.vis.PointData worldPos;

        public HostPointer(int id) { this.id = id; }
    }

    /// <summary>What the host hands the game each frame: pointers and keys (boxed booleans).</summary>
    public class HostState : Il2CppSystem.Object
    {
        public global::Array hostPointers = new(Input.POINTER_COUNT);
        public global::Array keyDowns = new(64);
    }

    /// <summary>A game pointer: where it is, whether it is down and what it holds.</summary>
    public class Pointer : Il2CppSystem.Object
    {
        public int id;
        public bool down;
        public app.vis.PointData pos = new(0, 0);
        public Ent capturingEnt;
        /// <summary>Where the captured entity sits relative to the pointer.</summary>
        public double grabX, grabY;

        public Pointer(int id) { this.id = id; }
    }

    public class Input : Il2CppSystem.Object
    {
        public static int POINTER_COUNT = 4;

        public app.vis.Rect limitRect;
        public app.Clock clock = new();
        public global::Array pointers = new(POINTER_COUNT);

        public Input(app.vis.Rect limitRect)
        {
            this.limitRect = limitRect;
            for (int i = 0; i < POINTER_COUNT; i++) pointers.__a[i] = new Pointer(i);
        }

        /// <summary>Takes the host's pointers, advances the clock, and lets a pointer that goes
        /// down over a desk item drag it until it goes up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void update(HostState hostState)
        {
            for (int i = 0; i < POINTER_COUNT; i++)
            {
                var p = pointers.__a[i]!.TryCast<Pointer>()!;
                var hp = i < hostState.hostPointers.length ? hostState.hostPointers.__a[i]?.TryCast<HostPointer>() : null;
                bool was = p.down;
                p.down = hp != null && hp.down;
                if (hp?.worldPos != null) { p.pos.x = hp.worldPos.x; p.pos.y = hp.worldPos.y; }
                if (p.down && !was) Capture(p);
                else if (p.down && p.capturingEnt != null) { p.capturingEnt.pos.x = p.pos.x + p.grabX; p.capturingEnt.pos.y = p.pos.y + p.grabY; }
                else if (!p.down && p.capturingEnt != null) Release(p);
            }
            clock.time += app.Clock.fixedFrameDelta > 0 ? app.Clock.fixedFrameDelta : UnityEngine.Time.unscaledDeltaTime;
        }

        private static void Capture(Pointer p)
        {
            var desk = play.day.booth.DeskItem.onDesk;
            // the topmost (last built) item under the pointer takes it
            for (int i = desk.Count - 1; i >= 0; i--)
            {
                var item = desk[i];
                if (item.dragging || (!item.multitouchEnabled && p.id != 0)) continue;
                var at = item.pos;
                if (p.pos.x < at.x || p.pos.y < at.y || p.pos.x >= at.x + item.w || p.pos.y >= at.y + item.h) continue;
                item.dragging = true;
                p.capturingEnt = item;
                p.grabX = item.pos.x - p.pos.x; p.grabY = item.pos.y - p.pos.y;
                return;
            }
        }

        private static void Release(Pointer p)
        {
            p.capturingEnt.TryCast<play.day.booth.DeskItem>()!.dragging = false;
            p.capturingEnt = null;
        }
    }

    public class DrawLayer : Il2CppSystem.Object
    {
        public global::Array visuals = new(0);
    }

    /// <summary>Collects the visuals one frame draws, by layer.</summary>
    public class Drawer : Il2CppSystem.Object
    {
        public readonly SortedDictionary<int, DrawLayer> layers = new();

        public DrawLayer getLayer(int n)
        {
            if (!layers.TryGetValue(n, out var l)) layers[n] = l = new DrawLayer();
            return l;
        }
    }
}
