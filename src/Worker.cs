/*
 * Reads one JSON request from standard input, runs it and writes one JSON reply to standard
 * output. Dispatch deserializes the request and wraps the result or the error. Do checks the
 * action against a fixed list and handles dialogs, launch and properties itself. It sends change
 * requests either to elevation approval or to Operate. Operate runs all work under a named mutex
 * and re-reads the game folder after each change. ApplyOnce is the entry used by the elevated
 * helper process and skips that final re-read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Circle
{
	public static class Worker
	{
		/// <summary>
		/// Allow-list checked in Do; any other action is rejected before a Game is built.
		/// </summary>
		private static readonly string[] actions = {
			"scan", "preview", "install", "remove", "restore", "chooseGame", "chooseZip", "launchGame",
			"diagnose", "gameProperties", "waProfiles", "saveProfiles", "elvProfiles", "saveElvProfile",
			"copyGame", "grantAddonAccess"
		};

		/// <summary>
		/// A separate type lets Dispatch give write denials their own error code.
		/// </summary>
		private sealed class WriteFailure : IOException
		{
			public WriteFailure(string detail) : base(detail) { }
		}

		private static void Change(Game game, Action operation)
		{
			// Only access-denied errors are rewrapped, adding the first blocked path found or else
			// the game root.
			try { operation(); }
			catch (Exception ex) when (WindowsAccess.Denied(ex)) { throw new WriteFailure("Windows запретила запись в папке игры.\n" + (WindowsAccess.BlockedPath(game) ?? game.Root) + "\n" + ex.Message); }
		}

		internal static void ApplyOnce(Request r)
		{
			// Rejects non-change actions and requests still flagged askWindows, so the elevated
			// process never asks for approval again.
			Game.Check(WindowsAccess.IsChange(r) && !r.askWindows, "Команда недоступна.");
			Operate(r, new Game(r.root), true);
		}

		private static object Do(Request r)
		{
			Game.Check(r != null && actions.Contains(r.action), "Неизвестная операция.");
			// askWindows is accepted only on actions that change add-ons.
			Game.Check(!r.askWindows || WindowsAccess.IsChange(r), "Эта команда не изменяет аддоны.");
			// Both picker actions return null when the user cancels.
			if (r.action == "chooseGame") { var p = FolderPicker.Choose(); return p == null ? null : new Game(p).Snapshot(); }
			if (r.action == "chooseZip") using (var d = new OpenFileDialog { Title = "Выберите ZIP с аддонами", Filter = "Архивы аддонов (*.zip)|*.zip", RestoreDirectory = true, CheckFileExists = true, Multiselect = false }) return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
			var g = new Game(r.root);
			if (r.action == "grantAddonAccess") return AddonAccess.RequestAccess(g);
			if (r.action == "launchGame") return WindowsAccess.LaunchGame(g, r.standardLaunch);
			if (r.action == "gameProperties") return WindowsAccess.Properties(g);
			// Change requests flagged askWindows go to Approve, which reruns this program
			// elevated.
			if (r.askWindows) return WindowsAccess.Approve(r, g);
			return Operate(r, g, false);
		}

		private static object Operate(Request r, Game game, bool elevated)
		{
			using (var m = new Mutex(false, @"Local\AlnoTorOperationsV1"))
			{
				// WaitOne(0) does not wait, so a second concurrent operation fails at once. An
				// AbandonedMutexException still means the mutex was acquired, so it is ignored.
				try { Game.Check(m.WaitOne(0), "Дождитесь окончания другой операции."); }
				catch (AbandonedMutexException) { }
				try
				{
					switch (r.action)
					{
						case "copyGame": return GameCopy.Create(game, r.useVirtual);
						case "elvProfiles": return ElvProfiles.Read(game);
						case "saveElvProfile": Change(game, () => ElvProfiles.Save(game, r)); break;
						case "waProfiles": return WAProfiles.Read(game);
						case "saveProfiles": Change(game, () => WAProfiles.Save(game, r)); break;
						case "diagnose": return Diagnostics.Inspect(game);
						case "preview":
						case "install":
						{
							CatalogEntry c = r.packageId == null ? null : Catalog.Lookup(r.packageId);
							// Exactly one source is allowed: a catalog entry with zip null, or no
							// entry and a path with a .zip extension.
							Game.Check(c != null ? r.zip == null : r.zip != null && Game.Ignore.Equals(Path.GetExtension(r.zip), ".zip"), "Выберите один источник ZIP.");
							try
							{
								// The using statements that follow take ownership of the stream
								// and dispose it after the Package.
								Stream stream = c == null ? new FileStream(r.zip, FileMode.Open, FileAccess.Read, FileShare.Read) : Catalog.Open(c, elevated);
								using (stream)
								using (var pkg = new Package(game, stream))
								{
									if (c != null) pkg.CheckCatalog(c, r);
									if (r.action == "preview") return pkg.Preview(Catalog.Overlap(game, c));
									Change(game, () => pkg.Install(r));
								}
							}
							catch (Exception ex) when (WindowsAccess.Denied(ex))
							{
								// WriteFailure from Install passes through this filter, because
								// its HResult is not access-denied. Denials while reading become a
								// plain IOException and do not get the write-denied code.
								throw new IOException("Нет доступа при проверке ZIP или файлов аддона. " + ex.Message);
							}
							break;
						}
						// Remove passes a null source and restore passes the backup folder; both
						// name the single add-on folder to replace.
						case "remove": Change(game, () => Changes.Replace(game, null, new[] { r.folder })); break;
						case "restore":
							Game.Check(Game.BackupId(r.backup), "Некорректная копия.");
							Change(game, () => Changes.Replace(game, Game.Child(game.Backups, r.backup), new[] { r.folder })); break;
					}
					// The elevated helper returns nothing; the process that asked for approval
					// re-reads the folder itself.
					if (elevated) return null;
					try { return game.Snapshot(); }
					catch (Exception ex) when (WindowsAccess.Denied(ex) && WindowsAccess.IsChange(r))
					{
						// Separates a read failure after a completed change from a failed change.
						throw new IOException("Изменения применены, но перечитать папку игры не удалось. " + ex.Message);
					}
				}
				finally { m.ReleaseMutex(); }
			}
		}

		public static string Dispatch(string json)
		{
			// Replies may be up to 8 MiB, while requests are capped below 65536 characters.
			var js = new JavaScriptSerializer { MaxJsonLength = 8388608 };
			try
			{
				Game.Check(json != null && json.Length < 65536, "Слишком большой запрос.");
				var req = js.Deserialize<Request>(json);
				return js.Serialize(new { ok = true, data = Do(req) });
			}
			catch (WriteFailure ex)
			{
				// A non-administrator gets code write-denied. An administrator, for whom Approve
				// refuses elevation, gets blocked plus a hint about folder protection and file locks.
				bool standardUser = !WindowsAccess.Admin;
				return js.Serialize(new { ok = false, error = ex.Message + (standardUser ? "" : "\nПроверьте защиту папки и блокировку файлов."), code = standardUser ? "write-denied" : "blocked" });
			}
			catch (Exception ex)
			{
				string message = WindowsAccess.Denied(ex) ? "Windows запретила чтение файлов. " + ex.Message : ex.Message;
				return js.Serialize(new { ok = false, error = message });
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			// Helper invocations are recognised from the arguments and finish before any input is
			// read.
			if (WindowsAccess.Handle(args)) return;
			Console.InputEncoding = new UTF8Encoding(false);
			Console.OutputEncoding = new UTF8Encoding(false);
			Console.Write(Dispatch(Console.In.ReadToEnd()));
		}
	}
}
