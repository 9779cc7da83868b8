/*
 * Drives the shared in-process game through its command files and checks the dev commands: their
 * order, skipped comments and blank lines, unknown or failing lines, a wait that holds later lines
 * back, the Dev switch, and the p, poff and plog pointer commands.
 */
using System.IO;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class DevTests
{
    private static app.ent.Pointer Pointer(int i) => World.Host.input.pointers.__a[i]!.TryCast<app.ent.Pointer>()!;

    [Fact]
    public void CommandFilesRunInOrderSkipCommentsWaitAndSurviveBadLines()
    {
        // The shared file is written first, yet its line must wait until the 0.6 s wait in the
        // later command list has passed.
        File.WriteAllLines(Path.Combine(World.Folder, "BepInEx", "paperscoop_cmd.txt"), new[] { "log shared" });
        int mark = World.Mark();
        string log = World.Commands("# a comment", "", "log first", "bogus", "wander", "log after", "wait 0.6");
        Assert.True(log.IndexOf("[cmd] log first") < log.IndexOf("[cmd] log after"));
        Assert.DoesNotContain("# a comment", log);
        Assert.Contains("unknown command bogus", log);
        // "wander" without its argument throws, the error is logged, and the lines after it still
        // run.
        Assert.Contains("[Error  :Papers Please Coop] wander: System.IndexOutOfRangeException", log);
        // 0.4 s is still inside the 0.6 s wait.
        World.Run(0.4);
        Assert.DoesNotContain("[cmd] log shared", World.Log(mark));   // held by the wait
        Assert.True(World.RunUntil(() => World.Log(mark).Contains("[cmd] log shared"), 2));

        // With Dev off the file is left unread, so the test deletes it itself; the finally turns
        // Dev back on for the other tests in the collection.
        Plugin.CfgDev.Value = false;
        try
        {
            string path = Path.Combine(World.Folder, "BepInEx", "paperscoop_cmd.txt");
            File.WriteAllLines(path, new[] { "log off" });
            World.Run(0.5);
            Assert.True(File.Exists(path));
            File.Delete(path);
        }
        finally { Plugin.CfgDev.Value = true; }
    }

    [Fact]
    public void AnItemBuiltWithoutMultitouchIsDraggedByPointerOne()
    {
        // Pointer 1 presses at (210, 205) and moves to (250, 225), a move of (40, 20) that takes
        // the item from (200, 200) to (240, 220); the last line lifts the pointer and ends the
        // drag.
        var item = new play.day.booth.DeskItem(200, 200, 40, 40, false);
        World.Commands("p 1 210 205 down", "wait 0.1", "p 1 250 225 down", "wait 0.1", "p 1 250 225");
        Assert.Equal((240.0, 220.0), (item.pos.x, item.pos.y));
        Assert.False(item.dragging);
    }

    [Fact]
    public void PHoldsAHostPointerPoffReleasesItAndPlogLogsThem()
    {
        // On the 1140 by 640 screen, with y counted from the bottom, (300, 340) halves to (150,
        // 150) in the game's 570 by 320 view.
        UnityEngine.Input.mousePosition = new UnityEngine.Vector3(300, 340, 0);   // (150, 150) in the game
        World.Commands("p 0 100 50 down");
        Assert.Equal((100.0, 50.0, true), (Pointer(0).pos.x, Pointer(0).pos.y, Pointer(0).down));
        // Once released, pointer 0 follows the mouse again and is up.
        World.Commands("poff 0");
        Assert.Equal((150.0, 150.0, false), (Pointer(0).pos.x, Pointer(0).pos.y, Pointer(0).down));

        int mark = World.Mark();
        World.Commands("plog");
        // plog writes its line over time, so the test polls for it; after "plog off", 1.2 s passes
        // with none.
        Assert.True(World.RunUntil(() => World.Log(mark).Contains("[Pointers] keys=64 count=4 game=4 host=4: #0^(150,150)"), 2));
        World.Commands("plog off");
        mark = World.Mark();
        World.Run(1.2);
        Assert.DoesNotContain("[Pointers]", World.Log(mark));
    }
}
