/*
 * Drives the title screen's co-op menu through the example program. NewTitle puts a fresh title
 * screen in place, and Shown reads back the visible buttons as lines of id, text and a disabled
 * mark. Click sends a click command and lets frames run before reading the buttons again. The
 * tests share one booted game, so each test leaves the menu on the title page.
 */
using System.Text;
using PapersCoop.Example;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class MenuTests
{
    /// <summary>A new title screen, as the flash screen builds it when it ends.</summary>
    private static play.screen.TitleScreen NewTitle()
    {
        World.Run(0.05);
        var title = new play.screen.TitleScreen(World.Game);
        World.Game.gameScreen = title;
        return title;
    }

    private static string Shown()
    {
        var list = new StringBuilder();
        Program.Shown(null, list);
        return list.ToString();
    }

    private static string Click(string id)
    {
        // A command that is not taken fails the test at once, instead of letting it read a listing
        // that has not changed.
        Assert.True(Program.Play("click " + id));
        World.Run(0.1);
        return Shown();
    }

    [Fact]
    public void ANewTitleShowsTheCoopEntryAndTheCreditLine()
    {
        var title = NewTitle();
        Assert.Equal("CO-OP", title.menu.getButton("coop").text.text);
        var credit = Program.Shown("coop:credit")!;
        Assert.Equal("PeldeRia co-op mods - pelderia.me", credit.text.text);
        Assert.False(credit.enabled);
        Assert.Equal(8, credit.pos.x);
    }

    [Fact]
    public void CoopOpensTheMainPageBackClosesItAndStockClicksReachTheGame()
    {
        NewTitle();
        string main = Click("coop");
        Assert.Contains("coop:label  STEAM IS NOT AVAILABLE  (disabled)", main);
        Assert.Contains("coop:hostudp  HOST BY IP (27111)", main);
        Assert.Contains("coop:joinudp  JOIN BY IP: 127.0.0.1", main);
        Assert.DoesNotContain("story", main);

        string back = Click("coop:back");
        Assert.Contains("story  STORY", back);
        Assert.Contains("coop  CO-OP", back);
        Assert.DoesNotContain("coop:hostudp", back);

        // An empty join address drops the join entry from the co-op page; the finally restores the
        // address and goes back, so later tests find the title page.
        Plugin.CfgJoinAddress.Value = "";
        try { Assert.DoesNotContain("coop:joinudp", Click("coop")); }
        finally { Plugin.CfgJoinAddress.Value = "127.0.0.1"; Click("coop:back"); }

        int mark = World.Mark();
        Click("story");
        Assert.Contains("[Game] menu click story", World.Log(mark));
    }
}
