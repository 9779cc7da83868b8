/*
 * Tests lockstep, cursor knocks and the cursor overlay in the shared game. The lockstep tests
 * reach Lockstep's private static members by reflection, feed it hand-built input and hash packets
 * through OnInput and OnHash, and read Frame, Stalls, Delay and the desync counters. The cursor
 * tests step two bodies by hand, and the overlay test draws the game's cursor into a new Drawer.
 * Each test that starts lockstep stops it in a finally, so the next test finds the game as before.
 */
using System;
using System.Reflection;
using PapersCoop.Coop;
using PapersCoop.Net;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class LockstepTests
{
    /// <summary>
    /// Every member reached this way is a non-public static of Lockstep.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    private static object? Get(string field) => typeof(Lockstep).GetField(field, Private)!.GetValue(null);
    private static void Set(string field, object value) => typeof(Lockstep).GetField(field, Private)!.SetValue(null, value);
    private static void Call(string method, params object[] args) => typeof(Lockstep).GetMethod(method, Private)!.Invoke(null, args);

    /// <summary>The partner's input packet, as SendInputs writes it, with inputs for frames from..from+n-1.</summary>
    private static void Input(int frame, int need, int from, int n)
    {
        var w = new ByteWriter();
        // Fields follow SendInputs' order; only frame, need, from and n vary here, and each input
        // sits at (100, 100) with the button up.
        w.I32(frame); w.U16(0); w.I32(0); w.U8(10); w.I32(need); w.I32(from); w.U8(n);
        for (int i = 0; i < n; i++) { w.F32(100); w.F32(100); w.Bool(false); w.U64(0); }
        Call("OnInput", new PacketReader(w.ToArray(), 0, w.Length), false);
    }

    [Fact]
    public void AFrameWaitsForThePartnersInputAndAMismatchedHashCountsOneDesync()
    {
        Lockstep.Start();   // as the guest: no session runs here
        try
        {
            // With no partner input, more than three stalls show that the game is blocked.
            Assert.True(World.RunUntil(() => Lockstep.Stalls > 3, 3));
            Assert.Equal(Lockstep.Delay, Lockstep.Frame);   // the pre-filled frames ran, then it waits
            Assert.True(Lockstep.Waiting);

            // Inputs for the next 20 frames let it advance exactly 20 frames and then wait again.
            Input(10, 0, Lockstep.Frame, 20);
            int upTo = Lockstep.Frame + 20;
            Assert.True(World.RunUntil(() => Lockstep.Frame == upTo && Lockstep.Waiting, 3));

            var w = new ByteWriter();
            w.I32(0); w.U32(0xDEADBEEF);
            // The same hash for frame 0, sent twice, counts once, and frame 0 is kept as the first
            // desync.
            for (int i = 0; i < 2; i++) Call("OnHash", new PacketReader(w.ToArray(), 0, w.Length), false);
            Assert.Equal((1, 0), (Lockstep.Desyncs, Lockstep.FirstDesync));
        }
        finally { Lockstep.Stop(); }
    }

    [Fact]
    public void AReorderedInputPacketNeverMovesTheWatermarkBack()
    {
        Lockstep.Start();
        try
        {
            Input(100, 50, 0, 0);
            // The older packet arrives second and leaves the larger frame and need in place.
            Input(90, 30, 0, 0);
            Assert.Equal((100, 50), ((int)Get("theirFrame")!, (int)Get("theirNeed")!));
        }
        finally { Lockstep.Stop(); }
    }

    [Fact]
    public void TheDelayDeepensOnStallsShortensWhenCalmAndStaysAboveHalfTheRoundTrip()
    {
        Lockstep.Start();
        // Start then Stop resets the state; AdaptDelay is then called by hand on the fields set
        // here.
        Lockstep.Stop();
        typeof(Lockstep).GetProperty("Frame")!.SetValue(null, 100);
        Set("theirStalls", 5);
        Call("AdaptDelay");
        Assert.Equal(4, Lockstep.Delay);            // stalls in the warm-up are consumed, not acted on
        typeof(Lockstep).GetProperty("Frame")!.SetValue(null, 400);
        // theirStalls rises by one after the warm-up, so the delay goes from 4 to 5.
        Set("theirStalls", 6);
        Call("AdaptDelay");
        Assert.Equal(5, Lockstep.Delay);
        // A slack of 4 is comfortable: the first such report keeps 5 and the second lowers it to
        // 4.
        Set("theirSlack", 4);
        Call("AdaptDelay");
        Assert.Equal(5, Lockstep.Delay);
        Call("AdaptDelay");
        Assert.Equal(4, Lockstep.Delay);            // after two comfortable reports
        // With a 0.2 s round trip the floor is 7, above the delay of 4; the finally sets Rtt back
        // to 0 for the tests that follow.
        typeof(Session).GetProperty("Rtt")!.SetValue(null, 0.2f);
        try { Call("AdaptDelay"); }
        finally { typeof(Session).GetProperty("Rtt")!.SetValue(null, 0f); }
        Assert.Equal(7, Lockstep.Delay);            // ceil(0.1 s * 60) + 1
    }
}

[Collection("game")]
public class CursorTests
{
    /// <summary>
    /// One frame's input: a position and whether the button is down.
    /// </summary>
    private static Lockstep.In At(float x, float y, bool down = false) => new() { x = x, y = y, down = down };

    [Fact]
    public void AFastKnockStunsAndThrowsTheOtherCursorAndASlowPartingDoesNot()
    {
        Cursors.Reset();
        // The first Step places both bodies; b then moves 50 closer, which is no hit.
        Lockstep.In a = At(100, 100), b = At(200, 100);
        Cursors.Step(ref a, ref b, null);
        a = At(100, 100); b = At(150, 100);
        Cursors.Step(ref a, ref b, null);
        Assert.Equal(0, Cursors.Hits);
        // b jumps from 150 to 108, 8 pixels from a, which is a fast knock: body 0 is stunned
        // longer than body 1 and thrown left faster than 1000.
        a = At(100, 100); b = At(108, 100);
        Cursors.Step(ref a, ref b, null);
        Assert.Equal(1, Cursors.Hits);
        var hit = Cursors.bodies[0];
        Assert.True(hit.stun > Cursors.bodies[1].stun && hit.vx < -1000, "stun " + hit.stun + " vx " + hit.vx);
        // b now parts by one pixel a step, which adds no hit while body 0 keeps flying left.
        for (int i = 0; i < 5; i++) { a = At(100, 100); b = At(108 + i, 100); Cursors.Step(ref a, ref b, null); }
        Assert.True(Cursors.bodies[0].x < 80);     // thrown off
        Assert.Equal(1, Cursors.Hits);
    }

    [Fact]
    public void AHardKnockDropsTheHeldItemAndSlidesIt()
    {
        // Pointer 0 is down and captures an item that is already being dragged, so body 0 is
        // holding it when the knock comes.
        var item = new play.day.booth.DeskItem(90, 90, 20, 20, true) { dragging = true };
        var input = new app.ent.Input(new app.vis.Rect(0, 0, 570, 320));
        var p0 = input.pointers.__a[0]!.TryCast<app.ent.Pointer>()!;
        p0.down = true; p0.capturingEnt = item;
        Cursors.Reset();
        Lockstep.In a = At(100, 100, true), b = At(200, 100);
        Cursors.Step(ref a, ref b, input);
        a = At(100, 100, true); b = At(108, 100);
        Cursors.Step(ref a, ref b, input);
        Assert.False(a.down);                       // the grip is loosened
        Assert.True(Cursors.bodies[0].dropping);
        item.dragging = false;                      // the game lets go once the pointer is up
        double x = item.pos.x;
        // After the drop the item slides left by more than 20 pixels over 40 steps, and its y
        // stays at 90.
        for (int i = 0; i < 40; i++) { a = At(100, 100, true); b = At(300, 100); Cursors.Step(ref a, ref b, input); }
        Assert.True(item.pos.x < x - 20, "slid to " + item.pos.x);
        Assert.Equal(90, item.pos.y, 3);
        double stopped = item.pos.x;
        a = At(100, 100); b = At(300, 100);
        Cursors.Step(ref a, ref b, input);
        Assert.Equal(stopped, item.pos.x);          // the slide lasts 30 ticks
    }
}

[Collection("game")]
public class OverlayTests
{
    private static app.vis.Sprite[] Cursor(int layer)
    {
        var drawer = new app.ent.Drawer();
        World.Game.cursor.draw(drawer);
        var l = drawer.getLayer(layer).visuals;
        var all = new app.vis.Sprite[l.length];
        for (int i = 0; i < l.length; i++) all[i] = l.__a[i]!.TryCast<app.vis.Sprite>()!;
        return all;
    }

    [Fact]
    public void WhileLockstepRunsBothArrowsReplaceTheGamesCursorWithStarsWhileStunned()
    {
        // Before lockstep, the cursor's layer holds only the game's own sprite.
        int layer = World.Game.cursor.sprite.layer;
        Assert.Equal(new[] { World.Game.cursor.sprite }, Cursor(layer));
        Lockstep.Start();
        try
        {
            // Body 0 is stunned and body 1 is not, so stars are drawn only for one of them.
            Cursors.bodies[0] = new Cursors.Body { x = 50, y = 60, init = true, stun = 1 };
            Cursors.bodies[1] = new Cursors.Body { x = 200, y = 100, init = true };
            var drawn = Cursor(layer);
            Assert.Equal(5, drawn.Length);           // the stunned partner's arrow and stars, then mine on top
            Assert.DoesNotContain(World.Game.cursor.sprite, drawn);
            // With 4 bytes a pixel and rows 11 pixels wide, row 2, column 1 starts at byte 92; the
            // bytes are laid out blue, green, red, alpha.
            int fill = (2 * 11 + 1) * 4;             // row 2, column 1 of the arrow is fill
            foreach (var (sprite, c) in new[] { (drawn[0], Overlay.PlayerColors[0]), (drawn[4], Overlay.PlayerColors[1]) })
                Assert.Equal(new[] { c.b, c.g, c.r, c.a }, sprite.imagePart.image.alloc.bytes.b[fill..(fill + 4)]);
            // A short run lets lockstep hide the system cursor, and Stop shows it again.
            World.Run(0.05);
            Assert.False(UnityEngine.Cursor.visible);
        }
        finally { Lockstep.Stop(); }
        Assert.True(UnityEngine.Cursor.visible);
    }
}
