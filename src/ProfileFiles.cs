/*
 * Supports generated profile add-ons. Current loads the existing Profiles.lua and decodes the
 * Base64 JSON on its first line. It accepts the folder only if regenerating from that data
 * reproduces the file exactly, and it returns a SHA-256 of the text as a change token. Read pairs
 * the profiles and token with character and realm names found under WTF/Account. Write builds a
 * fresh two-file folder in the work area and hands it to Changes.Replace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Circle
{
	internal static class ProfileFiles
	{
		private static readonly UTF8Encoding Utf = new UTF8Encoding(false);

		/// <summary>
		/// Character names are 2 to 24 letters only. Realm names allow letters, digits and some
		/// punctuation, 1 to 80 characters, with no leading or trailing whitespace.
		/// </summary>
		internal static bool ValidCharacter(string s) { return s != null && Regex.IsMatch(s, @"\A[\p{L}]{2,24}\z"); }
		internal static bool ValidRealm(string s) { return s != null && s == s.Trim() && Regex.IsMatch(s, @"\A[\p{L}\d .,'()_\[\]:+-]{1,80}\z"); }
		/// <summary>
		/// Encodes every UTF-8 byte as a three-digit decimal escape, so "Ab" becomes '\065\098'. No
		/// character of a name can end the quoted string early.
		/// </summary>
		internal static string Literal(string s) { return "'" + string.Concat(Utf.GetBytes(s).Select(b => "\\" + b.ToString("D3", System.Globalization.CultureInfo.InvariantCulture))) + "'"; }

		internal static T[] Current<T>(Game g, string name, string prefix, string toc, Func<T[], string> generate, out string hash)
		{
			string folder = Game.Child(g.Addons, name);
			hash = "";
			if (!Directory.Exists(folder)) return new T[0];
			string lua = Game.Child(folder, "Profiles.lua"), t = Game.Child(folder, name + ".toc");
			string changed = "Папка " + name + " изменена вручную или принадлежит другому аддону. Сохраните её копию и проверьте содержимое.";
			// Any mismatch stops with a message instead of overwriting: the folder must hold
			// exactly two entries, stay within the size limits and have a .toc equal to the
			// expected text.
			Game.Check(File.Exists(lua) && File.Exists(t) && new FileInfo(lua).Length <= 150000 && new FileInfo(t).Length <= 512 && File.ReadAllText(t) == toc && Directory.GetFileSystemEntries(folder).Length == 2, changed);
			string text = File.ReadAllText(lua);
			Game.Check(text.StartsWith(prefix, StringComparison.Ordinal) && text.IndexOf('\n') >= prefix.Length, changed);
			T[] profiles = new JavaScriptSerializer().Deserialize<T[]>(Utf.GetString(Convert.FromBase64String(text.Split('\n')[0].Substring(prefix.Length))));
			// The header is accepted only when Generate rebuilds identical text, so edits anywhere
			// below the header are detected. Generate also re-validates the decoded profiles.
			Game.Check(generate(profiles) == text, changed);
			// hash stays empty when the folder does not exist, and Save compares against that
			// value.
			using (SHA256 sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(Utf.GetBytes(text)));
			return profiles;
		}

		private static IEnumerable<string> Dirs(string parent)
		{
			if (!Directory.Exists(parent)) yield break;
			// Caps each level at 256 directories and skips reparse points and SavedVariables
			// folders.
			foreach (string d in Directory.EnumerateDirectories(parent).Take(256))
				if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0 && !Game.Ignore.Equals(Path.GetFileName(d), "SavedVariables")) yield return d;
		}

		public static object Read(Game g, object profiles, string hash)
		{
			var list = new List<object>(); bool warn = false;
			// Walks Account, then realm, then character, three levels deep. An access or data
			// error sets partial instead of failing the whole read.
			try { list.AddRange(Dirs(Game.Child(Game.Child(g.Root, "WTF"), "Account")).SelectMany(a => Dirs(a).SelectMany(r => Dirs(r).Select(c => new { a, r, c })))
				.Where(d => ValidCharacter(Path.GetFileName(d.c)) && ValidRealm(Path.GetFileName(d.r)))
				.Select(d => new { character = Path.GetFileName(d.c), realm = Path.GetFileName(d.r) }).Distinct().Take(500)); }
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException) { warn = true; }
			return new { profiles, people = list, hash, partial = warn };
		}

		public static void Write(Game g, string name, string toc, string text)
		{
			g.CanWrite();
			// Files are written with CreateNew inside a uniquely named work folder, so no existing
			// file is reused. Directory.Delete with recursive false throws if that folder still
			// has contents after Replace.
			string folder = Game.Child(g.Work, Guid.NewGuid().ToString("N"));
			string target = Game.Child(folder, name); Directory.CreateDirectory(target);
			foreach (string[] part in new[] { new[] { name + ".toc", toc }, new[] { "Profiles.lua", text } })
			using (var s = new FileStream(Game.Child(target, part[0]), FileMode.CreateNew, FileAccess.Write, FileShare.None))
			using (var w = new StreamWriter(s, Utf)) w.Write(part[1]);
			Changes.Replace(g, folder, new[] { name });
			Directory.Delete(folder, false);
		}
	}
}
