/*
 * Runs each worker job end to end by sending the JSON requests that the windows send: scanning,
 * previewing and installing from a ZIP or from the catalog, removing and restoring, launching,
 * opening properties and copying a game. The stand-alone Worker.exe and the classic window's
 * self-test are run as programs. Most tests build a fresh game folder through Fixture and read the
 * data of the reply.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Fixture;

/// <summary>
/// One test a job, each sending the requests that the windows send.
/// </summary>
public class Jobs {
    [Fact]
    public void ScanListsAddonsAndMissingDependencies() {
        string root = Game();
        // Bar is absent and is named in the alert, but Blizzard_Raid is not named, so the scan
        // counts it as provided.
        Addon(root, "Foo", "## Dependencies: Bar, Blizzard_Raid\n");
        var data = Ok(new { action = "scan", root });
        Assert.Equal(new[] { "Foo" }, Folders(data["installed"]));
        Assert.Equal(new object[] { "Foo · Не найдены обязательные модули — Bar" }, data["alerts"]);
        Assert.Null(data["blockedPath"]);
    }

    [Fact]
    public void InstallFromZipKeepsTheReplacedAddonInBackups() {
        string root = Game();
        Addon(root, "Foo", "## Version: 1\n");
        // The add-on sits one folder down, under a wrapper folder, and the preview still finds Foo
        // inside it.
        string zip = Zip("Foo-master/Foo/Foo.toc", "## Interface: 30300\n## Version: 2\n", "Foo-master/Foo/Foo.lua", "x = 1");
        var preview = Ok(new { action = "preview", root, zip });
        var item = preview["items"][0];
        Assert.True(item["installed"]); Assert.Equal("1", item["current"]); Assert.Equal("match", item["status"]);
        // The install must send back the hash from the preview; the replaced version 1 then
        // appears in the backups.
        var data = Ok(new { action = "install", root, zip, hash = preview["hash"], folders = new[] { "Foo" } });
        Assert.Equal("2", data["installed"][0]["version"]);
        Assert.Equal("1", data["backups"][0]["addon"]["version"]);
        Assert.Equal("x = 1", File.ReadAllText(root + "/Interface/AddOns/Foo/Foo.lua"));
    }

    [Fact]
    public void InstallFromCatalogTakesTheWholePackage() {
        string root = Game();
        var preview = Ok(new { action = "preview", root, packageId = "sample-addon" });
        Assert.Equal(new[] { "SampleAddon", "SampleAddon_Options" }, Folders(preview["items"]));
        // Picking only one folder of a catalog package is refused, so both folders must be sent.
        Assert.Contains("целиком", Error(new { action = "install", root, packageId = "sample-addon", hash = preview["hash"], folders = new[] { "SampleAddon" } }));
        var data = Ok(new { action = "install", root, packageId = "sample-addon", hash = preview["hash"], folders = new[] { "SampleAddon", "SampleAddon_Options" } });
        Assert.Equal(new[] { "SampleAddon", "SampleAddon_Options" }, Folders(data["installed"]));
    }

    [Fact]
    public void RemoveThenRestore() {
        string root = Game("Foo");
        var removed = Ok(new { action = "remove", root, folder = "Foo" });
        Assert.Empty(removed["installed"]);
        var backup = removed["backups"][0];
        Assert.Equal("Foo", backup["addon"]["folder"]);
        // The backup id from the remove reply names the copy to put back.
        var restored = Ok(new { action = "restore", root, folder = "Foo", backup = backup["id"] });
        Assert.Equal(new[] { "Foo" }, Folders(restored["installed"]));
    }

    [Fact]
    public void LaunchStartsWowExe() {
        string root = Game();
        // The compiled Wow.exe writes a file by relative path, and the test expects that file in
        // the game root, so the launch must use the root as its working directory.
        Compile(root + "/Wow.exe", "class Wow { static void Main(string[] args) { System.IO.File.WriteAllText(\"launched\", \"yes\"); } }");
        Assert.True(Ok(new { action = "launchGame", root, standardLaunch = true })["started"]);
        Assert.Equal("yes", Wait(root + "/launched", "yes"));
    }

    [Fact]
    public void PropertiesOpenForWowExe() {
        Assert.True(Ok(new { action = "gameProperties", root = Game() })["opened"]);
    }

    /// <summary>
    /// The local application data folder is no drive path under Mono, so the copy made there can't
    /// be accepted as a game folder here: the files are copied, and the reply names the copy.
    /// </summary>
    [Fact]
    public void CopyGameCopiesEveryFile() {
        string root = Game("Foo");
        File.WriteAllText(root + "/Interface/AddOns/Foo/Foo.lua", "x = 1");
        string error = Error(new { action = "copyGame", root, useVirtual = false });
        // The copy's path is cut out of the error text, from its first slash up to the first ". "
        // after it.
        string copy = error.Substring(error.IndexOf('/')).Split(new[] { ". " }, 2, System.StringSplitOptions.None)[0];
        Assert.StartsWith("Исходник не изменён. Проверьте неполную копию в ", error);
        Assert.Equal("x = 1", File.ReadAllText(copy + "/Interface/AddOns/Foo/Foo.lua"));
        Assert.Equal("MZ", File.ReadAllText(copy + "/Wow.exe"));
    }

    [Fact]
    public void WorkerProgramAnswersOnStandardInput() {
        string root = Path.GetFullPath(Game("Foo"));
        using (var worker = Start(Beside("Worker.exe"), "")) {
            // The worker reads one request until its input is closed, then writes its reply to
            // standard output. The root is given as C:/Games, since the working folder stands for
            // drive C:.
            worker.StandardInput.Write("{\"action\":\"scan\",\"root\":\"C:/Games/" + Path.GetFileName(root) + "\"}");
            worker.StandardInput.Close();
            string reply = worker.StandardOutput.ReadToEnd();
            worker.WaitForExit();
            Assert.StartsWith("{\"ok\":true,", reply);
            Assert.Contains("\"folder\":\"Foo\"", reply);
        }
    }

    [Fact]
    public void ClassicWindowPassesItsSelfTest() {
        using (var app = Start(Beside("AlnoTor.exe"), "--classic --self-test")) {
            // The window must exit within 60 seconds, and with code 0.
            Assert.True(app.WaitForExit(60000));
            Assert.Equal(0, app.ExitCode);
        }
    }
}
