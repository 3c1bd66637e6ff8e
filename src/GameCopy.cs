/*
 * Copies a complete game install into a new folder under the user's local application data and
 * returns the copy's snapshot. Walk lists every folder and file and refuses links. Create can
 * merge newer WTF files from the VirtualStore mirror, checks free space, and creates folders
 * before copying files. It verifies each file and finally validates the copy as a Game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Circle {
    /// <summary>Копирование полного комплекта установки игры в отдельное место.</summary>
    internal static class GameCopy {
        /// <summary>
        /// Folders are added before their contents, so creating them in list order goes parent
        /// first. The 500000 cap counts files and folders together.
        /// </summary>
        static void Walk(string src, List<FileInfo> files, List<string> dirs) {
            Game.Plain(src); dirs.Add(src);
            foreach (var item in new DirectoryInfo(src).EnumerateFileSystemInfos()) {
                Game.Check(files.Count + dirs.Count < 500000, "Слишком много объектов для копирования.");
                Game.Check((item.Attributes & FileAttributes.ReparsePoint) == 0,
                           "Найдена ссылка или облачный файл. Проверьте клиент вручную.");
                var folder = item as DirectoryInfo;
                if (folder != null) Walk(folder.FullName, files, dirs);
                else files.Add((FileInfo)item);
            }
        }

        public static object Create(Game game, bool useVirtual) {
            game.RequireClosed();
            Game.Check(!WindowsAccess.Admin, "Перезапустите менеджер без повышения прав перед копированием.");
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Game.Check(!string.IsNullOrEmpty(local), "Недоступна локальная папка пользователя.");
            string virtualSource = null;
            if (useVirtual) {
                virtualSource = Game.Child(local, "VirtualStore");
                // The mirror repeats Root without its drive prefix. For "D:\Games\WoW" it is
                // VirtualStore\Games\WoW.
                foreach (var part in game.Root.Substring(3).Split('\\')) virtualSource = Game.Child(virtualSource, part);
            }
            string container = Game.Child(Game.Child(local, "TalraNo"), "Games");
            string target = Game.Child(container, "Circle-335-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Game.Check(!target.StartsWith(game.Root + "\\", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(target),
                       "Выберите другую исходную папку.");
            var files = new List<FileInfo>(); var dirs = new List<string>();
            Walk(game.Root, files, dirs);
            // Keys are root-relative paths with a leading backslash, such as "\WTF\Config.wtf".
            var map = files.ToDictionary(f => f.FullName.Substring(game.Root.Length), f => f, Game.Ignore);
            if (useVirtual) {
                var virtualWtf = Game.Child(virtualSource, "WTF");
                Game.Check(Directory.Exists(virtualWtf), "Не удалось открыть вторую папку WTF в VirtualStore.");
                var secondFiles = new List<FileInfo>(); Walk(virtualWtf, secondFiles, new List<string>());
                foreach (var source in secondFiles) {
                    // Taken relative to virtualSource, these keys line up with the main map. A
                    // VirtualStore file wins when the root has no file at that key or its own file
                    // is older.
                    string relative = source.FullName.Substring(virtualSource.Length);
                    if (!map.TryGetValue(relative, out FileInfo previous) || source.LastWriteTimeUtc > previous.LastWriteTimeUtc)
                        map[relative] = source;
                }
            }
            long required = map.Values.Sum(f => f.Length);
            // Demands 512 MiB beyond the total size. The message adds half a gigabyte and rounds
            // up, so 14.2 GB shows as 15.
            Game.Check(new DriveInfo(Path.GetPathRoot(container)).AvailableFreeSpace > required + 512L * 1048576L,
                       "Недостаточно места для копии. Требуется около " + Math.Ceiling(required / 1073741824.0 + 0.5) + " ГБ.");
            try {
                foreach (var directory in dirs) Directory.CreateDirectory(target + directory.Substring(game.Root.Length));
                foreach (var entry in map) {
                    string dest = target + entry.Key; FileInfo source = entry.Value;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)); Game.Plain(source.FullName);
                    File.Copy(source.FullName, dest, false);
                    var copy = new FileInfo(dest);
                    // Compares the copy's length and the source's current write time with values
                    // captured during the walk.
                    Game.Check(copy.Length == source.Length && File.GetLastWriteTimeUtc(source.FullName) == source.LastWriteTimeUtc,
                               "Файл изменился при копировании. Закройте игру и лаунчер.");
                    if (copy.IsReadOnly && dest.StartsWith(target + "\\WTF\\", StringComparison.OrdinalIgnoreCase))
                        copy.IsReadOnly = false;
                }
                game.RequireClosed();
                var copied = new Game(target);
                Game.Check(WindowsAccess.BlockedPath(copied) == null, "Windows не разрешает изменение аддонов в новой папке.");
                return copied.Snapshot();
            } catch (Exception problem) {
                // Any failure leaves the partial copy where it is and names its path.
                throw new IOException("Исходник не изменён. Проверьте неполную копию в " + target + ". " + problem.Message);
            }
        }
    }
}
