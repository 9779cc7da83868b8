/*
 * Checks the plug-in as loaded into the shared game: the config values from its file, the patching
 * of every method named by a HarmonyPatch attribute, a patched game method's changed result, and a
 * working command file.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class LoadTests
{
    [Fact]
    public void LoadReadsTheConfigRegistersTheCommandsAndPatchesTheGame()
    {
        Assert.True(Plugin.CfgDev.Value);
        Assert.Equal(27111, Plugin.CfgUdpPort.Value);
        Assert.Equal("127.0.0.1", Plugin.CfgJoinAddress.Value);

        var patched = Harmony.GetAllPatchedMethods().ToList();
        var patches = typeof(Plugin).Assembly.GetTypes().Select(t => t.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).ToList();
        // Twelve classes carry the attribute, and each one's target must be patched.
        Assert.Equal(12, patches.Count);
        foreach (var p in patches)
            Assert.Contains(AccessTools.Method(p!.info.declaringType, p.info.methodName), patched);
        // a patched game method now runs its patch: the story owns no upgrade, yet multitouch is on
        Assert.True(new play.StoryState().hasUpgrade(play.Upgrade.BOOTH_MULTITOUCH));

        Assert.Contains("[cmd] log loaded", World.Commands("log loaded"));
    }
}
