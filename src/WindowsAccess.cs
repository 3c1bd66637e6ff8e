/*
 * Handles elevation and shell tasks. Approve validates a change request, encodes it as Base64 JSON
 * and relaunches this executable through runas with --approve-once. Handle runs in that elevated
 * copy: it validates again, shows a confirmation box and calls Worker.ApplyOnce. It reports
 * through the exit code (0 done, 1 failed, 1223 cancelled), which RunHelper reads back.
 * BlockedPath and CheckAccess probe directories with CreateFile to find the folder Windows
 * refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Circle
{
	internal static class WindowsAccess
	{
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern SafeFileHandle CreateFile(string file, uint access, FileShare share, IntPtr security, FileMode disposition, uint flags, IntPtr template);
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SHObjectProperties(IntPtr owner, uint type, string path, string page);
		private const string Mode = "--approve-once";

		public static bool IsChange(Request req) { return req != null && (req.action == "saveElvProfile" || req.action == "saveProfiles" || req.action == "install" || req.action == "remove" || req.action == "restore"); }
		/// <summary>
		/// Covers both the managed exception and an IOException carrying E_ACCESSDENIED.
		/// </summary>
		public static bool Denied(Exception ex) { return ex is UnauthorizedAccessException || (ex is IOException && ex.HResult == unchecked((int)0x80070005)); }
		public static string BlockedPath(Game game)
		{
			// Probes each root and then its parents. Error 5 (access denied) or 1314 (privilege
			// not held) returns that path. Not-found errors 2 and 3 climb one level, stopping at
			// the game root, and any other error ends that root. For example, if Addons is missing
			// and the root is denied, the root is returned.
			string[] roots = { game.Addons, game.Backups, game.Work };
			foreach (string start in roots)
			{
				string p = start;
				while (true)
				{
					// These flags let CreateFile open a directory handle without following reparse
					// points.
					using (var fs = CreateFile(p, 0x00000004U, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02200000U, IntPtr.Zero))
					{
						if (!fs.IsInvalid) break;
						int error = Marshal.GetLastWin32Error();
						if (error == 5 || error == 1314) return p;
						if ((error != 2 && error != 3) || Game.Ignore.Equals(p, game.Root)) break;
					}
					p = Path.GetDirectoryName(p);
				}
			}
			return null;
		}
		public static bool Admin { get { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); } }
		private static ProcessStartInfo Elevated(string file, string workingDirectory)
		{
			return new ProcessStartInfo { FileName = file, WorkingDirectory = workingDirectory, UseShellExecute = true, Verb = "runas" };
		}
		internal static int CheckAccess(string path, uint access)
		{
			using (var fs = CreateFile(path, access, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02200000U, IntPtr.Zero))
				return fs.IsInvalid ? Marshal.GetLastWin32Error() : 0;
		}

		public static object Properties(Game game)
		{
			string exe = Game.Child(game.Root, "Wow.exe");
			Game.Check(SHObjectProperties(IntPtr.Zero, 2U, exe, null), "Не удалось открыть свойства Wow.exe.");
			return new { opened = true };
		}
		public static object LaunchGame(Game game, bool standard)
		{
			string exe = Game.Child(game.Root, "Wow.exe");
			// A standard launch starts the process directly; otherwise it goes through the runas
			// verb.
			ProcessStartInfo start = standard ? new ProcessStartInfo { FileName = exe, WorkingDirectory = game.Root, UseShellExecute = false, Verb = "open" }
			                                            : Elevated(exe, game.Root);
			Game.Check(File.Exists(exe), "Файл Wow.exe не найден. Выберите папку игры заново.");
			try
			{
				using (var p = Process.Start(start))
				{
					Game.Check(p != null, "Windows не подтвердила запуск Wow.exe.");
					return new { started = true };
				}
			}
			catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
			{
				return new { started = false };
			}
			catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
			{
				throw new IOException("Windows требует повышения прав для Wow.exe. Проверьте «Свойства Wow.exe → Совместимость → Запускать от имени администратора» или выберите режим запуска в настройках.");
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				throw new IOException("Не удалось запустить " + exe + ". " + ex.Message);
			}
		}
		private static void Validate(Request r)
		{
			Game.Check(IsChange(r) && !r.askWindows, "Для этой команды повышение прав недоступно.");
			// The root must be an absolute drive path that GetFullPath returns unchanged. Relative
			// segments, UNC forms and a bare "C:\" all fail.
			Game.Check(r.root != null && Path.IsPathRooted(r.root) && r.root.Length > 3 && r.root[1] == ':' && r.root[2] == '\\' && Game.Ignore.Equals(Path.GetFullPath(r.root), r.root), "Неверный путь к игре.");
			if (r.action == "saveElvProfile") { ElvProfiles.Validate(r.elv); return; }
			if (r.action == "saveProfiles") { WAProfiles.Validate(r.profiles); return; }
			if (r.action == "install")
			{
				// Install needs the hash and the confirmed folder list of 1 to 100 names that pass
				// Game.SafeName.
				Game.Check(!string.IsNullOrEmpty(r.hash) && r.folders != null && r.folders.Length >= 1 && r.folders.Length <= 100 && r.folders.All(Game.SafeName), "Не подтверждён список папок.");
				Game.Check((r.packageId != null) != (r.zip != null), "Неверный источник установки.");
				if (r.packageId != null) Catalog.Lookup(r.packageId);
				if (r.zip != null)
					Game.Check(r.zip.Length > 3 && r.zip[1] == ':' && r.zip[2] == '\\' && Game.Ignore.Equals(Path.GetFullPath(r.zip), r.zip) && Game.Ignore.Equals(Path.GetExtension(r.zip), ".zip"), "Для подтверждения Windows нужен локальный ZIP.");
			}
			else
			{
				Game.Check(Game.SafeName(r.folder), "Некорректная папка аддона.");
				if (r.action == "restore") Game.Check(Game.BackupId(r.backup), "Некорректная копия.");
			}
		}
		public static object Approve(Request req, Game game)
		{
			// The copy sent to the helper has askWindows cleared so ApplyOnce accepts it, and its
			// root set to the resolved game root.
			req.askWindows = false; req.root = game.Root; Validate(req);
			Game.Check(!Admin, "Приложение уже запущено с правами администратора. Проверьте доступ к " + game.Root);
			string arg = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(req)));
			// Keeps the command line well under the Windows limit of 32767 characters.
			Game.Check(arg.Length < 28000, "Слишком много папок для одного запроса Windows.");
			RunHelper(Mode + " " + arg);
			return game.Snapshot();
		}

		internal static void RunHelper(string arguments)
		{
			string exe = Assembly.GetExecutingAssembly().Location;
			var start = Elevated(exe, Path.GetDirectoryName(exe));
			start.Arguments = arguments;
			// Blocks until the helper exits. A cancelled prompt, reported either as exit code 1223
			// or as a refused start, becomes a cancellation message.
			try { using (var p = Process.Start(start)) { Game.Check(p != null, "Windows не открыла окно подтверждения."); p.WaitForExit(); Game.Check(p.ExitCode != 1223, "Запрос Windows отменён."); Game.Check(p.ExitCode == 0, "Windows не разрешила завершить операцию. Проверьте папку игры."); } }
			catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new InvalidDataException("Запрос Windows отменён."); }
		}

		public static bool Handle(string[] args)
		{
			if (args.Length >= 1 && args[0] == "--configure-addon-access")
			{
				// The exit code starts at 1, so any exception reports failure.
				Environment.ExitCode = 1;
				try { Environment.ExitCode = AddonAccess.Confirm(args); }
				catch (Exception ex) { MessageBox.Show(ex.Message, "PlanGames · Не удалось настроить доступ", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
				return true;
			}
			if (args.Length == 0 || args[0] != Mode) return false;
			Environment.ExitCode = 1;
			try
			{
				// Requires administrator rights and exactly one encoded request. Validate runs
				// again on the request decoded from the command line.
				Game.Check(args.Length == 2 && args[1].Length < 28000 && Admin, "Не подтверждён запрос Windows.");
				var r = new JavaScriptSerializer().Deserialize<Request>(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
				Validate(r);
				string action = r.action == "saveElvProfile" ? "Настроить профиль ElvUI" : r.action == "saveProfiles" ? "Сохранить профили WeakAuras" : r.action == "install" ? "Установить аддоны" : r.action == "remove" ? "Перенести аддон в копии" : "Восстановить аддон";
				string source = r.action == "install" ? "\nИсточник — " + (r.zip ?? Catalog.Lookup(r.packageId).name) : "";
				string target = r.action == "saveElvProfile" ? "PlanGamesElv · " + r.elv.character + " · " + r.elv.realm + " · " + r.elv.template : r.action == "saveProfiles" ? "PlanGamesWA" : r.action == "install" ? string.Join(", ", r.folders) : r.folder;
				// Cancel is the default button. Declining sets 1223, which RunHelper treats as a
				// cancellation.
				if (MessageBox.Show(action + " в выбранной папке?\n\n" + r.root + source + "\n\n" + target + "\n\nПрава администратора действуют только для этого изменения.", "PlanGames by ObsaVik · Подтверждение", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) { Environment.ExitCode = 1223; return true; }
				Worker.ApplyOnce(r); Environment.ExitCode = 0;
			}
			catch (Exception ex) { MessageBox.Show(ex.Message, "Не удалось изменить аддоны", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
			return true;
		}
	}
}
