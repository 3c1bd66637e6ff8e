/*
 * Tests the two helper add-ons that the worker writes into a game folder: PlanGamesWA, built from
 * per-character spell lists, and TalraNoElv, which holds one saved action per character. Each test
 * reads the current state, saves through Worker.Dispatch, checks the generated Lua with luac5.1
 * and reads it back. Every save sends the hash from the last read, so a save made against stale
 * state is refused.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static Fixture;

/// <summary>
/// The two generated helper add-ons: WeakAuras profiles (PlanGamesWA) and the ElvUI action
/// (TalraNoElv).
/// </summary>
public class HelperAddons {
    /// <summary>
    /// Fails unless luac5.1 accepts the generated Profiles.lua of the add-on.
    /// </summary>
    static void ValidLua(string root, string addon) {
        // With "-p -", luac only parses, and it reads the source from standard input; standard
        // error is captured so that a syntax error becomes the failure message.
        using (var luac = Process.Start(new ProcessStartInfo("luac5.1", "-p -") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true })) {
            luac.StandardInput.Write(File.ReadAllText(root + "/Interface/AddOns/" + addon + "/Profiles.lua"));
            // Closing the input marks the end of the source; without it luac would keep waiting
            // for more.
            luac.StandardInput.Close();
            // Reading the error stream to its end before WaitForExit keeps luac from blocking on a
            // full pipe.
            string error = luac.StandardError.ReadToEnd();
            luac.WaitForExit();
            Assert.True(luac.ExitCode == 0, error);
        }
    }

    [Fact]
    public void WeakAurasProfilesSaveReadAndRemove() {
        string root = Game();
        Addon(root, "WeakAuras", "## Version: 1.0\n");
        Directory.CreateDirectory(root + "/WTF/Account/ACCOUNT/Страж Смерти/Артас");
        // A folder under SavedVariables is not a realm, so the only person listed is the one
        // character under a realm folder.
        Directory.CreateDirectory(root + "/WTF/Account/ACCOUNT/SavedVariables/Nobody");
        var read = Ok(new { action = "waProfiles", root });
        // Before anything is saved, the hash is empty, and that is the value the first save must
        // send.
        Assert.Equal("", read["hash"]);
        Assert.Equal("Артас", read["people"][0]["character"]); Assert.Equal("Страж Смерти", read["people"][0]["realm"]);
        Assert.Single(read["people"]);
        var profiles = new[] { new { character = "Артас", realm = "Страж Смерти", template = "frost", spells = new[] { 48266, 51271 } } };
        Assert.Contains("PlanGamesWA", Folders(Ok(new { action = "saveProfiles", root, hash = "", profiles })["installed"]));
        ValidLua(root, "PlanGamesWA");
        read = Ok(new { action = "waProfiles", root });
        Assert.Equal(51271, read["profiles"][0]["spells"][1]);
        // The save before changed the state, so the old empty hash no longer matches and the same
        // save is refused.
        Assert.Contains("Конфигурация изменилась", Error(new { action = "saveProfiles", root, hash = "", profiles }));
        // An empty profile list sent with the current hash removes PlanGamesWA from the installed
        // list.
        var removed = Ok(new { action = "saveProfiles", root, hash = read["hash"], profiles = new object[0] });
        Assert.DoesNotContain("PlanGamesWA", Folders(removed["installed"]));
    }

    [Fact]
    public void ElvActionNeedsBothModulesAndCanBeCancelled() {
        string root = Game();
        Addon(root, "ElvUI", "## Version: 6.09\n");
        var elv = new { character = "Thrall", realm = "Lordaeron", template = "healer" };
        // With only the main module installed the save is refused; the options module is added
        // next.
        Assert.Contains("Установите оба модуля ElvUI 6.09", Error(new { action = "saveElvProfile", root, hash = "", elv }));
        Addon(root, "ElvUI_OptionsUI", "## Version: 1.06\n");
        Ok(new { action = "saveElvProfile", root, hash = "", elv });
        ValidLua(root, "TalraNoElv");
        var read = Ok(new { action = "elvProfiles", root });
        Assert.Equal("healer", read["profiles"][0]["template"]);
        Assert.Matches("^[0-9a-f]{32}$", (string)read["profiles"][0]["token"]);
        // A cancel template sent with the current hash drops the saved action, and a second cancel
        // finds nothing left to drop.
        Ok(new { action = "saveElvProfile", root, hash = read["hash"], elv = new { elv.character, elv.realm, template = "cancel" } });
        read = Ok(new { action = "elvProfiles", root });
        Assert.Empty(read["profiles"]);
        Assert.Contains("Нет сохранённого действия.", Error(new { action = "saveElvProfile", root, hash = read["hash"], elv = new { elv.character, elv.realm, template = "cancel" } }));
    }
}
