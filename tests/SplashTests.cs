/*
 * Checks the start-up splash drawn over the flash screen. Fresh resets the splash's static state
 * through reflection, so each test starts as at launch. Draw renders the flash screen into a new
 * drawer, and On lists what one of its layers holds. The splash draws upward from the fade fill's
 * layer plus 50: first a dark fill, then the logo and title, then a fade-in cover.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using PapersCoop.UI;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class SplashTests
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    private static void Set(string field, object? value)
        => typeof(Splash).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    /// <summary>A fresh splash on a fresh flash screen, as at start-up.</summary>
    private static play.screen.ScreenFlash Fresh()
    {
        Set("wav", null); Set("failed", false);
        typeof(Splash).GetProperty("Done")!.SetValue(null, false);
        var flash = new play.screen.ScreenFlash(World.Game);
        World.Game.gameScreen = flash;
        return flash;
    }

    private static app.ent.Drawer Draw(play.screen.ScreenFlash flash)
    {
        var d = new app.ent.Drawer();
        flash.draw(d);
        return d;
    }

    private static app.vis.Visual[] On(app.ent.Drawer d, int layer)
        => d.layers.TryGetValue(layer, out var l) ? Enumerable.Range(0, l.visuals.length).Select(i => l.visuals.__a[i]!.TryCast<app.vis.Visual>()!).ToArray() : System.Array.Empty<app.vis.Visual>();

    [Fact]
    public void TheSplashDrawsItsFramesInTurnSkipsOnAKeyAndEnds()
    {
        string wav = Path.Combine(World.Folder, "splash-sound.wav");
        // The variable names the file the splash's sound is written to; the test later compares
        // that file byte for byte with the splash's own wav.
        setenv("WINMM_STUB_FILE", wav, 1);
        var flash = Fresh();
        int top = flash.fadeFill.layer + 50;

        var first = Draw(flash);
        Assert.IsType<app.vis.Fill>(On(first, top).Single());            // the dark fill over the flash screen
        var logo = Assert.IsType<app.vis.Sprite>(On(first, top + 1).Single());
        var firstCell = logo.imagePart;
        Assert.Equal(50, firstCell.rect.width);                          // one cell of the 5x5 sheet
        Assert.Single(On(first, top + 2));                               // the fade-in cover
        Assert.Equal(File.ReadAllBytes("../../../../src/UI/splash/splash.wav"), File.ReadAllBytes(wav));

        // Timing rests on wall-clock sleeps: 600 ms takes the splash past the fade-in, and 500 ms
        // more lets the title wipe reach its full width of 600.
        Thread.Sleep(600);
        var wipe = Draw(flash);
        Assert.NotSame(firstCell, logo.imagePart);                       // the logo moved on a frame
        Assert.Empty(On(wipe, top + 2));
        var title = On(wipe, top + 1).OfType<app.vis.Sprite>().Single(s => s != logo);
        Assert.InRange(title.imagePart.rect.width, 1, 599);              // the title is wiping in
        Thread.Sleep(500);
        Draw(flash);
        Assert.Equal(600, title.imagePart.rect.width);

        // The key press is seen by the draw that runs while anyKeyDown is set; the next draw
        // already shows the fade-out, with the fill alone.
        UnityEngine.Input.anyKeyDown = true;
        Draw(flash);
        UnityEngine.Input.anyKeyDown = false;
        Thread.Sleep(20);
        var skipped = Draw(flash);
        Assert.Single(On(skipped, top));                                 // fade-out: the fill alone
        Assert.Empty(On(skipped, top + 1));
        Assert.False(Splash.Done);
        Thread.Sleep(600);
        Draw(flash);
        Assert.True(Splash.Done);
        Assert.DoesNotContain(Draw(flash).layers.Keys, k => k > flash.fadeFill.layer);
    }

    [Fact]
    public void AFailingFrameEndsTheSplashForGoodAndTheFlashScreenDrawsOn()
    {
        var flash = Fresh();
        Draw(flash);
        // Removing the logo frames makes the next draw throw. The splash logs the exception and
        // marks itself done, and from then on only the flash screen's own fill is drawn.
        Set("logoFrames", null);
        int mark = World.Mark();
        Draw(flash);
        Assert.True(Splash.Done);
        Assert.Contains("[Splash] System.NullReferenceException", World.Log(mark));
        var after = Draw(flash);
        Assert.Equal(new[] { flash.fadeFill.layer }, after.layers.Keys);
        Assert.Same(flash.fadeFill, On(after, flash.fadeFill.layer).Single());
    }
}
