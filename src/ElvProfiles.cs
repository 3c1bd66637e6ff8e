/*
 * Maintains a generated helper addon that holds at most one pending ElvUI profile action per
 * character and realm. Save loads the current plans and their hash, and refuses when that hash
 * differs from the one the request carries. It then replaces or removes that character's plan and
 * regenerates the whole addon. Generate writes the plans as base64 JSON and as a Lua table, ahead
 * of a bundled script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Circle {
    /// <summary>Служебный аддон с действиями профилей ElvUI для отдельных персонажей.</summary>
    internal static class ElvProfiles {
        const string Name = "TalraNoElv";
        const string Prefix = "-- TalraNoElv v1 ";
        const string Toc = "## Interface: 30300\n## Title: TalraNo | ElvUI\n## Version: 1.0\n## Dependencies: ElvUI\n## SavedVariablesPerCharacter: TalraNoElvDB\nProfiles.lua\n";
        static readonly string[] Actions = { "dpsCaster", "healer", "tank", "reset", "restore" };

        public static void Validate(ElvPlan plan) {
            Game.Check(plan != null && ProfileFiles.ValidCharacter(plan.character) && ProfileFiles.ValidRealm(plan.realm),
                       "Проверьте имя персонажа и мир.");
            Game.Check(Actions.Contains(plan.template) || plan.template == "cancel", "Неизвестное действие ElvUI.");
        }

        /// <summary>
        /// Every row is validated again. "cancel" is absent from Actions, so it can never be
        /// written, and tokens must be 32 lowercase hex digits. Template and token go into the Lua
        /// text unescaped, since these checks limit them to listed words and hex.
        /// </summary>
        static string Generate(ElvPlan[] rows) {
            Game.Check(rows != null && rows.Length <= 40, "Можно настроить до 40 персонажей.");
            string json = new JavaScriptSerializer().Serialize(rows);
            var text = new StringBuilder(Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "\nlocal plans = {\n");
            foreach (var row in rows) {
                Validate(row);
                Game.Check(Actions.Contains(row.template) && Regex.IsMatch(row.token ?? "", @"\A[0-9a-f]{32}\z"),
                           "Ошибка профиля ElvUI.");
                text.Append("  {" + ProfileFiles.Literal(row.character) + "," + ProfileFiles.Literal(row.realm) +
                            ",'" + row.template + "','" + row.token + "'},\n");
            }
            // CRLF in the bundled script becomes LF to match the generated lines.
            using (var script = new StreamReader(typeof(ElvProfiles).Assembly.GetManifestResourceStream("Circle.ElvProfiles.lua")))
                return text.ToString() + "}\n" + script.ReadToEnd().Replace("\r\n", "\n");
        }

        static ElvPlan[] Load(Game game, out string hash) {
            return ProfileFiles.Current<ElvPlan>(game, Name, Prefix, Toc, Generate, out hash);
        }

        public static object Read(Game game) {
            string hash;
            ElvPlan[] plans = Load(game, out hash);
            return ProfileFiles.Read(game, plans, hash);
        }

        public static void Save(Game game, Request request) {
            ElvPlan plan = request.elv;
            Validate(plan);
            string hash;
            ElvPlan[] saved = Load(game, out hash);
            Game.Check(hash == request.hash, "Конфигурация изменилась. Откройте раздел ElvUI заново.");
            // Drops any plan for the same character and realm, compared case-insensitively. A
            // cancel needs one to have been dropped.
            List<ElvPlan> rest = saved.Where(x => !Game.Ignore.Equals(x.character, plan.character) ||
                                                  !Game.Ignore.Equals(x.realm, plan.realm)).ToList();
            if (plan.template == "cancel") {
                Game.Check(rest.Count < saved.Length, "Нет сохранённого действия.");
            } else {
                Addon elv = game.Existing(game.Addons, "ElvUI");
                Addon options = game.Existing(game.Addons, "ElvUI_OptionsUI");
                // Both modules must declare Interface 30300 and exact versions 6.09 and 1.06.
                bool ready = elv?.status == "match" && elv.version == "6.09" &&
                             options?.status == "match" && options.version == "1.06";
                Game.Check(ready, "Установите оба модуля ElvUI 6.09 из каталога.");
                // Each saved action gets a fresh token in the 32-hex-digit form Generate demands.
                plan.token = Guid.NewGuid().ToString("N");
                rest.Add(plan);
            }
            ProfileFiles.Write(game, Name, Toc, Generate(rest.ToArray()));
        }
    }
}
