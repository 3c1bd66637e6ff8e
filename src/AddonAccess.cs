/*
 * Grants a Windows user lasting rights on a game's addon, backup and work folders through two
 * processes. RequestAccess runs without elevation: it validates the folder and launches a helper
 * with Mode, its own process id, its start time and the root. It then reads the game again and
 * verifies the resulting access. Confirm runs in that helper, which must be administrator: it
 * re-identifies the caller, asks the user and calls Apply. Apply holds every folder open as a
 * handle that refuses links, edits each DACL through its handle under a named mutex, and restores
 * the captured DACLs if a write fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Circle {
    // One-time local DACL grants for fixed addon folders; kernel handles protect
    // every inspected path against link/junction replacement.
    internal static class AddonAccess {
        /// <summary>
        /// Prefix of the helper command line built by RequestAccess. Confirm reads the three values
        /// after it as args[1] to args[3].
        /// </summary>
        internal const string Mode = "--configure-addon-access";
        private const string Unsupported = "Нужна локальная папка WoW 3.3.5a на NTFS с Wow.exe и Data. Можно выбрать «Только сейчас».";
        /// <summary>
        /// Rights mask granted on the addon and backup folders. RequestAccess later requires
        /// WindowsAccess.CheckAccess to return 0 for it on both folders.
        /// </summary>
        private const int MoveFolders = 0x44;
        private const uint FileObject = 1, AccessDacl = 4, MaximumAllowed = 0x2000000;
        /// <summary>
        /// OpenLink makes CreateFile open a reparse point itself rather than follow it.
        /// BackupSemantics in the flags argument is what allows a directory handle to be opened.
        /// </summary>
        private const uint OpenLink = 0x00200000, BackupSemantics = 0x02000000, ReadAttributes = 0x80;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string path, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder path, uint size, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int infoClass, out TagInfo info, uint size);
        /// <summary>
        /// GetSecurityInfo allocates the descriptor that dacl points into, so ReadAcl copies the
        /// DACL out before LocalFree releases it.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityInfo(SafeFileHandle h, uint type, uint mask, IntPtr owner, IntPtr group, out IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
        [DllImport("advapi32.dll")]
        private static extern uint SetSecurityInfo(SafeFileHandle h, uint type, uint mask, IntPtr owner, IntPtr group, byte[] dacl, IntPtr sacl);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr p);

        // Limit the target to local game folders.
        private static void Validate(Game game) {
            // Requires a fixed NTFS drive, a root under 220 characters with no control or format
            // characters, a Data folder, and an executable reporting file version 3.3.5 with the
            // expected names. Both processes run this check, and Apply runs it again.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(game.Root));
            Game.Check(drive.DriveType == DriveType.Fixed && Game.Ignore.Equals(drive.DriveFormat, "NTFS") && game.Root.Length < 220
                && !Regex.IsMatch(game.Root, @"[\p{Cf}\p{Cc}]") && Directory.Exists(Game.Child(game.Root, "Data")), Unsupported);
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Game.Child(game.Root, "Wow.exe"));
            Game.Check(version.FileMajorPart == 3 && version.FileMinorPart == 3 && version.FileBuildPart == 5
                && Game.Ignore.Equals(version.OriginalFilename, "Wow.exe") && Game.Ignore.Equals(version.ProductName, "World of Warcraft"), Unsupported);
        }

        /// <summary>
        /// The start time is sent in UTC ticks so that Caller can tell a reused process id apart.
        /// The root is sent as Base64 UTF-8 so that spaces and non-ASCII names survive the command
        /// line.
        /// </summary>
        public static object RequestAccess(Game game) {
            Validate(game);
            game.RequireClosed();
            Game.Check(!WindowsAccess.Admin, "Для настройки доступа запустите PlanGames обычным способом без прав администратора.");
            using (Process caller = Process.GetCurrentProcess())
                WindowsAccess.RunHelper(Mode + " " + caller.Id + " " + caller.StartTime.ToUniversalTime().Ticks + " "
                    + Convert.ToBase64String(Encoding.UTF8.GetBytes(game.Root)));
            // Success is judged from a fresh Game read after the helper has finished. BlockedPath
            // must find nothing, and both folders must pass CheckAccess with MoveFolders.
            Game refreshed = new Game(game.Root);
            Game.Check(WindowsAccess.BlockedPath(refreshed) == null && WindowsAccess.CheckAccess(refreshed.Addons, MoveFolders) == 0
                && WindowsAccess.CheckAccess(refreshed.Backups, MoveFolders) == 0,
                "Запись по-прежнему ограничена. Проверьте запреты Windows или выберите «Только сейчас».");
            return refreshed.Snapshot();
        }

        /// <summary>
        /// Accepts the requester only if it is still running, is in this session, has the start
        /// time given on the command line and runs this same executable. It then builds an identity
        /// from its token, which must belong to a real account SID that is neither SYSTEM nor
        /// anonymous. Confirm disposes the returned identity.
        /// </summary>
        internal static WindowsIdentity Caller(Process caller, long started) {
            using (Process owner = Process.GetCurrentProcess())
                Game.Check(!caller.HasExited && caller.SessionId == owner.SessionId
                    && caller.StartTime.ToUniversalTime().Ticks == started
                    && Game.Ignore.Equals(caller.MainModule.FileName, Assembly.GetExecutingAssembly().Location), "Откройте настройки доступа из PlanGames заново.");
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(caller.Handle, 8, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
            using (token) {
                WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle());
                Game.Check(identity.User != null && identity.User.IsAccountSid() && !identity.IsSystem && !identity.IsAnonymous,
                    "Нужна учётная запись пользователя Windows.");
                return identity;
            }
        }

        /// <summary>
        /// Runs in the helper. args[3] is capped below 1400 characters and must decode as strict
        /// UTF-8, because the decoder throws on invalid bytes. The root must also come back
        /// unchanged from Game. Cancel is the default button. The method returns 1223 when the
        /// prompt is not confirmed and 0 after Apply.
        /// </summary>
        internal static int Confirm(string[] args) {
            Game.Check(args.Length == 4 && args[3].Length < 1400 && WindowsAccess.Admin, "Запрос Windows не подтверждён.");
            using (Process caller = Process.GetProcessById(int.Parse(args[1])))
            using (WindowsIdentity identity = Caller(caller, long.Parse(args[2]))) {
                string path = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(args[3]));
                Game game = new Game(path);
                Game.Check(Game.Ignore.Equals(game.Root, path), Unsupported);
                Validate(game);
                if (MessageBox.Show("Разрешить управление аддонами для " + identity.Name + "?\n\n" + game.Root + "\n\n"
                    + "• Interface\\AddOns\n• ObsavikBackups\n• .ObsavikWork\n\n"
                    + "Изменение сохранится для этой игры. Программы этой учётной записи смогут добавлять и перемещать папки аддонов и копий, в том числе удалять их содержимое. "
                    + "Доступ к Wow.exe, Data и WTF не изменится.",
                    "PlanGames · Однократная настройка доступа", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK) return 1223;
                // The prompt can stay open indefinitely, so the requester must still be running
                // before anything is written.
                Game.Check(!caller.HasExited, "PlanGames уже закрыт. Настройка отменена.");
                Apply(game, identity.User);
                return 0;
            }
        }

        /// <summary>
        /// Holds every handle it opens until disposal, so each checked folder stays open while
        /// Apply works. Handles close in reverse order.
        /// </summary>
        private sealed class Paths : IDisposable {
            private readonly Stack<SafeFileHandle> handles = new Stack<SafeFileHandle>();
            /// <summary>
            /// create makes a missing folder first. lockWrites shares the folder for reading only,
            /// so no one else can open it for writing while the handle lives.
            /// </summary>
            public SafeFileHandle Open(string path, bool target = false, bool create = false, bool lockWrites = false) {
                if (create && !Directory.Exists(path)) Directory.CreateDirectory(path);
                uint access = target ? BackupSemantics : ReadAttributes;
                SafeFileHandle handle = CreateFile(path, access, lockWrites ? FileShare.Read : FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.Open, OpenLink | BackupSemantics, IntPtr.Zero);
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The handle is pushed before it is checked, so a rejected folder is still closed
                // by Dispose.
                handles.Push(handle);
                TagInfo tag;
                if (!GetFileInformationByHandleEx(handle, 9 /*FileAttributeTagInfo*/, out tag, 8)) throw new Win32Exception(Marshal.GetLastWin32Error());
                StringBuilder final = new StringBuilder(512);
                uint length = GetFinalPathNameByHandle(handle, final, 512, 0);
                // Accepts only a plain directory that is not a reparse point and whose final path
                // equals "\\?\" plus the given path. For example, "C:\Games\X" must resolve to
                // "\\?\C:\Games\X", so a folder reached through a redirected parent is refused.
                Game.Check((tag.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory
                    && length > 0 && length < 512 && Game.Ignore.Equals(final.ToString(), @"\\?\" + path),
                    "Настройка доступа через ссылки или подменённую папку запрещена.");
                return handle;
            }
            public void Dispose() { while (handles.Count > 0) handles.Pop().Dispose(); }
        }

        /// <summary>
        /// Attributes followed by the reparse tag, 8 bytes in all, matching the size passed to
        /// GetFileInformationByHandleEx.
        /// </summary>
        private struct TagInfo { public FileAttributes Attributes; public uint Tag; }

        /// <summary>
        /// The ACL header stores its total byte size as 16 bits at offset 2, and that value sizes
        /// the copy. A folder with a null DACL is rejected.
        /// </summary>
        private static byte[] ReadAcl(SafeFileHandle h) {
            IntPtr dacl, descriptor;
            uint result = GetSecurityInfo(h, FileObject, AccessDacl, IntPtr.Zero, IntPtr.Zero, out dacl, IntPtr.Zero, out descriptor);
            if (result != 0) throw new Win32Exception((int)result);
            try {
                Game.Check(dacl != IntPtr.Zero, "Для папки не задан список доступа.");
                var length = (int)(ushort)Marshal.ReadInt16(dacl, 2);
                byte[] value = new byte[length];
                Marshal.Copy(dacl, value, 0, length);
                return value;
            } finally { LocalFree(descriptor); }
        }

        /// <summary>
        /// Writes through the handle, so the change lands on the folder object that was verified
        /// rather than on whatever a path resolves to now.
        /// </summary>
        private static void WriteAcl(SafeFileHandle h, byte[] acl) {
            uint result = SetSecurityInfo(h, FileObject, AccessDacl, IntPtr.Zero, IntPtr.Zero, acl, IntPtr.Zero);
            if (result != 0) throw new Win32Exception((int)result);
        }

        /// <summary>
        /// Returns original unchanged when an allow entry for user with exactly these flags already
        /// covers rights, which lets Apply skip the write. Any deny entry overlapping rights,
        /// inherited or not, aborts. The new entry is inserted at the count of non-inherited
        /// entries: with 2 explicit and 3 inherited entries it goes at index 2, before the
        /// inherited ones.
        /// </summary>
        private static byte[] Grant(byte[] original, SecurityIdentifier user, int rights, AceFlags flags) {
            var acl = new RawAcl(original, 0);
            int order = 0;
            foreach (GenericAce generic in acl) {
                if ((generic.AceFlags & AceFlags.Inherited) == 0) order++;
                var ace = generic as QualifiedAce;
                if (ace != null && ace.AceQualifier == AceQualifier.AccessDenied) Game.Check((ace.AccessMask & rights) == 0, "Для папки установлен явный запрет. Обратитесь к администратору.");
                if (ace != null && ace.AceQualifier == AceQualifier.AccessAllowed && ace.SecurityIdentifier == user && ace.AceFlags == flags && (ace.AccessMask & rights) == rights) return original;
            }
            acl.InsertAce(order, new CommonAce(flags, AceQualifier.AccessAllowed, rights, user, false, null));
            byte[] value = new byte[acl.BinaryLength];
            acl.GetBinaryForm(value, 0);
            return value;
        }

        // Compute the grants, then re-check each DACL under the operation mutex
        // before writing it. A mismatch or later failure restores captured ACLs.
        internal static void Apply(Game game, SecurityIdentifier user) {
            // WaitOne(0) fails at once instead of waiting while another operation holds the mutex.
            using (Mutex mutex = new Mutex(false, @"Local\AlnoTorOperationsV1")) using (Paths paths = new Paths()) {
            // An abandoned mutex is still owned after the exception, so the operation continues.
            try { Game.Check(mutex.WaitOne(0), "Дождитесь окончания другой операции."); } catch (AbandonedMutexException) { }
            try {
                var ancestors = new Stack<string>();
                // Collects the root and every ancestor except the drive root, then opens them from
                // the top down. For "C:\Games\WoW" it opens "C:\Games" first, then the root, and
                // only the root with lockWrites.
                for (DirectoryInfo current = new DirectoryInfo(game.Root); current.Parent != null; current = current.Parent) ancestors.Push(current.FullName);
                while (ancestors.Count > 0) paths.Open(ancestors.Pop(), lockWrites: ancestors.Count == 0);
                paths.Open(Game.Child(game.Root, "Data"));
                // Validation and the closed-game check repeat while the whole chain is held open,
                // so what is checked is what gets changed.
                Validate(game);
                game.RequireClosed();
                paths.Open(Game.Child(game.Root, "Interface"), create: true, lockWrites: true);
                // The array order fixes the indexes used below: 0 addons, 1 backups, 2 work.
                var handles = new[] { game.Addons, game.Backups, game.Work }.Select(d => paths.Open(d, target: true, create: true, lockWrites: true)).ToArray();
                Game.Check(!Directory.EnumerateFileSystemEntries(game.Work).Any(), "В .ObsavikWork остались файлы. Сначала проверьте незавершённую операцию.");
                byte[][] originals = handles.Select(ReadAcl).ToArray();
                // Each folder gets a non-inheriting entry: MoveFolders on addons and backups, and
                // mask 4 on the work folder.
                byte[][] granted = originals.Select((acl, i) => Grant(acl, user, i == 2 ? 4 : MoveFolders, AceFlags.None)).ToArray();
                // Backups also get an inherit-only entry that passes MoveFolders to immediate
                // subfolders only, not to files or deeper levels.
                granted[1] = Grant(granted[1], user, MoveFolders, AceFlags.ContainerInherit | AceFlags.NoPropagateInherit | AceFlags.InheritOnly);
                // The work folder gets broad file and folder rights that are inherited by
                // everything created inside it but are not applied to the folder itself.
                granted[2] = Grant(granted[2], user, (int)(FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.ReadAndExecute | FileSystemRights.ListDirectory | FileSystemRights.Modify | FileSystemRights.ReadAttributes | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete),
                    AceFlags.ObjectInherit | AceFlags.ContainerInherit | AceFlags.InheritOnly);
                // Records written indexes so that rollback undoes them in reverse order.
                var changedOrder = new Stack<int>();
                try {
                    // Folders whose grant changed nothing are skipped. Before each write the DACL
                    // is read again and must still equal the captured one, so an edit made in the
                    // meantime is never overwritten.
                    for (int i = 0; i < handles.Length; i++) if (!originals[i].SequenceEqual(granted[i])) {
                        Game.Check(ReadAcl(handles[i]).SequenceEqual(originals[i]), "Права папки изменились. Повторите настройку.");
                        WriteAcl(handles[i], granted[i]);
                        changedOrder.Push(i);
                    }
                } catch {
                    bool failed = false;
                    while (changedOrder.Count > 0) {
                        int index = changedOrder.Pop();
                        try { WriteAcl(handles[index], originals[index]); } catch { failed = true; }
                    }
                    if (failed) throw new IOException("Откат доступа неполный. Проверьте разрешения трёх папок аддонов.");
                    throw;
                }
            } finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
