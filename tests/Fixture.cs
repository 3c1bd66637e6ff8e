using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Circle;
using Microsoft.CSharp;
using Xunit;

/// <summary>
/// Game folders, archives and programs that the tests make, and the requests that the windows send
/// through Worker.Dispatch. Game folders lie under C:/Games in a new working folder, which stands
/// for drive C: here.
/// </summary>
static class Fixture {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8388608 };

    static Fixture() {
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alnotor-" + Guid.NewGuid().ToString("N"))).FullName);
    }

    public static Dictionary<string, object> Send(object request) {
        return (Dictionary<string, object>)json.DeserializeObject(Worker.Dispatch(json.Serialize(request)));
    }

    public static dynamic Ok(object request) {
        var reply = Send(request);
        Assert.True((bool)reply["ok"], reply.ContainsKey("error") ? (string)reply["error"] : "");
        return reply["data"];
    }

    public static string Error(object request) {
        var reply = Send(request);
        Assert.False((bool)reply["ok"]);
        return (string)reply["error"];
    }

    public static string[] Folders(dynamic addons) {
        return ((object[])addons).Select(a => (string)((dynamic)a)["folder"]).ToArray();
    }

    /// <summary>
    /// A game root with a Wow.exe that starts with MZ and carries no version, and the named add-ons.
    /// </summary>
    public static string Game(params string[] addons) {
        string root = "C:/Games/WoW-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Wow.exe"), "MZ");
        foreach (string name in addons) Addon(root, name);
        return root;
    }

    public static void Addon(string root, string folder, string toc = "") {
        string path = Path.Combine(root, "Interface", "AddOns", folder);
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, folder + ".toc"), "## Interface: 30300\n" + toc);
    }

    /// <summary>
    /// Writes a ZIP of the given name and text pairs beside the game folders and returns its path.
    /// </summary>
    public static string Zip(params string[] entries) {
        string path = Path.GetFullPath("C:/Games/" + Guid.NewGuid().ToString("N") + ".zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open(), new UTF8Encoding(false))) writer.Write(entries[i + 1]);
        return path;
    }

    public static void Compile(string path, string source) {
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path, GenerateExecutable = true }, source);
        Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
    }

    public static Process Start(string exe, string arguments) {
        return Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    }

    /// <summary>
    /// Waits up to 30 seconds for a file that another process writes.
    /// </summary>
    public static string Wait(string path, string text = "") {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; System.Threading.Thread.Sleep(100))
            if (File.Exists(path) && File.ReadAllText(path).Contains(text)) return File.ReadAllText(path);
        throw new TimeoutException(path);
    }

    public static string Folder() {
        return Directory.CreateDirectory(Guid.NewGuid().ToString("N")).FullName;
    }

    public static string Beside(string name) {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }
}
