using System;
using System.Runtime.InteropServices;
using app.ent;
using app.vis;
using HarmonyLib;
using play.screen;
using UnityEngine;
using PapersCoop.Coop;
using Sprite = app.vis.Sprite;
using Input = UnityEngine.Input;

namespace PapersCoop.UI;

// Startup splash: an animated logo spins up and settles in the centre, then the title,
// the subtitle and the url appear. It runs on the game's own screen: every frame, after
// the flash screen has drawn, a fullscreen dark fill covers it and the splash visuals go
// on top. Sound goes through winmm PlaySound from an embedded wav. A key or a click skips
// to the fade-out.
internal static class Splash
{
    /// <summary>
    /// Total length in seconds. The last 0.5 s is the fade-out, and a skip jumps straight to it.
    /// </summary>
    private const float Dur = 3.2f;
    /// <summary>
    /// When the splash started. The first frame (nothing loaded yet) loads the resources, starts the
    /// sound and starts the clock; a skip may move it below 0.
    /// </summary>
    private static float start = -1f;
    private static app.vis.Image logo, title, sub, url;
    private static PartData[] logoFrames;
    private static Sprite logoSprite, titleSprite, subSprite, urlSprite;
    private static Fill bg;
    private static readonly Fill[] covers = new Fill[4];
    private static byte[] wav;
    /// <summary>
    /// Keeps wav in place for the whole run, since the async sound reads it after PlaySound returns.
    /// </summary>
    private static GCHandle wavPin;
    /// <summary>
    /// Set once any frame throws. The splash then stays off for the rest of the run.
    /// </summary>
    private static bool failed;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(IntPtr data, IntPtr module, uint flags);
    /// <summary>
    /// Play from the byte array in memory, return at once, and play no default sound if this one
    /// cannot be played.
    /// </summary>
    private const uint SND_ASYNC = 0x0001, SND_MEMORY = 0x0004, SND_NODEFAULT = 0x0002;

    public static bool Done { get; private set; }

    private static void Load()
    {
        logo = ImageOf(Png.Decode(Res("splash.logo.png")));
        title = ImageOf(Png.Decode(Res("splash.title.png")));
        sub = ImageOf(Png.Decode(Res("splash.sub.png")));
        url = ImageOf(Png.Decode(Res("splash.url.png")));
        // the logo sheet is 5x5 equal cells
        int cw = logo.width / 5, ch = logo.height / 5;
        logoFrames = new PartData[25];
        for (int i = 0; i < 25; i++)
            logoFrames[i] = new PartData(logo, new app.vis.Rect(i % 5 * cw, i / 5 * ch,
                cw, ch));
        logoSprite = new Sprite(logoFrames[0]);
        titleSprite = new Sprite(new PartData(title, new app.vis.Rect(0, 0,
            title.width, title.height)));
        subSprite = new Sprite(new PartData(sub, new app.vis.Rect(0, 0,
            sub.width, sub.height)));
        urlSprite = new Sprite(new PartData(url, new app.vis.Rect(0, 0,
            url.width, url.height)));
        wav = Res("splash.splash.wav");
    }

    private static byte[] Res(string name)
    {
        using var s = typeof(Splash).Assembly.GetManifestResourceStream(name)
            ?? throw new Exception("missing resource " + name);
        using var ms = new System.IO.MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static app.vis.Image ImageOf(Png.Pixels p)
    {
        // the game's images keep R and B swapped, so swap them here as well
        byte[] px = p.rgba;
        for (int i = 0; i < px.Length; i += 4)
        {
            // Swaps bytes 0 and 2 of each 4-byte pixel; alpha stays at byte 3.
            byte t = px[i]; px[i] = px[i + 2]; px[i + 2] = t;
        }
        return new app.vis.Image(p.w, p.h, app.vis.Alloc.EXISTING(haxe.io.Bytes.ofData(px)));
    }

    // the colour and size arguments are Il2CppSystem.Object, so doubles need boxing
    private static Il2CppSystem.Object D(double v)
    {
        var b = new Il2CppSystem.Double();
        b.m_value = v;
        return b.BoxIl2CppObject();
    }

    private static void Frame(ScreenFlash flash, Drawer drawer)
    {
        float now = Time.realtimeSinceStartup;
        if (wav == null)
        {
            Load();
            start = now;
            wavPin = GCHandle.Alloc(wav, GCHandleType.Pinned);
            // A failing sound call is only logged, and the splash goes on silently.
            try { PlaySound(wavPin.AddrOfPinnedObject(), IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT); }
            catch (Exception ex) { Plugin.L.LogWarning("[Splash] sound: " + ex.Message); }
        }
        float t = now - start;
        // A skip is taken only before the fade-out. Moving start back puts t at Dur - 0.5, so the
        // 0.5 s fade-out still plays in full.
        if (t < Dur - 0.5f && (Input.anyKeyDown || Input.GetMouseButtonDown(0)))
        { start = now - (Dur - 0.5f); t = Dur - 0.5f; }
        if (t >= Dur)
        {
            Done = true;
            return;
        }
        // laid out for 1920x1080, scaled to fit the game's size and centred vertically;
        // drawn onto the game's layers above the flash screen's fade fill
        float W = Lockstep.GameWidth, H = Lockstep.GameHeight;
        // Fits 1920x1080 inside the game size, e.g. 1280x1024 gives sc = min(0.667, 0.948) = 0.667
        // and oy = (1024 - 720) / 2 = 152.
        float sc = Math.Min(W / 1920f, H / 1080f), oy = (H - 1080f * sc) * 0.5f;
        // fade runs from 1 to 0 over the last 0.5 s; fadeIn runs from 0 to 1 over the first 0.35
        // s.
        float fade = t > Dur - 0.5f ? Math.Max(0f, (Dur - t) / 0.5f) : 1f;
        float fadeIn = Math.Min(1f, t / 0.35f);
        // Logo and text go on layer + 1 and the fade-in cover on layer + 2, all above the flash
        // screen's fade fill.
        int layer = (flash.fadeFill != null ? flash.fadeFill.layer : 10000) + 50;
        if (bg == null)
            bg = new Fill(new ColorData(D(0.0823529411764706), D(0.0666666666666667), D(0.117647058823529), D(1)),
                D(W + 4f), D(H + 4f));
        bg.alpha = fade;
        Add(drawer, bg, layer, -2f, -2f);
        // During the fade-out only the background is drawn, so logo and text vanish at once while
        // the dark fill fades.
        if (t > Dur - 0.5f)
            return;
        // the logo cycles through its 25 frames while it grows in
        int frame = (int)(t / (1f / 25f)) % 25;
        // Cubic ease-out over the first 0.5 s: the logo grows from 30% to 100% of 360 px at
        // 1920x1080 scale.
        float e = 1f - (float)Math.Pow(1f - Math.Min(1f, t / 0.5f), 3);
        float sz = 360f * sc * (0.3f + 0.7f * e);
        logoSprite.imagePart = logoFrames[frame];
        // The scale is the drawn size over the width of one cell.
        Scaled(drawer, logoSprite, layer + 1, W * 0.5f - sz * 0.5f, oy + 430f * sc - sz * 0.5f, sz / (logo.width / 5f));
        // the title wipes in from 0.45 s, then the sub line and the url appear
        int show = (int)Math.Max(0f, (t - 0.45f) / 0.06f);
        if (show > 0)
        {
            float ts = Math.Min(1f, show / 10f);
            // wipe-reveal: only the visible portion of the picture
            titleSprite.imagePart = new PartData(title, new app.vis.Rect(0, 0,
                Math.Max(1, (int)(title.width * ts)), title.height));
            Scaled(drawer, titleSprite, layer + 1, W * 0.5f - title.width * sc * 0.5f, oy + 640f * sc, sc);
        }
        if (t > 1.2f)
            Scaled(drawer, subSprite, layer + 1, W * 0.5f - sub.width * sc * 0.5f, oy + 800f * sc, sc);
        if (t > 1.5f)
            Scaled(drawer, urlSprite, layer + 1, W * 0.5f - url.width * sc * 0.5f, oy + 890f * sc, sc);
        // fade the splash in from under a dark cover drawn above it
        if (fadeIn < 1f)
        {
            if (covers[0] == null)
                covers[0] = new Fill(new ColorData(D(0.0823529411764706), D(0.0666666666666667), D(0.117647058823529), D(1)),
                    D(W + 4f), D(H + 4f));
            // The cover starts opaque and clears as fadeIn reaches 1. From 0.35 s it is no longer
            // drawn.
            covers[0].alpha = 1f - fadeIn;
            Add(drawer, covers[0], layer + 2, -2f, -2f);
        }
    }

    // re-assigning the image part refreshes the sprite after its scale changes
    private static void Scaled(Drawer drawer, Sprite sp, int layer, float x, float y, float scale)
    {
        // The refresh runs only when the scale changes, so a steady scale adds no work per frame.
        if (sp.scaleX != scale || sp.scaleY != scale)
        {
            sp.scaleX = scale;
            sp.scaleY = scale;
            sp.imagePart = sp.imagePart;
        }
        Add(drawer, sp, layer, x, y);
    }

    private static void Add(Drawer drawer, Visual v, int layer, float x, float y)
    {
        v.layer = layer;
        v.visible = true;
        // The position object is made once, then updated in place every frame.
        if (v.hostPos == null)
            v.hostPos = new PointData(x, y);
        else
        {
            v.hostPos.x = x;
            v.hostPos.y = y;
        }
        var spr = v.TryCast<Sprite>();
        if (spr != null)
            spr.buildTiles();
        drawer.getLayer(layer).visuals.push(v);
    }

    [HarmonyPatch(typeof(ScreenFlash), nameof(ScreenFlash.draw))]
    private static class Draw
    {
        // postfix, so the splash is drawn after the flash screen
        private static void Postfix(ScreenFlash __instance, Drawer drawer)
        {
            // Once Done or failed is set, the flash screen draws as it would without the splash.
            if (Done || failed)
                return;
            try
            {
                Frame(__instance, drawer);
            }
            catch (Exception e)
            {
                // Any exception ends the splash for good and is logged, so a broken splash never
                // holds up the game's screen.
                failed = true;
                Done = true;
                Plugin.L.LogError("[Splash] " + e);
            }
        }
    }
}

// PNG decode for the splash - 8-bit RGB or RGBA, not interlaced, filters 0..4.
internal static class Png
{
    public struct Pixels { public int w, h; public byte[] rgba; }

    public static Pixels Decode(byte[] d)
    {
        int p = 8, w = 0, h = 0, colourType = 0;
        var z = new System.IO.MemoryStream();
        while (p + 8 <= d.Length)
        {
            // Chunk lengths are big-endian; the bytes are reversed into the order BitConverter
            // reads here. Each chunk is length, type, data and a 4-byte CRC, hence 12 + len below.
            int len = BitConverter.ToInt32(new[] { d[p + 3], d[p + 2], d[p + 1], d[p] }, 0);
            string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
            int dp = p + 8;
            switch (type)
            {
                case "IHDR":
                    w = BitConverter.ToInt32(new[] { d[dp + 3], d[dp + 2], d[dp + 1], d[dp] }, 0);
                    h = BitConverter.ToInt32(new[] { d[dp + 7], d[dp + 6], d[dp + 5], d[dp + 4] }, 0);
                    // Bit depth (byte 8) must be 8 and interlace (byte 12) must be 0.
                    if (d[dp + 8] != 8 || d[dp + 12] != 0) throw new Exception("unsupported png");
                    // Byte 9 is the colour type; 6 means RGBA and 2 means RGB.
                    colourType = d[dp + 9];
                    break;
                case "IDAT":
                    // Image data may be split over several IDAT chunks. They are joined into one
                    // zlib stream.
                    z.Write(d, dp, len);
                    break;
                case "IEND":
                    // Ends the loop after IEND.
                    p = d.Length;
                    break;
            }
            p += 12 + len;
        }
        int bpp = colourType == 6 ? 4 : colourType == 2 ? 3 : throw new Exception("png colour type " + colourType);
        // DeflateStream reads raw deflate, so the 2-byte zlib header is skipped first.
        z.Position = 2; // skip the zlib header word
        byte[] raw;
        using (var inflate = new System.IO.Compression.DeflateStream(z, System.IO.Compression.CompressionMode.Decompress))
        using (var outMs = new System.IO.MemoryStream())
        {
            inflate.CopyTo(outMs);
            raw = outMs.ToArray();
        }
        int stride = w * bpp;
        var row = new byte[stride];
        var prev = new byte[stride];
        var outPx = new byte[w * h * 4];
        int o = 0;
        for (int y = 0; y < h; y++)
        {
            // Each row is one filter byte followed by stride bytes.
            int f = raw[o++];
            Buffer.BlockCopy(raw, o, row, 0, stride);
            o += stride;
            for (int x = 0; x < stride; x++)
            {
                // Left and up-left count as 0 for the first pixel of a row. prev is all zeros for
                // the first row.
                int left = x < bpp ? 0 : row[x - bpp];
                int up = prev[x];
                int ul = x < bpp ? 0 : prev[x - bpp];
                switch (f)
                {
                    // The byte additions wrap mod 256.
                    case 1: row[x] += (byte)left; break;
                    case 2: row[x] += (byte)up; break;
                    case 3: row[x] += (byte)((left + up) / 2); break;
                    case 4:
                        // Paeth: picks whichever of left, up and up-left is nearest to left + up -
                        // ul, with ties in that order.
                        int pa = left + up - ul, da = Math.Abs(pa - left), db = Math.Abs(pa - up), dc = Math.Abs(pa - ul);
                        row[x] += (byte)(da <= db && da <= dc ? left : db <= dc ? up : ul);
                        break;
                }
            }
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4, s = x * bpp;
                outPx[i] = row[s];
                outPx[i + 1] = row[s + 1];
                outPx[i + 2] = row[s + 2];
                // RGB rows get full alpha.
                outPx[i + 3] = bpp == 4 ? row[s + 3] : (byte)255;
            }
            (prev, row) = (row, prev);
        }
        return new Pixels { w = w, h = h, rgba = outPx };
    }
}
