/*
 * Tests the update path: the Updater.exe stored in the Circle assembly's resources applying a
 * staged release, plus Release.Parse, Release.Extract and UpdateClient.Check. App compiles a small
 * AlnoTor.exe that logs each start, with its version and arguments, to starts.log. Pack builds a
 * release archive of the allowed files and records its size and SHA-256 with an empty signature.
 * The updater test reads the log to learn which app ran, and in what order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Circle;
using Xunit;
using static Fixture;

/// <summary>
/// The updater program and the rules of a signed release.
/// </summary>
public class Updates {
    /// <summary>
    /// An AlnoTor.exe of the given file version that records its version and arguments in
    /// starts.log beside its folder.
    /// </summary>
    static string App(string path, string version) {
        // AssemblyFileVersion sets the version that the program logs; the log lies in the folder
        // above the exe's own.
        Compile(path, "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] class App { static void Main(string[] a) { "
            + "System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/../starts.log\", \"" + version + " \" + string.Join(\" \", a) + \"\\n\"); } }");
        return path;
    }

    /// <summary>
    /// Writes a release archive with the allowed files, the page and the given extra entries, and
    /// returns the release that describes it.
    /// </summary>
    static Release Pack(string zip, string version, params string[] extra) {
        string exe = App(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe"), "0.4.9.0");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            // Each name in Release.Files other than the app gets a text entry, and so do two page
            // files and any extra names.
            foreach (string name in Release.Files.Where(x => x != Release.App).Concat(new[] { "dist/index.html", "dist/assets/app.js" }).Concat(extra))
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new " + name);
            archive.CreateEntryFromFile(exe, Release.App);
        }
        byte[] bytes = File.ReadAllBytes(zip);
        using (var sha = SHA256.Create())
            return new Release { version = version, size = bytes.Length, sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), signature = "" };
    }

    [Fact]
    public void UpdaterStartsTheNewAppThenRestoresTheOldOneWithoutReadySignal() {
        // The stage folder's name ends with the id that the updater reads back and passes on in
        // the app's arguments.
        string top = Folder(), id = Path.GetFileName(top), app = top + "/app", stage = app + "/.obsavik-update-" + id;
        Directory.CreateDirectory(app + "/dist");
        File.WriteAllText(app + "/dist/index.html", "old");
        App(app + "/AlnoTor.exe", "0.4.8.0");
        Directory.CreateDirectory(stage);
        File.WriteAllText(stage + "/release.json", new JavaScriptSerializer().Serialize(Pack(stage + "/release.zip", "0.4.9")));
        using (var apply = typeof(Catalog).Assembly.GetManifestResourceStream("Circle.Updater.exe"))
        using (var output = File.Create(stage + "/Apply.exe")) apply.CopyTo(output);
        int ended;
        // A process that has already ended leaves an id that no longer runs, so the updater goes
        // on without waiting.
        using (var old = Process.Start("true")) { old.WaitForExit(); ended = old.Id; }
        using (var updater = Process.Start(new ProcessStartInfo(stage + "/Apply.exe", ended.ToString()) { UseShellExecute = false, WorkingDirectory = stage })) {
            Assert.True(updater.WaitForExit(60000));
            // The packed app exits without setting the ready signal, so the updater puts the old
            // files back and returns 1.
            Assert.Equal(1, updater.ExitCode);
        }
        // The new app starts first with --updated, then, after the failure, the old one starts
        // with --update-failed; both get the id.
        Assert.Equal("0.4.9.0 --updated " + id + "\n0.4.8.0 --update-failed " + id + "\n", Wait(top + "/starts.log", "--update-failed"));
        Assert.Equal("old", File.ReadAllText(app + "/dist/index.html"));
        // Only the old app, its page and the stage remain in the app folder; in the stage, the
        // old, new and archive entries are gone and Apply.exe and release.json stay.
        Assert.Equal(new[] { ".obsavik-update-" + id, "AlnoTor.exe", "dist" }, Directory.GetFileSystemEntries(app).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(new[] { "Apply.exe", "release.json" }, Directory.GetFileSystemEntries(stage).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void ParseRefusesASignatureThatDoesNotVerify() {
        // A well-formed release whose signature is 384 zero bytes fails verification, so Parse
        // throws.
        string json = "{\"version\":\"0.4.9\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
        Assert.Throws<InvalidDataException>(() => Release.Parse(json));
    }

    [Fact]
    public void ExtractRefusesUnlistedEntriesAndOldVersions() {
        string folder = Folder();
        var extra = Pack(folder + "/extra.zip", "0.4.9", "evil.dll");
        using (var stream = File.OpenRead(folder + "/extra.zip"))
            Assert.Equal("Некорректный состав обновления.", Assert.Throws<InvalidDataException>(() => extra.Extract(stream, folder + "/a")).Message);
        var current = Pack(folder + "/current.zip", "0.4.8");
        using (var stream = File.OpenRead(folder + "/current.zip"))
            Assert.Equal("Неверная версия или каталог обновления.", Assert.Throws<InvalidDataException>(() => current.Extract(stream, folder + "/b")).Message);
    }

    [Fact]
    public void CheckNeedsAnHttpsServerAddress() {
        string folder = Folder();
        // With no update-server.txt, Check reports unconfigured; with an http address, it throws
        // instead.
        Assert.Equal("{\"state\":\"unconfigured\"}", new JavaScriptSerializer().Serialize(new UpdateClient(folder).Check()));
        File.WriteAllText(folder + "/update-server.txt", "http://localhost/");
        Assert.Throws<InvalidDataException>(() => new UpdateClient(folder).Check());
    }
}
