/*
 * The updater that UpdateClient.Download stages as Apply.exe in .obsavik-update-<id> inside the
 * app folder, and that Start runs there with the old app's process id. It waits for that process
 * to end, unpacks the release that Download accepted, swaps the app's files for the new ones and
 * starts the new app with --updated. Once the new app's Confirm sets Local\ObsavikReady-<id>, the
 * old files and the archive go, which lets Confirm remove the stage. When the new app ends first,
 * the signal never comes (the new app is then ended) or a step fails, the old files go back and
 * the old app starts with --update-failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Circle {
static class Updater {
    /// <summary>
    /// How long the new app has to signal that its page is ready, in milliseconds.
    /// </summary>
    const int Patience = 120000;

    static Process Start(string app, string arguments) {
        return Process.Start(new ProcessStartInfo(Path.Combine(app, Release.App), arguments) { UseShellExecute = false, WorkingDirectory = app });
    }

    /// <summary>
    /// Moves a file or folder between two folders and tells whether there was one to move.
    /// </summary>
    static bool Move(string from, string to, string name) {
        string source = Path.Combine(from, name), target = Path.Combine(to, name);
        if (Directory.Exists(source)) Directory.Move(source, target);
        else if (File.Exists(source)) File.Move(source, target);
        else return false;
        return true;
    }

    static void Remove(string path) {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    static int Main(string[] args) {
        string stage = Environment.CurrentDirectory, app = Path.GetDirectoryName(stage), id = Path.GetFileName(stage).Substring(".obsavik-update-".Length);
        string fresh = Path.Combine(stage, "new"), old = Path.Combine(stage, "old"), archive = Path.Combine(stage, "release.zip");
        string[] names = Release.Files.Concat(new[] { "dist" }).ToArray();
        // An id that no longer runs means the old app has already ended.
        try { using (var caller = Process.GetProcessById(int.Parse(args[0]))) caller.WaitForExit(); } catch (ArgumentException) { }
        var parked = new List<string>(); var placed = new List<string>();
        bool ready = false;
        try {
            var release = new JavaScriptSerializer().Deserialize<Release>(File.ReadAllText(Path.Combine(stage, "release.json")));
            using (var stream = File.OpenRead(archive)) release.Extract(stream, fresh);
            Directory.CreateDirectory(old);
            foreach (string name in names) if (Move(app, old, name)) parked.Add(name);
            foreach (string name in names) if (Move(fresh, app, name)) placed.Add(name);
            // The event exists before the new app starts, so its Confirm can open it.
            using (var signal = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\ObsavikReady-" + id))
            using (var started = Start(app, "--updated " + id)) {
                var clock = Stopwatch.StartNew();
                while (!(ready = signal.WaitOne(250)) && !started.HasExited && clock.ElapsedMilliseconds < Patience) { }
                // The old files can go back only once nothing runs from the new ones.
                if (!ready && !started.HasExited) { started.Kill(); started.WaitForExit(); }
            }
        } catch (Exception) { }  // ready stays false, so the old files go back
        if (!ready) {
            foreach (string name in placed) Remove(Path.Combine(app, name));
            foreach (string name in parked) Move(old, app, name);
        }
        Remove(old); Remove(fresh); Remove(archive);
        if (!ready) using (Start(app, "--update-failed " + id)) { }
        return ready ? 0 : 1;
    }
}
}
