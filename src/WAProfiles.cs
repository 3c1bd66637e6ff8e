/*
 * Defines the spell-tracking profile set: each character and realm pair gets a template and 1 to
 * 12 spell IDs. Generate writes the header line, a Lua table of profiles and the embedded script
 * resource. Read and Save go through ProfileFiles. Save requires the hash from the last Read, so a
 * change made in between is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Circle
{
	public sealed class WAProfile
	{
		public string character;
		public string realm;
		public string template;
		public int[] spells;
	}

	internal static class WAProfiles
	{
		private static readonly UTF8Encoding Utf = new UTF8Encoding(false);
		private const string Name = "PlanGamesWA";
		private const string Prefix = "-- PlanGamesWA v1 ";
		/// <summary>
		/// Must match the .toc on disk exactly, or ProfileFiles.Current refuses the folder.
		/// </summary>
		private const string Toc = "## Interface: 30300\n## Title: PlanGames | WeakAuras\n## Version: 1.0\n## Dependencies: WeakAuras\nProfiles.lua\n";

		public static void Validate(WAProfile[] profiles)
		{
			Game.Check(profiles != null && profiles.Length <= 40, "Допускается до 40 профилей.");
			var names = new HashSet<string>(Game.Ignore);
			foreach (var p in profiles)
			{
				Game.Check(p != null && ProfileFiles.ValidCharacter(p.character) && ProfileFiles.ValidRealm(p.realm), "Проверьте имя персонажа и мир.");
				// Duplicates are detected by a realm/character key compared with Game.Ignore.
				Game.Check(names.Add(p.realm + "/" + p.character), "Для этого персонажа уже есть профиль.");
				// Template is 2 to 16 lowercase ASCII letters. Spell IDs run from 1 to 999999 with
				// no repeats.
				Game.Check(p.template != null && Regex.IsMatch(p.template, @"\A[a-z]{2,16}\z") && p.spells != null && p.spells.Length >= 1 && p.spells.Length <= 12 && p.spells.Distinct().Count() == p.spells.Length && p.spells.All(id => id >= 1 && id <= 999999), "Укажите от 1 до 12 разных ID эффектов.");
			}
		}

		private static string Generate(WAProfile[] profiles)
		{
			Validate(profiles);
			// The header carries the full JSON so Current can rebuild the file. The template
			// appears only there, not in the Lua table.
			var lua = new StringBuilder(Prefix + Convert.ToBase64String(Utf.GetBytes(new JavaScriptSerializer().Serialize(profiles))) + "\nlocal profiles = {\n");
			foreach (var p in profiles) lua.Append("  {" + ProfileFiles.Literal(p.character) + "," + ProfileFiles.Literal(p.realm) + ",{" + string.Join(",", p.spells) + "}},\n");
			using (var s = new StreamReader(typeof(WAProfiles).Assembly.GetManifestResourceStream("Circle.Profiles.lua")))
				return lua + "}\n" + s.ReadToEnd().Replace("\r\n", "\n");
		}

		private static WAProfile[] Current(Game g, out string hash)
		{
			return ProfileFiles.Current<WAProfile>(g, Name, Prefix, Toc, Generate, out hash);
		}

		public static object Read(Game g)
		{
			string hash; var profiles = Current(g, out hash);
			return ProfileFiles.Read(g, profiles, hash);
		}

		public static void Save(Game g, Request request)
		{
			// A missing folder yields an empty hash, so a request must send "" to create the
			// folder.
			string current; Current(g, out current);
			Game.Check(current == request.hash, "Конфигурация изменилась. Откройте профили заново.");
			string text = Generate(request.profiles);
			// An empty list removes the folder, if it exists, instead of writing an empty table.
			// Generate has already run to validate the input.
			if (request.profiles.Length == 0) { if (current != "") Changes.Replace(g, null, new[] { Name }); return; }
			var wa = g.Existing(g.Addons, "WeakAuras");
			// Writing requires the dependency add-on folder to have status match and version 1.0.
			Game.Check(wa != null && wa.status == "match" && wa.version == "1.0", "Для профилей требуется WeakAuras 1.0 из каталога.");
			ProfileFiles.Write(g, Name, Toc, text);
		}
	}
}
