/*
 * Checks a chosen game folder and reads addon header files into records for the interface. The
 * Game constructor fixes Root and the AddOns, backup and work folders. After that, Scan,
 * ScanInstalled and Snapshot list live addons, backups and leftover work, and each problem with a
 * folder becomes an alert string instead of stopping the scan. Every path built from a name goes
 * through Child, which applies SafeName and Plain. CanWrite calls RequireClosed before it creates
 * the working folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Circle {
    /// <summary>Запрос из браузерного интерфейса менеджера.</summary>
    public sealed class Request {
        public string action;
        public string root, zip, hash, folder, backup, packageId;
        public string[] folders;
        public bool askWindows;
        public bool visible;
        public bool useVirtual;  // true — искать настройки WTF ещё и в VirtualStore
        public double left, top, width, height;
        public double viewportWidth, viewportHeight;
        public bool standardLaunch = true;
        public WAProfile[] profiles;
        public ElvPlan elv;                            // одноразовое действие профиля ElvUI
    }

    /// <summary>Описание одного аддона из заголовка его TOC‑файла.</summary>
    public sealed class Addon {
        public string folder, title, version, api, author, notes, depends;
        public bool installed;
        public string current;
        public string status {
            get {
                // Every 5–6 digit number in the Interface field counts as an API version. "30300"
                // gives match, "20400" older, "40000" newer, and a field with no such number gives
                // unknown. When there are several numbers the smallest decides, so "30000, 40000"
                // is older.
                int[] apis = Regex.Matches(api ?? "", @"\b\d{5,6}\b").Cast<Match>()
                    .Select(m => int.Parse(m.Value)).ToArray();
                if (apis.Contains(30300)) return "match";
                if (apis.Length == 0) return "unknown";
                return apis.Min() <= 30300 ? "older" : "newer";
            }
        }
        /// <summary>
        /// Buffers the whole stream first and fails once it passes 1 MiB. Only "## Key: Value"
        /// lines are kept, in a case-insensitive map where a repeated key overwrites the earlier
        /// one.
        /// </summary>
        public static Addon Read(string name, Stream input) {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var source = new MemoryStream()) {
                var part = new byte[8192]; int read;
                while ((read = input.Read(part, 0, part.Length)) > 0) {
                    if (source.Length + read > 1048576) throw new InvalidDataException("Слишком большой TOC у " + name);
                    source.Write(part, 0, read);
                }
                byte[] raw = source.ToArray(); string text;
                // The decoder throws on invalid bytes, so text that is not valid UTF-8 is decoded
                // again as code page 1251 instead of getting replacement characters.
                try { text = new UTF8Encoding(false, true).GetString(raw); }
                catch (DecoderFallbackException) { text = Encoding.GetEncoding(1251).GetString(raw); }
                foreach (var line in text.TrimStart('\uFEFF').Split('\n', '\r')) {
                    int split = line.IndexOf(':');
                    // split < 3 needs at least one character between "##" and the colon, so "##:"
                    // is skipped. A line without a colon gives -1 and is skipped too.
                    if (!line.StartsWith("##") || split < 3) continue;
                    // Strips inline colour codes (|c plus eight hex digits, and |r) and texture
                    // tags (|T…|t) so values show as plain text.
                    string value = Regex.Replace(line.Substring(split + 1).Trim(),
                        @"\|c[0-9a-f]{8}|\|r|\|T[^|]*\|t", "", RegexOptions.IgnoreCase);
                    string key = line.Substring(2, split - 2).Trim();
                    int keep = (Game.Ignore.Equals(key, "Dependencies") || Game.Ignore.Equals(key, "RequiredDeps")
                                || Game.Ignore.Equals(key, "Deps")) ? 4096 : 256;
                    fields[key] = value.Substring(0, Math.Min(keep, value.Length));
                }
            }
            // A missing key reads as an empty string, which First treats as absent. The ruRU title
            // and notes win over the plain ones, and the folder name is the last title fallback.
            Func<string, string> get = key => fields.ContainsKey(key) ? fields[key] : "";
            return new Addon {
                folder = name,
                title = First(get("Title-ruRU"), get("Title"), name),
                api = get("Interface"), version = get("Version"), author = get("Author"),
                notes = First(get("Notes-ruRU"), get("Notes")),
                depends = First(get("Dependencies"), get("RequiredDeps"), get("Deps")),
            };
        }
        static string First(params string[] values) {
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        }
    }

    /// <summary>Опознанный клиент 3.3.5a с безопасной проверкой путей.</summary>
    public sealed class Game {
        public static readonly StringComparer Ignore = StringComparer.OrdinalIgnoreCase;
        public readonly string Root, Addons, Backups, Work, Version;

        public Game(string path) {
            Check(path != null && Regex.IsMatch(path, @"^[A-Za-z]:[\\/]"),
                  "Выберите локальную папку WoW.");
            // Trimming the backslash turns a drive root "C:\" into "C:", which the length test
            // rejects.
            Root = Path.GetFullPath(path).TrimEnd('\\');
            Check(Root.Length > 3 && Directory.Exists(Root),
                  "Папка игры недоступна. Выберите папку с Wow.exe заново.");
            // Every ancestor up to the drive is checked, so a junction anywhere above the folder
            // is refused.
            for (var dir = new DirectoryInfo(Root); dir != null; dir = dir.Parent)
                Plain(dir.FullName);
            string exe = Child(Root, "Wow.exe");
            Check(File.Exists(exe), "В выбранной папке нет Wow.exe. Укажите корневую папку игры, где лежат Wow.exe и Data.");
            using (var stream = File.Open(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Check(stream.ReadByte() == 'M' && stream.ReadByte() == 'Z', "Wow.exe не похож на клиент Windows.");
            var info = FileVersionInfo.GetVersionInfo(exe);
            Version = info.FileVersion ?? "";
            // A file without a version resource reports major part 0 and skips this check. Any
            // other file must be version 3.3.5.
            if (info.FileMajorPart != 0)
                Check(info.FileMajorPart == 3 && info.FileMinorPart == 3 && info.FileBuildPart == 5,
                      "Этот клиент не относится к версии 3.3.5. Выберите папку WotLK 3.3.5a.");
            Addons = Child(Child(Root, "Interface"), "AddOns");
            Backups = Child(Root, "ObsavikBackups");
            Work = Child(Root, ".ObsavikWork");
        }

        public static void Check(bool ok, string message) {
            if (!ok) throw new InvalidDataException(message);
        }

        /// <summary>
        /// Accepts only a single plain name. Separators are invalid characters, "." and ".." end
        /// with a dot, and a tilde is refused. Device names are refused even with an extension
        /// ("nul.txt"), while "console" passes.
        /// </summary>
        public static bool SafeName(string name) {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 150 || name != name.Trim() ||
                name.EndsWith(".") || name.Contains("~") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            return !Regex.IsMatch(name, @"^(con|prn|nul|aux|com[0-9¹²³]|lpt[0-9¹²³]|conin\$|conout\$)(\.|$)",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Since name holds no separator, the result is always a direct child of dir.
        /// </summary>
        public static string Child(string dir, string name) {
            Check(SafeName(name), "Некорректное имя файла или папки.");
            string path = Path.Combine(dir, name);
            Plain(path);
            return path;
        }

        /// <summary>
        /// A missing path passes silently, so folders not yet created can still be named. An
        /// existing path must not be a reparse point.
        /// </summary>
        public static void Plain(string path) {
            try {
                Check((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "Ссылки и точки подключения не поддерживаются: " + Path.GetFileName(path));
            } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Returns null when the folder is absent. Throws when a file holds the name or the folder
        /// lacks &lt;folder&gt;.toc. Otherwise it parses that TOC.
        /// </summary>
        public Addon Existing(string parent, string folder) {
            string path = Child(parent, folder);
            Check(!File.Exists(path), "Вместо папки найден файл " + folder);
            if (!Directory.Exists(path)) return null;
            string toc = Child(path, folder + ".toc");
            Check(File.Exists(toc), "Папка " + folder + " не содержит одноимённый TOC. Замена запрещена.");
            using (var stream = File.OpenRead(toc)) return Addon.Read(folder, stream);
        }

        public List<Addon> Scan(string path, List<string> alerts) {
            var result = new List<Addon>();
            if (!Directory.Exists(path)) return result;
            foreach (string item in Directory.EnumerateDirectories(path).OrderBy(x => x, Ignore)) {
                string folder = Path.GetFileName(item);
                try {
                    // Папка Blizzard_* с единственным файлом <имя>.pub не считается аддоном и пропускается.
                    if (Ignore.Equals(path, Addons) && folder.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase)) {
                        Plain(item);
                        var sub = Directory.EnumerateFileSystemEntries(item).Take(2).ToArray();
                        if (sub.Length == 1 && Ignore.Equals(Path.GetFileName(sub[0]), folder + ".pub") &&
                            File.Exists(sub[0])) { Plain(sub[0]); continue; }
                    }
                    result.Add(Existing(path, folder));
                } catch (Exception problem) when (
                    problem is IOException || problem is InvalidDataException ||
                    problem is UnauthorizedAccessException) {
                    // The folder's failure is kept as "folder · message" so the rest of the scan
                    // goes on.
                    alerts.Add(folder + " · " + problem.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Names that do not match this digits-dash-hex pattern are skipped by Snapshot.
        /// </summary>
        public static bool BackupId(string s) {
            return s != null && Regex.IsMatch(s, @"^\d{8}-\d{6}-[a-f0-9]{12}$");
        }

        /// <summary>Снимок интерфейса: имя папки, TOC и отсутствующие обязательные модули.</summary>
        public List<Addon> ScanInstalled(List<string> alerts) {
            var items = Scan(Addons, alerts);
            var present = new HashSet<string>(
                items.Select(a => a.folder), Ignore);
            foreach (var addon in items) {
                // A leading separator yields an empty element, which is filtered out. For "ElvUI,
                // Ace3 Blizzard_X" with only ElvUI present, the alert lists Ace3.
                string[] missing = Regex.Split(addon.depends, @"[\s,]+")
                    .Where(d => d.Length > 0 && !d.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase) && !present.Contains(d))
                    .Distinct(Ignore).ToArray();
                if (missing.Length > 0) alerts.Add(addon.folder + " · Не найдены обязательные модули — " + string.Join(", ", missing));
            }
            return items;
        }

        public object Snapshot() {
            var alerts = new List<string>();
            var installed = ScanInstalled(alerts);
            var backups = new List<object>();
            if (Directory.Exists(Backups)) {
                // Backups are listed in descending name order, and all their scan problems join
                // the same alert list.
                foreach (string item in Directory.EnumerateDirectories(Backups).OrderByDescending(x => x)) {
                    string id = Path.GetFileName(item);
                    if (!BackupId(id)) continue;
                    Plain(item);
                    foreach (var addon in Scan(item, alerts))
                        backups.Add(new { id, addon });
                }
            }
            // A leftover subfolder in the work folder is only reported and does not block the
            // snapshot.
            if (Directory.Exists(Work) && Directory.EnumerateDirectories(Work).Any())
                alerts.Add("В .ObsavikWork остались данные незавершённой операции. Проверьте копии перед изменениями.");
            return new { root = Root, version = Version, installed, backups, alerts, blockedPath = WindowsAccess.BlockedPath(this) };
        }

        public void RequireClosed() {
            // Only a Wow process running this Root's Wow.exe blocks. If its module path cannot be
            // read, the empty catch falls through to the throw, so that process counts as this
            // game.
            foreach (Process process in Process.GetProcessesByName("Wow")) using (process) {
                try {
                    if (!Ignore.Equals(process.MainModule.FileName, Path.Combine(Root, "Wow.exe")))
                        continue;
                } catch (System.ComponentModel.Win32Exception) { }
                throw new IOException("Закройте WoW перед изменением аддонов.");
            }
        }

        public void CanWrite() {
            // Runs before any folder is created, so nothing is made while the game runs.
            // CreateDirectory leaves existing folders as they are.
            RequireClosed();
            Directory.CreateDirectory(Addons);
            Directory.CreateDirectory(Backups);
            Directory.CreateDirectory(Work);
        }
    }
}
