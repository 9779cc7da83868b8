/*
 * Runs two example games as separate processes with the same network config, makes one host and
 * the other join, and follows the co-op path through their logs. The host sends a seed and its
 * save files, both rebuild and start lockstep, their hashes keep agreeing, a scheduled screenshot
 * lands on its frame, and the guest's leaving stops the host's session.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PapersCoop.Tests;

[Collection("game")]
public class CoopTests
{
    [Fact]
    public void TwoGamesHostJoinPlayOnTheHostsSaveAndStepInLockstep()
    {
        const string net = "[Network]\nUdpPort = 27231\nJoinAddress = 127.0.0.1\n";
        // The host's save "7" is what both games show as day=7 while they play in lockstep, and
        // the guest's own save "2" is what it shows after leaving.
        using var host = new GameProcess("host", net, ("save", "7"), ("other", "x"));
        using var guest = new GameProcess("guest", net, ("save", "2"));
        host.Commands("host");
        host.WaitFor("[Net] waiting for a player (UDP 27231)");
        guest.Commands("join");
        // WaitFor returns the log from the match on, so the regex reads the seed from the host's
        // announcement, which the guest must then report unchanged.
        string seed = Regex.Match(host.WaitFor("[Sync] sent seed"), @"sent seed (\d+) and 2 save files").Groups[1].Value;
        guest.WaitFor("[Lockstep] started");
        host.WaitFor("[Lockstep] started");
        Assert.Contains("[Sync] got seed " + seed + " and 2 save files", guest.Log);
        Assert.Contains("[Sync] game rebuilt, seed " + seed, host.Log);
        Assert.Contains("[Net] joined ", guest.Log);

        // hashes are compared every 60 frames; after several the two games still agree
        guest.Commands("wander 3", "wait 4", "status");
        string shot = Path.Combine(host.Folder, "at.png");
        // "frame" logs the host's current frame and "shotat +60" books a screenshot 60 frames
        // later, which is checked against that frame plus 60.
        host.Commands("wait 4", "status", "frame", "shotat +60 " + shot);
        foreach (var game in new[] { host, guest })
        {
            var status = Regex.Match(game.WaitFor("[status]"), @"frame (\d+) stalls \d+ desyncs (\d+) hash=\w+ screen=\w+ day=(\d+)");
            // More than 180 frames at one comparison per 60 frames means at least three hash
            // checks have passed.
            Assert.True(int.Parse(status.Groups[1].Value) > 180, status.Value);
            Assert.Equal(("0", "7"), (status.Groups[2].Value, status.Groups[3].Value));
        }
        int frame = int.Parse(Regex.Match(host.WaitFor("[frame]"), @"\[frame\] (\d+)").Groups[1].Value);
        Assert.Contains("[Lockstep] shot at frame " + (frame + 60), host.WaitFor("[Lockstep] shot at"));
        Assert.True(File.Exists(shot));
        // Playing on the host's saves leaves the guest's own save file as it was.
        Assert.Equal("2", File.ReadAllText(Path.Combine(guest.Folder, "saves", "save.sav")));

        guest.Commands("stop", "wait 0.5", "status");
        host.WaitFor("[Net] stopped: the partner left");
        // Once stopped, the guest is off, not connected, and back on its own day 2.
        Assert.Matches(@"\[status\] Off connected=False 'user' .* day=2 ", guest.WaitFor("[status] Off"));
    }
}
