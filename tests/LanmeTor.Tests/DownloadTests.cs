using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace LanmeTor.Tests;

public class DownloadTests {
    /// <summary>
    /// This is the pack path that the servers serve for version=3, which every test below passes.
    /// </summary>
    private const string Zip = "/cdn/Resources/Windows/Pack/SWPack/3/sw_game.zip";
    private static readonly string Publish = Path.Combine("swwmhy_Data", "StreamingAssets", "Windows", "publish.txt");

    [Fact]
    public void FirstRunSignsInDownloadsUnpacksAndStartsTheGameWithTheUserId() {
        using var standIn = new StandIn("userId=u1", "version=3");
        string folder = StandIn.Launch();
        Assert.Equal("u1", StandIn.GameArguments(Path.Combine(folder, "xx")));
        Assert.Equal("{\"appVersion\":\"3\"}", File.ReadAllText(Path.Combine(folder, "xx", Publish)));
        // The partial download lives at xx_swgame.zip, as the resume test shows, and it must be
        // removed once unpacked.
        Assert.False(File.Exists(Path.Combine(folder, "xx_swgame.zip")));
        Assert.Contains("GET " + Zip, standIn.Requests);
    }

    [Fact]
    public void UpToDatePackStartsAtOnceAfterTheUnpackedTmpIsMovedOver() {
        using var standIn = new StandIn("userId=u2", "version=3");
        // Here publish.txt says 4 against the served 3, which counts as up to date. xx_tmp
        // replaces xx as a whole, so old.txt goes and no zip is requested.
        string folder = StandIn.Launch(run => {
            Directory.CreateDirectory(Path.Combine(run, "xx"));
            File.WriteAllText(Path.Combine(run, "xx", "old.txt"), "");
            Directory.CreateDirectory(Path.Combine(run, "xx_tmp", Path.GetDirectoryName(Publish)));
            File.WriteAllText(Path.Combine(run, "xx_tmp", Publish), "{\"appVersion\":\"4\"}");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "swwmhy.exe"), Path.Combine(run, "xx_tmp", "swwmhy.exe"));
        });
        Assert.Equal("u2", StandIn.GameArguments(Path.Combine(folder, "xx")));
        Assert.False(Directory.Exists(Path.Combine(folder, "xx_tmp")));
        Assert.False(File.Exists(Path.Combine(folder, "xx", "old.txt")));
        Assert.DoesNotContain(standIn.Requests, request => request.Contains("sw_game.zip"));
    }

    [Fact]
    public void PartialZipIsResumedFromWhereItStopped() {
        using var standIn = new StandIn("userId=u3", "version=3");
        // Port 8913 is the CDN of servers on the default 8911. The first 1000 bytes of this pack
        // seed the partial file.
        byte[] pack = new WebClient().DownloadData("http://127.0.0.1:8913" + Zip);
        string folder = StandIn.Launch(run => File.WriteAllBytes(Path.Combine(run, "xx_swgame.zip"), pack.Take(1000).ToArray()));
        Assert.Equal("u3", StandIn.GameArguments(Path.Combine(folder, "xx")));
        Assert.Contains($"GET {Zip} bytes=1000-", standIn.Requests);
    }

    [Fact]
    public void FailedDownloadIsToldAndTheLauncherExitsWithoutUnpacking() {
        using var standIn = new StandIn("userId=u5", "version=3", "packStatus=500");
        // The failing pack makes the launcher show a message box, and ConfirmMessage clicks OK so
        // that the launcher can exit.
        string folder = StandIn.Launch(running: StandIn.ConfirmMessage);
        Assert.Contains("GET " + Zip, standIn.Requests);
        Assert.False(Directory.Exists(Path.Combine(folder, "xx")));
    }

    [Fact]
    public void LocationInConfigMovesDownloadUnpackAndStart() {
        using var standIn = new StandIn("userId=u4", "version=3");
        string elsewhere = Path.Combine(Path.GetTempPath(), "lanmetor-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(elsewhere);
        // The Locatin key moves xx elsewhere, so the game must run there and nothing may appear
        // beside the launcher.
        string folder = StandIn.Launch(run => File.WriteAllText(Path.Combine(run, "config.txt"), "Locatin=" + elsewhere + "\n"));
        Assert.Equal("u4", StandIn.GameArguments(Path.Combine(elsewhere, "xx")));
        Assert.False(Directory.Exists(Path.Combine(folder, "xx")));
    }
}
