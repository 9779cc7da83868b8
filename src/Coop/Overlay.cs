/*
 * Builds two player-coloured arrow cursors and a set of star sprites from character grids, and
 * while lockstep is active hides the system cursor and replaces the game's own cursor drawing with
 * both players' cursors. Init registers the injected component and creates a persistent object
 * whose LateUpdate keeps the cursor hidden. The CursorEnt.draw prefix builds the sprites on first
 * use, then draws the partner's cursor and then the local one. A stunned cursor shakes and has
 * three stars circling it.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using play;
using play.ui;
using app.vis;
using haxe.io;
using Sprite = app.vis.Sprite;
using Rect = app.vis.Rect;

namespace PapersCoop.Coop
{
    // Textures are built in code — nothing is copied from the game folder.
    public class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Channels are held in RGBA order; MakeImage writes them out as BGRA.
        /// </summary>
        public struct Px
        {
            public byte r, g, b, a;
            public Px(byte r_, byte g_, byte b_, byte a_) { r = r_; g = g_; b = b_; a = a_; }
        }

        /// <summary>
        /// A '#' becomes the edge colour, a '.' the fill colour, and any other character is
        /// transparent.
        /// </summary>
        static readonly string[] Arrow = {
            "#          ","##         ","#.#        ","#..#       ","#...#      ",
            "#....#     ","#.....#    ","#......#   ","#.......#  ","#........# ",
            "#.....#####","#..#..#    ","#.# #..#   ","##  #..#   ","#    #..#  ",
            "     #..#  ","      ##   "
        };
        static readonly string[] Star = { "  #  "," ### ","#####"," ### "," # # " };

        /// <summary>
        /// Indexed by player id, the same index Lockstep.Me uses: 0 on the host, 1 on the client.
        /// </summary>
        public static readonly Px[] PlayerColors = { new Px(115, 199, 255, 255), new Px(255, 168, 64, 255) };
        static readonly Px Outline = new Px(20, 20, 26, 255);
        static readonly Px StarColor = new Px(255, 236, 102, 255);

        /// <summary>
        /// Both arrays are null until EnsureSprites fills them. Arrows are indexed by player, and
        /// the stars come in groups of three per player.
        /// </summary>
        static Sprite[] arrows;
        static Sprite[] stars;

        public Overlay(IntPtr ptr) : base(ptr) {}

        public static void Init()
        {
            // The type is registered with Il2Cpp before AddComponent, which needs it.
            ClassInjector.RegisterTypeInIl2Cpp<Overlay>();
            var go = new GameObject("PapersCoopOverlay");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Overlay>();
        }

        // Keeps the system cursor hidden while lockstep is active.
        void LateUpdate()
        {
            if(Lockstep.Active) Cursor.visible = false;
        }

        static Image MakeImage(string[] rows, Px fill, Px edge)
        {
            // Width comes from the first row, so every row must be at least that long or indexing
            // throws.
            int w = rows[0].Length, h = rows.Length;
            var bgra = new byte[w * h * 4];
            for(int y = 0; y < h; y++)
                for(int x = 0; x < w; x++)
                {
                    var ch = rows[y][x];
                    var p = ch == '.' ? fill : ch == '#' ? edge : new Px(0, 0, 0, 0);
                    int i = (y * w + x) * 4;
                    bgra[i] = p.b; bgra[i + 1] = p.g; bgra[i + 2] = p.r; bgra[i + 3] = p.a; // BGRA32
                }
            return new Image(w, h, Alloc.EXISTING(Bytes.ofData(bgra)));
        }

        static Sprite MakeSprite(Image img)
        {
            return new Sprite(new PartData(img, new Rect(0, 0, img.width, img.height)));
        }

        static void EnsureSprites()
        {
            if(arrows != null) return;
            arrows = new[] { MakeSprite(MakeImage(Arrow, PlayerColors[0], Outline)),
                             MakeSprite(MakeImage(Arrow, PlayerColors[1], Outline)) };
            // Fill and edge share one colour, so the star is solid.
            var starImage = MakeImage(Star, StarColor, StarColor); // one image shared by six sprites
            stars = new Sprite[6];
            // Each player can show three stars at once, and each sprite holds only one position,
            // so six are needed.
            for(int i = 0; i < stars.Length; i++) stars[i] = MakeSprite(starImage);
        }

        static void Draw(app.ent.Drawer drawer, int layer, int i)
        {
            var b = Cursors.bodies[i];
            if(!b.init) return;
            // Unless stunned or recovering, the local cursor is drawn at the sampled local mouse
            // instead of the lockstep body position, so it shows no input delay.
            if(i == Lockstep.Me && b.stun <= 0 && b.recover <= 0)   // my cursor follows the local mouse
            { var l = Lockstep.LocalHand; b.x = l.x; b.y = l.y; }
            float t = UnityEngine.Time.realtimeSinceStartup;
            float dx = 0, dy = 0;
            if(b.stun > 0)
            {
                // For example, a stun of 0.5 gives an amplitude of 0.75 px, which rounds to an
                // offset of -1, 0 or 1. A stun of 1 or more gives 1.5 px.
                float amp = 1.5f * Mathf.Clamp01(b.stun); // decays over stun
                dx = Mathf.Round(Mathf.Sin(t * 37) * amp);
                dy = Mathf.Round(Mathf.Cos(t * 29) * amp);
            }
            Add(drawer, arrows[i], layer, Mathf.Round(b.x) + dx, Mathf.Round(b.y) + dy);
            if(b.stun > 0.05f)
                for(int j = 0; j < 3; j++)
                {
                    // 2.094 is about 2π/3, so the three stars sit evenly spaced while turning at 6
                    // rad/s.
                    float a = t * 6 + j * 2.094f;
                    // The orbit is an ellipse 8 px wide and 3 px tall, centred 3 px right of and 5
                    // px above the cursor.
                    Add(drawer, stars[i * 3 + j], layer, Mathf.Round(b.x + 3 + Mathf.Cos(a) * 8), Mathf.Round(b.y - 5 + Mathf.Sin(a) * 3));
                }
        }

        static void Add(app.ent.Drawer drawer, Sprite s, int layer, float x, float y)
        {
            s.layer = layer;
            s.visible = true;
            if(s.hostPos == null) s.hostPos = new PointData(x, y);
            else { s.hostPos.x = x; s.hostPos.y = y; }
            s.buildTiles();
            // The sprite is pushed onto the layer's visuals on every draw call.
            drawer.getLayer(layer).visuals.push(s);
        }

        // ---- Painters ---------------------------------------------------------

        // While lockstep is active, the game's cursor draw is replaced by both players' cursors.
        [HarmonyPatch(typeof(CursorEnt), nameof(CursorEnt.draw))]
        static class DrawCursors
        {
            static bool Prefix(CursorEnt __instance, app.ent.Drawer drawer)
            {
                if(!Lockstep.Active) return true; // normal play
                try
                {
                    EnsureSprites();
                    // Layer 1000 is used when the cursor entity has no sprite.
                    int layer = __instance.sprite != null ? __instance.sprite.layer : 1000;
                    int me = Lockstep.Me;
                    Draw(drawer, layer, 1 - me); // partner first → mine on top at overlap
                    Draw(drawer, layer, me);
                }
                catch(Exception ex) { Plugin.L.LogError("[Overlay] " + ex); }
                // The game's own cursor draw is skipped even when drawing failed.
                return false;
            }
        }
    }
}
