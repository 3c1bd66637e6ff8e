/*
 * Checks the rules that the add-on jobs rest on: which ZIP archives a preview refuses, that a
 * corrupt entry stops an install, that a failed multi-folder replace undoes its moves, how a
 * denied write is reported, how catalog overlap notes are built and which account addresses are
 * allowed. Some tests send requests, and others call Changes, Catalog and AccountPolicy directly.
 */
using System;
using System.IO;
using System.Linq;
using Circle;
using Xunit;
using static Fixture;

/// <summary>
/// The rules that the add-on jobs rest on.
/// </summary>
public class Rules {
    /// <summary>
    /// Previews the archive against a fresh game and expects the error of the reply to contain the
    /// message.
    /// </summary>
    static void Refused(string message, string zip) {
        Assert.Contains(message, Error(new { action = "preview", root = Game(), zip }));
    }

    [Fact]
    public void ZipChecksRefuseUnsafeArchives() {
        string link = Zip("Foo/Foo.toc", "## Interface: 30300\n", "Foo/link.lua", "/etc/passwd");
        // The high 16 bits of a ZIP entry's external attributes hold a Unix mode, and this one
        // marks a symbolic link with every permission bit set.
        using (var zip = System.IO.Compression.ZipFile.Open(link, System.IO.Compression.ZipArchiveMode.Update))
            zip.GetEntry("Foo/link.lua").ExternalAttributes = 0xA1FF << 16;
        Refused("В архиве обнаружена ссылка.", link);
        // Each archive below breaks one rule: a '~' in an entry path, a WTF folder, an .exe file,
        // and Foo.toc under two different top folders.
        Refused("Недопустимый путь внутри ZIP.", Zip("Foo/Foo.toc", "## Interface: 30300\n", "Foo/a~b.lua", ""));
        Refused("Архив содержит каталог настроек.", Zip("WTF/Foo/Foo.toc", "## Interface: 30300\n"));
        Refused("Неподдерживаемый тип файла: run.exe", Zip("Foo/Foo.toc", "## Interface: 30300\n", "Foo/run.exe", "MZ"));
        Refused("Неоднозначная структура ZIP.", Zip("A/Foo/Foo.toc", "## Interface: 30300\n", "B/Foo/Foo.toc", "## Interface: 30300\n"));
    }

    [Fact]
    public void InstallRefusesACorruptedCrc() {
        string root = Game(), zip = Zip("Foo/Foo.toc", "## Interface: 30300\n", "Foo/Foo.lua", "x = 1");
        byte[] bytes = File.ReadAllBytes(zip);
        // The central directory's CRC of the last entry lies 16 bytes into its header.
        int header = Enumerable.Range(0, bytes.Length - 4).Last(i => BitConverter.ToUInt32(bytes, i) == 0x02014b50);
        // Flipping every bit of one CRC byte makes the stored checksum disagree with the data of
        // Foo/Foo.lua.
        bytes[header + 16] ^= 0xff;
        File.WriteAllBytes(zip, bytes);
        // The preview still succeeds; the corrupt entry is caught by the install, which then
        // leaves no Foo folder behind.
        var preview = Ok(new { action = "preview", root, zip });
        Assert.Contains("Повреждён файл в ZIP: Foo/Foo.lua", Error(new { action = "install", root, zip, hash = preview["hash"], folders = new[] { "Foo" } }));
        Assert.False(Directory.Exists(root + "/Interface/AddOns/Foo"));
    }

    [Fact]
    public void ReplaceRollsBackEveryMoveWhenOneFails() {
        string root = Game("Foo"), source = Path.Combine(root, "incoming");
        Directory.CreateDirectory(Path.Combine(source, "Foo"));
        File.WriteAllText(Path.Combine(source, "Foo", "Foo.toc"), "## Interface: 30300\n## Version: 2\n");
        var game = new Circle.Game(root);
        // Bar is missing from the source, so the move for Bar fails after Foo has already been
        // moved.
        Assert.Throws<InvalidDataException>(() => Changes.Replace(game, source, new[] { "Foo", "Bar" }));
        // Both moves are undone: the installed Foo keeps its old toc, and the incoming Foo is back
        // in the source.
        Assert.Equal("## Interface: 30300\n", File.ReadAllText(Path.Combine(game.Addons, "Foo", "Foo.toc")));
        Assert.True(File.Exists(Path.Combine(source, "Foo", "Foo.toc")));
    }

    /// <summary>
    /// Mono reports a refused folder move as an IOException that carries errno, not
    /// E_ACCESSDENIED, so the denial comes here from the read-only game folder, where the backup
    /// folder can't be made; BlockedPath then names the read-only AddOns folder first.
    /// </summary>
    [Fact]
    public void ReadOnlyAddonsFolderGivesWriteDenied() {
        string root = Game("Foo"), addons = Path.GetFullPath(root + "/Interface/AddOns");
        // Both the AddOns folder and the game root are made read-only.
        foreach (string folder in new[] { addons, root }) File.SetAttributes(folder, FileAttributes.ReadOnly);
        var reply = Send(new { action = "remove", root, folder = "Foo" });
        // Setting Directory alone clears ReadOnly. This runs before the asserts, so a failing
        // assert can't leave the folders read-only.
        foreach (string folder in new[] { addons, root }) File.SetAttributes(folder, FileAttributes.Directory);
        Assert.False((bool)reply["ok"]);
        Assert.Equal("write-denied", reply["code"]);
        // The error begins with a fixed line, followed by the blocked folder's full path on a line
        // of its own.
        Assert.StartsWith("Windows запретила запись в папке игры.\n" + addons + "\n", (string)reply["error"]);
    }

    [Fact]
    public void OverlapNotesNameTheInstalledAlternatives() {
        var game = new Circle.Game(Game("TidyPlates", "PlateBuffs", "Dominos", "Skada"));
        // TidyPlates, PlateBuffs and Dominos each bring a note, Skada brings none, and a null
        // entry gives null instead of notes.
        string notes = Catalog.Overlap(game, new CatalogEntry { folder = "ElvUI" });
        Assert.Contains("Плашки уже есть в TidyPlates.", notes);
        Assert.Contains("PlateBuffs может дублировать значки эффектов.", notes);
        Assert.Contains("Похожая функция уже есть у Dominos.", notes);
        Assert.DoesNotContain("Skada", notes);
        Assert.Null(Catalog.Overlap(game, null));
    }

    [Fact]
    public void AccountPolicyAllowsOnlyTheAccountRoutes() {
        // Allowed are the login address and the profile and verify pages, with only their own
        // query keys. Refused are other query keys or paths, plain http, an explicit port, another
        // host, user info, a fragment and a trailing backslash.
        Assert.True(AccountPolicy.Allowed(AccountPolicy.Login));
        Assert.True(AccountPolicy.Allowed("https://cp.weltarel.net/profile/"));
        Assert.True(AccountPolicy.Allowed("https://cp.weltarel.net/verify?code=1"));
        Assert.True(AccountPolicy.Allowed("https://cp.weltarel.net/profile?pmtry=2"));
        Assert.False(AccountPolicy.Allowed("https://cp.weltarel.net/profile?tab=2"));
        Assert.False(AccountPolicy.Allowed("https://cp.weltarel.net/admin"));
        Assert.False(AccountPolicy.Allowed("http://cp.weltarel.net/login"));
        Assert.False(AccountPolicy.Allowed("https://cp.weltarel.net:8443/login"));
        Assert.False(AccountPolicy.Allowed("https://evil.example/login"));
        Assert.False(AccountPolicy.Allowed("https://user@cp.weltarel.net/login"));
        Assert.False(AccountPolicy.Allowed("https://cp.weltarel.net/login#step"));
        Assert.False(AccountPolicy.Allowed("https://cp.weltarel.net/login\\"));
    }
}
