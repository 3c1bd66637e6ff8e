/*
 * Shows the Windows folder picker through COM and falls back to the WinForms FolderBrowserDialog
 * when COM fails. Choose runs the picker, then builds a Game from the result, which throws on an
 * unusable folder. It asks the user to confirm access and returns the normalized root. CheckDialog
 * sets up the COM dialog without showing it, to report whether folder picking works.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Circle {
    /// <summary>Системное окно выбора папки с современным интерфейсом Windows.</summary>
    internal static class FolderPicker {
        const string Title = "Выберите папку WoW Circle, в которой лежит Wow.exe";
        /// <summary>
        /// Members follow the interface's vtable order, which COM interop calls by position.
        /// Reordering or removing one would call the wrong method.
        /// </summary>
        [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileDialog {
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
            void Advise(IntPtr listener, out uint cookie); void Unadvise(uint cookie);
            void SetOptions(uint flags); void GetOptions(out uint flags);
            void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item); void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName(out IntPtr name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem {
            void BindToHandler(IntPtr context, ref Guid id, ref Guid iid, out IntPtr handler);
            void GetParent(out IShellItem item);
            void GetDisplayName(uint format, [MarshalAs(UnmanagedType.LPWStr)] out string path);
        }
        internal static bool CheckDialog() { return Pick(true) == "ready"; }
        static string Pick(bool test = false) {
            IFileDialog dialog = null; IShellItem item = null;
            try {
                dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(
                    new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")));
                dialog.GetOptions(out uint options);
                const uint pickFolders = 0x20, pathMustExist = 0x800, noChangeDir = 0x8,
                           forceFileSystem = 0x40, dontAddToRecent = 0x2000000;
                dialog.SetOptions(options | pickFolders | pathMustExist | noChangeDir | forceFileSystem | dontAddToRecent);
                dialog.SetTitle(Title); dialog.SetOkButtonLabel("Выбрать папку");
                // Test mode reads the options back and never shows the dialog; "ready" means the
                // folder flag took effect.
                if (test) {
                    dialog.GetOptions(out options);
                    return (options & pickFolders) != 0 ? "ready" : null;
                }
                const int cancelled = unchecked((int)0x800704C7);
                // No owner window is passed. Cancel returns null, while other failure codes are
                // thrown, and only a COMException reaches the fallback.
                int result = dialog.Show(IntPtr.Zero);
                if (result == cancelled) return null;
                Marshal.ThrowExceptionForHR(result);
                dialog.GetResult(out item);
                item.GetDisplayName(0x80058000, out string path);
                return path;
            } catch (COMException) {
                // Test mode reports failure instead of opening the fallback dialog.
                if (test) return null;
                using (var dlg = new FolderBrowserDialog()) {
                    dlg.Description = Title; dlg.ShowNewFolderButton = false;
                    return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
                }
            } finally {
                // The wrappers are released on every path, including failures.
                if (item != null) Marshal.ReleaseComObject(item);
                if (dialog != null) Marshal.ReleaseComObject(dialog);
            }
        }

        /// <summary>Выбор папки без фоновой обработки менеджера и до любой проверки аддонов.</summary>
        public static string Choose() {
            string chosen = Pick();
            if (string.IsNullOrEmpty(chosen)) return null;
            var g = new Game(chosen);
            // The default button is No, and any answer other than Yes returns null.
            if (MessageBox.Show("Разрешить доступ к этой папке игры?\n\n" + g.Root +
                    "\n\nМенеджер проверит аддоны. После подтверждения изменений он сможет записывать файлы в Interface\\AddOns, ObsavikBackups и .ObsavikWork.\n\nНастройки WTF останутся без изменений. Запуск Wow.exe — только по кнопке «Запустить игру».",
                    "TalraNo by ObsaVik · Доступ к игре",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return null;
            return g.Root;
        }
    }
}
