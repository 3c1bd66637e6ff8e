/*
 * Builds a Diagnosis report for one game client by walking its folder once and then running
 * targeted checks. Inspect is the only entry point. Walk fills the shared lists of directories,
 * add-on and WTF files and settings files, and every later step reads those lists, so Walk must
 * run first and Addons must run before CheckSettings. Each problem goes through Note, which merges
 * repeats under one id. Each unreadable item goes through Incomplete, which marks the report
 * partial. Byte budgets and entry caps bound the work on very large folders.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Circle {
    internal sealed class Diagnostics {
        private readonly Game game;
        private readonly string wtf;
        /// <summary>
        /// Cap on files, directories, pending stack entries and VirtualStore files counted
        /// together. Reaching it ends the whole walk, not just the current folder.
        /// </summary>
        private const int MaxEntries = 500000;
        private const uint WriteRight = 2, ChildCreateRight = 4;
        /// <summary>
        /// Win32 error codes that come back from WindowsAccess.CheckAccess. Zero means the right
        /// was granted, and any other unlisted code makes the item incomplete.
        /// </summary>
        private const int AccessDenied = 5, PrivilegeNotHeld = 1314, SharingViolation = 32, LockViolation = 33;
        /// <summary>
        /// Set by Mirror before its walk. CompareMirror uses it to map a VirtualStore path back
        /// onto the active WTF path.
        /// </summary>
        private string mirrorRoot;
        private readonly Diagnosis report = new Diagnosis();
        /// <summary>
        /// Only files under Interface\AddOns or WTF are kept here. TOC lookups, .bak pairing,
        /// mirror comparison and temp-file detection all test membership in this set.
        /// </summary>
        private readonly HashSet<string> files = new HashSet<string>(Game.Ignore);
        private readonly List<string> directories = new List<string>(), configs = new List<string>();
        /// <summary>
        /// Byte budgets, in bytes: 256 MiB for SHA-256 hashing of SavedVariables, and 64 MiB shared
        /// by InspectLua and CheckSettings. Each one drops as files are read, so later files may be
        /// skipped.
        /// </summary>
        private long remainingHashBytes = 268435456, analysisBudget = 67108864;
        /// <summary>
        /// Maps each SavedVariables name to the first add-on folder that declared it. Matching is
        /// ordinal, so names that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Folders that declared at least one saved variable. CheckSettings uses it to decide which
        /// disabled entries in AddOns.txt are worth reporting.
        /// </summary>
        private readonly HashSet<string> declaredBy = new HashSet<string>(Game.Ignore);
        /// <summary>
        /// The constructor is private, so instances exist only inside Inspect.
        /// </summary>
        private Diagnostics(Game g) { game=g; wtf=Game.Child(g.Root,"WTF"); report.root=g.Root; report.version=g.Version; }
        /// <summary>
        /// Used as an exception filter: only file-access faults are absorbed as incomplete items,
        /// and every other exception propagates.
        /// </summary>
        private static bool IsIO(Exception e){ return e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException || e is InvalidDataException; }
        /// <summary>
        /// The trailing backslash stops false prefixes: "C:\Games\WoW2" is not under
        /// "C:\Games\WoW", but the folder itself counts as under itself.
        /// </summary>
        private static bool Under(string path,string parent){ return Game.Ignore.Equals(path,parent)||path.StartsWith(parent+"\\",StringComparison.OrdinalIgnoreCase);}
        private static bool Ends(string name,string suffix){ return name.EndsWith(suffix,StringComparison.OrdinalIgnoreCase);}
        private void Note(string id,string level,string title,string detail,string example=null){
            // Findings are keyed by id. The first call fixes level, title and detail, and every
            // later call with that id only raises the count.
            Finding f=report.findings.FirstOrDefault(x=>x.id==id); if(f==null){f=new Finding{id=id,level=level,title=title,detail=detail};report.findings.Add(f);}
            // Keeps at most five distinct examples. An example over 155 characters is cut to 152
            // plus an ellipsis.
            f.count++; if(example!=null&&f.examples.Count<5&&!f.examples.Contains(example))f.examples.Add(example.Length>155?example.Substring(0,152)+"…":example);
        }
        /// <summary>
        /// Turns a path into a short label that hides account, realm and character names. For
        /// example, WTF\Account\X\SavedVariables\Foo.lua becomes SavedVariables\Foo.lua, and any
        /// other deep WTF path becomes WTF\….
        /// </summary>
        private string Label(string path){
            if(Under(path,wtf)){ if(Game.Ignore.Equals(path,wtf))return "WTF";
              if(Game.Ignore.Equals(path,Path.Combine(wtf,"Account")))return "WTF\\Account";
              if(Game.Ignore.Equals(Path.GetFileName(Path.GetDirectoryName(path)),"SavedVariables")&&Ends(path,".lua"))return "SavedVariables\\"+Path.GetFileName(path);
              return "WTF\\…";
            }
            // Any path outside the game root is labelled VirtualStore. A path inside the root
            // becomes relative to it.
            if(!Under(path,game.Root))return "VirtualStore"; return path.Substring(game.Root.Length).TrimStart(new[]{'\\'});
        }
        /// <summary>
        /// Any path outside the game root also marks the VirtualStore comparison as incomplete.
        /// </summary>
        private void Incomplete(string path){ report.partial=true; if(!Under(path,game.Root))report.virtualIncomplete=true; report.skipped++; Note("unreadable","warning","Часть файлов недоступна","Закройте игру и проверьте доступ к отмеченным папкам. Сравнение может быть неполным.",Label(path)); }
        private void Access(string path,bool directory){
            // For a folder whose write right is granted, the child-create right is checked next.
            // Writing existing files can succeed while creating new folders fails.
            int can=WindowsAccess.CheckAccess(path,WriteRight); if(directory&&can==0){ int create=WindowsAccess.CheckAccess(path,ChildCreateRight);
              if(create==AccessDenied||create==PrivilegeNotHeld)Note("mkdir","warning","Нет права создавать подпапки","Существующие файлы могут сохраняться, а новые персонажи и папки SavedVariables — нет.",Label(path)); else if(create!=0)Incomplete(path); }
            // A write denial is counted as a folder, a .bak backup or an ordinary file, but all
            // three share one "write" finding.
            if(can==0)return; if(can==AccessDenied||can==PrivilegeNotHeld){ if(directory)report.deniedFolders++;else if(Ends(path,".bak"))report.deniedBackups++;else report.deniedFiles++;
              Note("write","warning","Доступ к сохранениям ограничен","Менеджер не получил права записи. У игры с другими правами результат может отличаться. Проверьте права на WTF и используйте один режим запуска.",Label(path)); return; }
            if(can==SharingViolation||can==LockViolation) { report.lockedFiles++; Note("locked","warning","Файл настроек занят","Повторите проверку после выхода из WoW. Если блокировка остаётся, проверьте программы синхронизации.",Label(path)); return; }
            Incomplete(path);
        }
        /// <summary>
        /// Walks with an explicit stack instead of recursion. With mirror set, it only counts and
        /// compares VirtualStore settings files and records no directories, files or access
        /// results.
        /// </summary>
        private void Walk(string root,bool mirror){ var stack=new Stack<DirectoryInfo>(); stack.Push(new DirectoryInfo(root));
            // Directories are recorded and access-checked only in the main walk, and access checks
            // run only inside WTF.
            while(stack.Count>0){ DirectoryInfo dir=stack.Pop(); try{Game.Plain(dir.FullName); if(!mirror){report.directories++;directories.Add(dir.FullName);if(Under(dir.FullName,wtf))Access(dir.FullName,true);}
                foreach(FileSystemInfo item in dir.EnumerateFileSystemInfos()){ if(report.files+report.directories+stack.Count+report.virtualFiles>=MaxEntries){Incomplete(dir.FullName);return;}
                // Reparse points such as junctions and symbolic links are never followed, which
                // keeps the walk inside the chosen tree and away from cycles.
                try{ if((item.Attributes&FileAttributes.ReparsePoint)!=0){if(mirror)report.virtualIncomplete=true; report.skipped++;report.partial=true;Note("link","info","Ссылки пропущены","Проверка не переходит по ссылкам и точкам подключения.",Label(item.FullName));continue;}
                 DirectoryInfo child=item as DirectoryInfo; if(child!=null){stack.Push(child);continue;} FileInfo f=(FileInfo)item;
                 if(mirror){ if(Ends(f.Name,".lua")||Ends(f.Name,".wtf")||Ends(f.Name,".lua.bak")){report.virtualFiles++;CompareMirror(f);} continue;}
                 // Every file adds to the totals, but only add-on and WTF files join the lookup
                 // set.
                 report.files++;report.bytes+=f.Length; if(Under(f.FullName,game.Addons)||Under(f.FullName,wtf))files.Add(f.FullName);
                 // An empty .mpq under Data is an error, because the game archive itself is empty.
                 if(Under(f.FullName,Path.Combine(game.Root,"Data"))&&Ends(f.Name,".mpq")){report.archives++; if(f.Length==0)Note("data-empty","error","Пустой архив игры","Проверьте клиент по исходной сборке. Менеджер не заменяет файлы игры.",Label(f.FullName));}
                 // Settings files are .lua, .lua.bak, .wtf and AddOns.txt under WTF. A read-only
                 // file is reported as such and skips the access check.
                 if(Under(f.FullName,wtf)&&(Ends(f.Name,".lua")||Ends(f.Name,".lua.bak")||Ends(f.Name,".wtf")||Game.Ignore.Equals(f.Name,"AddOns.txt"))){ configs.Add(f.FullName); if(f.IsReadOnly)report.readOnlyFiles++; if(f.IsReadOnly)Note("readonly","error","Настройки помечены «Только чтение»","Проверьте свойства конкретных файлов в WTF. Перед изменениями сделайте копию папки.",Label(f.FullName));else Access(f.FullName,false); }
                }catch(Exception skip) when(IsIO(skip)){Incomplete(item.FullName);} }
            }catch(Exception outer) when(IsIO(outer)){Incomplete(dir.FullName);} }
        }
        /// <summary>
        /// Uppercase hex of the bytes with the dashes removed. For example, {0x0A, 0xFF} becomes
        /// "0AFF".
        /// </summary>
        private static string Digest(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","");}
        /// <summary>
        /// Profiles are the direct subfolders of WTF\Account.
        /// </summary>
        private void Saves(){ string account=Path.Combine(wtf,"Account"); report.profiles=directories.Count(d=>Game.Ignore.Equals(Path.GetDirectoryName(d),account));
            // Without WTF, the write access of the game root is checked instead, since WTF would
            // have to be created there.
            if(!directories.Contains(wtf,Game.Ignore)){Note("no-wtf","warning","Нет папки WTF","Проверьте выбранный клиент. После первого входа выйдите из игры штатно и повторите проверку.",null);Access(game.Root,true);}
            // Removing the last four characters turns Foo.lua.bak into Foo.lua, the main file the
            // backup should sit beside. Only files directly inside a SavedVariables folder are
            // counted here.
            foreach(string item in configs.ToArray()) if(Game.Ignore.Equals(Path.GetFileName(Path.GetDirectoryName(item)),"SavedVariables")){ if(Ends(item,".lua.bak")){ report.backups++; if(!files.Contains(item.Substring(0,item.Length-4)))Note("orphan","warning","Есть копия без основного файла","Сохраните копию WTF. Проверьте соответствующий профиль перед ручным восстановлением.",Path.GetFileName(item)); } else if(Ends(item,".lua")) { report.saved++; try{ FileInfo f=new FileInfo(item); string rel=item.Substring(wtf.Length+1), label=f.Name; long size=f.Length; if(size>0)InspectLua(f); if(size==0)Note("empty","error","Пустые файлы настроек","Проверьте соседние .lua.bak до следующего выхода из игры. Нулевой размер сам по себе не доказывает сброс.",label+(files.Contains(item+".bak")?" · есть .bak":""));
              // A backup more than three seconds newer than its main file is flagged. With a
              // 10000-byte backup the limit is 2000, so a 1500-byte main file is reported as
              // shrunken; backups under 4096 bytes are ignored.
              if(size>0&&files.Contains(item+".bak")){ FileInfo backup=new FileInfo(item+".bak"); DateTime backupTime=backup.LastWriteTimeUtc, mainTime=f.LastWriteTimeUtc; if(backupTime>mainTime.AddSeconds(3))Note("bak-newer","warning","Копия .bak новее основного файла","Возможен откат или восстановление из облака. Сравните обе версии до следующего выхода.",label); if(backup.Length>=4096&&size<backup.Length/5)Note("shrank","warning","Файл настроек заметно меньше копии","Текущий файл занимает меньше пятой части .bak. Это бывает при очистке данных и при сбросе профиля. Сохраните обе версии до следующего выхода из игры.",label); }
              // The id hashes the uppercase relative path, so it stays the same across case
              // changes and install locations. Content is hashed only for files up to 32 MiB while
              // the budget lasts; otherwise hash stays null. Shared read access lets the file be
              // read while the game holds it open.
              string hash=null, id; using(SHA256 sha=SHA256.Create()){ id=Digest(sha.ComputeHash(Encoding.UTF8.GetBytes(rel.ToUpperInvariant()))); if(size<=33554432&&size<=remainingHashBytes){ remainingHashBytes-=size; using(FileStream read=File.Open(item,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))hash=Digest(sha.ComputeHash(read)); }else Note("large","info","Крупные файлы сверяются по размеру и дате","Для них изменение содержимого без изменения даты и размера может остаться незамеченным.",label); }
              // Size and write time are checked again after hashing. If the file changed while it
              // was being read, no stamp is recorded and the file counts as incomplete.
              string mark=f.LastWriteTimeUtc.Ticks.ToString(); f.Refresh(); if(!f.Exists||size!=f.Length||mark!=f.LastWriteTimeUtc.Ticks.ToString()){Incomplete(item);continue;}
              // Stamps are capped at 5000. A relative path of six parts
              // (Account\ACC\Realm\Char\SavedVariables\Foo.lua) gets the character scope, and the
              // four-part account path gets the account scope.
              if(report.marks.Count>=5000){Incomplete(item);continue;} report.marks.Add(new SaveStamp{id=id,name=label,scope=rel.Split('\\').Length>=6?"Персонаж":"Аккаунт",hash=hash,size=size,written=mark});
            }catch(Exception e)when(IsIO(e)){Incomplete(item);} } }
            if(report.saved==0)Note("no-saves","warning","Файлы SavedVariables не найдены","Измените настройку аддона, выполните /reload и проверьте ещё раз. Проверьте, что открыли нужную копию игры.",null);
        }
        /// <summary>
        /// Reads the installed add-ons and their TOC files. This fills the saved-variable
        /// declarations that CheckSettings relies on later.
        /// </summary>
        private void Addons(){ var warnings=new List<string>(); List<Addon> addons=new List<Addon>();
            // If the add-on scan fails, the add-on checks are abandoned and only the AddOns folder
            // is marked incomplete.
            try{ addons=game.ScanInstalled(warnings); }catch(Exception e)when(IsIO(e)){Incomplete(game.Addons);return;}
            report.modules=addons.Count; foreach(string item in warnings)Note("structure","warning","Замечания к модулям","Проверьте структуру папок, одноимённые TOC и обязательные зависимости.",item);
            if(!directories.Contains(game.Addons,Game.Ignore))Note("no-addons","warning","Нет Interface\\AddOns","Убедитесь, что выбрали папку нужного клиента.",null);
            // Every status other than "match" gets the same version finding.
            foreach(Addon addon in addons){ if(addon.status!="match")Note("api","warning","Проверьте версию аддона","Для WotLK 3.3.5a ожидается Interface 30300. Несовпадение само по себе не подтверждает поломку.",addon.folder);
                try{ string folder=Game.Child(game.Addons,addon.folder), toc=Game.Child(folder,addon.folder+".toc"); bool declared=false;
                  // The prefix test also matches SavedVariablesPerCharacter, so either kind of
                  // declaration counts the add-on as declaring.
                  foreach(string raw in File.ReadLines(toc)){ string line=raw.Trim(); Declaration(addon.folder,line); if(line.StartsWith("##")&&line.Substring(2).TrimStart().StartsWith("SavedVariables",StringComparison.OrdinalIgnoreCase))declared=true;
                    // A .lua or .xml entry counts as missing when it is overlong, rooted, contains
                    // a colon, or resolves to a path absent from the scanned files. Lines starting
                    // with # or -- are skipped.
                    if(line.Length>0&&!line.StartsWith("#")&&!line.StartsWith("--"))if(Ends(line,".lua")||Ends(line,".xml")){ report.checkedRefs++; if(line.Length>500||Path.IsPathRooted(line)||line.Contains(":")||!files.Contains(Path.GetFullPath(Path.Combine(folder,line))))Note("reference","warning","Файлы из TOC не найдены","Проверьте комплектность аддона. Отдельные локализации и пользовательские файлы могут быть необязательными.",addon.folder+" · "+line); }
                } if(declared)report.declared++;
            }catch(Exception e)when(IsIO(e)||e is ArgumentException||e is NotSupportedException){Incomplete(game.Addons);} }
        }
        /// <summary>
        /// Runs only when the client sits under Program Files, where file virtualization can apply.
        /// Empty special-folder paths are ignored.
        /// </summary>
        private void Mirror(){ if(!new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.Any(d=>d.Length>0&&Under(game.Root,d)))return;
            report.protectedFolder=true; Note("protected","info","Клиент установлен в Program Files","Запуск игры с разными правами может переключать место сохранения. При отказах проверьте VirtualStore, сохраните копию WTF и создайте отдельную копию игры через настройки.",null);
            string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); if(local.Length==0)return; string virtualRoot=Path.Combine(local,"VirtualStore");
            // The three-character drive prefix such as "C:\" is dropped, and the remaining path is
            // rebuilt under VirtualStore with WTF appended. The walk runs only if that folder
            // exists.
            try{Game.Plain(virtualRoot);string current=virtualRoot;foreach(string part in game.Root.Substring(3).Split('\\'))current=Game.Child(current,part);current=Game.Child(current,"WTF");mirrorRoot=current;if(Directory.Exists(current))Walk(current,true);if(report.virtualFiles>0)Note("virtual","warning","В VirtualStore найдена дополнительная папка настроек","Проверьте даты сохранений в обеих папках WTF. Избегайте чередования обычного запуска и запуска с правами администратора.",null);}catch(Exception e)when(IsIO(e)){Incomplete(virtualRoot);}
        }
        /// <summary>
        /// The order matters. Walk fills the shared lists, Addons fills the declarations, Saves
        /// counts profiles, and WindowsAndProfiles runs CheckSettings and Defender last using all
        /// of them.
        /// </summary>
        public static Diagnosis Inspect(Game g){ Diagnostics d=new Diagnostics(g); Diagnosis r=d.report; d.Walk(g.Root,false);
            // Reported when either the Data folder is missing or the walk found no .mpq files.
            if(!d.directories.Contains(Path.Combine(g.Root,"Data"),Game.Ignore)||r.archives==0)d.Note("data","warning","Не найдены архивы Data\\*.MPQ","Проверьте путь к клиенту и наличие игровых данных.",null);
            if(WindowsAccess.BlockedPath(g)!=null)d.Note("addons-write","warning","Запись аддонов ограничена","При установке можно настроить доступ для этой игры один раз или разрешить только текущее действие. Доступ к WTF проверяется отдельно.",null);
            d.Addons();d.Saves();d.Mirror();d.WindowsAndProfiles();
            // A free-space threshold of 512 MiB. A failure to read the drive only marks the root
            // incomplete.
            try{DriveInfo drive=new DriveInfo(Path.GetPathRoot(g.Root));r.freeBytes=drive.AvailableFreeSpace;r.diskFormat=drive.DriveFormat;if(drive.DriveType==DriveType.Network||drive.DriveType==DriveType.Removable)d.Note("drive","warning","Клиент на сетевом или съёмном диске","Проверьте доступность носителя до полного завершения игры.",null);if(r.freeBytes<512L*1048576)d.Note("disk","warning","На диске меньше 512 МБ","Освободите место для новых сохранений и копий.",null);}catch(Exception e)when(IsIO(e)){d.Incomplete(g.Root);}
            // OrderBy is stable, so errors come first, then warnings, then info, and findings
            // within a level keep their order of discovery.
            r.checkedAt=DateTime.UtcNow.ToString("o"); r.findings=r.findings.OrderBy(f=>f.level=="error"?0:f.level=="warning"?1:2).ToList(); return r;
        }
        /// <summary>
        /// For "## SavedVariables: FooDB, BarDB", the key is SavedVariables and the tokens are
        /// FooDB and BarDB. The colon must sit at index 3 or later so the key has at least one
        /// character.
        /// </summary>
        private void Declaration(string folder,string line){ if(!line.StartsWith("##")||line.Length>4096)return; int colon=line.IndexOf(':'); if(colon<3)return; string key=line.Substring(2,colon-2).Trim(); if(!Game.Ignore.Equals(key,"SavedVariables")&&!Game.Ignore.Equals(key,"SavedVariablesPerCharacter"))return;
            // A repeat is noted even when the same add-on declares one name in both SavedVariables
            // and SavedVariablesPerCharacter, since previous then equals folder.
            foreach(string token in Regex.Split(line.Substring(colon+1).Trim(),@"[,\s]+")) if(token.Length>0){declaredBy.Add(folder);string previous;if(variables.TryGetValue(token,out previous))Note("variable","warning","Повторные объявления SavedVariables","Два модуля или области хранения используют одну переменную. Проверьте копии аддона и версии. Совместное использование бывает намеренным.",previous+" · "+folder);else variables[token]=folder;}
        }
        /// <summary>
        /// The VirtualStore copy counts as newer when the active file is missing or was written
        /// more than three seconds before it.
        /// </summary>
        private void CompareMirror(FileInfo f){ string active=wtf+f.FullName.Substring(mirrorRoot.Length);if(!files.Contains(active)||File.GetLastWriteTimeUtc(active)<f.LastWriteTimeUtc.AddSeconds(-3))report.virtualNewer++; }
        /// <summary>
        /// Files over 4 MiB or beyond the remaining budget are skipped without notice.
        /// </summary>
        private void InspectLua(FileInfo f){ if(f.Length>4194304||f.Length>analysisBudget)return;analysisBudget-=f.Length;byte[] bytes=new byte[(int)f.Length];
            // A short read means the file shrank during reading, so it is marked incomplete and
            // left unchecked.
            using(FileStream read=File.Open(f.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){int offset=0,n;while(offset<bytes.Length&&(n=read.Read(bytes,offset,bytes.Length-offset))>0)offset+=n;if(offset<bytes.Length){Incomplete(f.FullName);return;}}
            report.checkedLua++; if(Array.IndexOf(bytes,(byte)0)!=-1){Note("null-byte","warning","Нулевые байты в сохранениях","Возможна порча или неподходящая кодировка. Сохраните обе версии файла и сравните с .bak.",f.Name);return;}
            int depth=0; char quote=(char)0; string text=Encoding.UTF8.GetString(bytes);
            if(string.IsNullOrWhiteSpace(text)){Note("blank","warning","В файле одни пробелы","Проверьте резервную копию.",f.Name);return;}
            // Long-bracket strings and block comments are beyond this scanner, so any file
            // containing them is left unchecked.
            if(text.Contains("[[")||text.Contains("[="))return;
            // Inside a quoted string, a backslash skips the next character, so an escaped quote
            // does not end the string.
            for(int i=0;i<text.Length;i++){char ch=text[i]; if(quote!=0){if(ch=='\\')i++;else if(ch==quote)quote=(char)0;continue;}
                // A -- comment is skipped to the end of the line. A closing brace that drives
                // depth below zero stops the scan, and the nonzero depth is then reported.
                if(ch=='\''||ch=='"')quote=ch; else if(ch=='-'&&i+1<text.Length&&text[i+1]=='-'){ for(;i<text.Length&&text[i]!='\n'&&text[i]!='\r';i++)continue; } else if(ch=='{')depth++; else if(ch=='}'&&--depth<0)break; }
            // An unclosed string or unbalanced braces suggest a write that stopped partway
            // through.
            if(depth!=0||quote!=0)Note("truncated","warning","Возможна незавершённая запись Lua","Нарушен баланс кавычек или фигурных скобок в сохранении. Скопируйте WTF, сравните файл с .bak и проверьте ошибки Lua. Это предварительная проверка.",f.Name);
        }
        private void CheckSettings(){
          // A write time more than ten minutes in the future is flagged for every settings file,
          // including .lua files.
          foreach(string item in configs.ToArray()){ try{ FileInfo f=new FileInfo(item); if(f.LastWriteTimeUtc>DateTime.UtcNow.AddMinutes(10))Note("clock","warning","Время записи в будущем","Проверьте дату и часовой пояс Windows. Сортировка копий по времени может вводить в заблуждение.",Label(item));
              // SavedVariables files are handled by Saves, so only .wtf files and AddOns.txt go
              // past this point.
              if(Ends(item,".lua.bak")||Ends(item,".lua"))continue;
              // Capped at 2000 entries and 1 MiB per file, and it draws on the same byte budget as
              // InspectLua.
              if(report.settings.Count>=2000||f.Length>1048576||f.Length>analysisBudget){Incomplete(item);continue;}analysisBudget-=f.Length;byte[] bytes=new byte[(int)f.Length];
              using(FileStream read=File.Open(item,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){int offset=0,n;while(offset<bytes.Length&&(n=read.Read(bytes,offset,bytes.Length-offset))>0)offset+=n;if(offset<bytes.Length){Incomplete(item);continue;}}
              // Unlike Saves, the id here hashes the full absolute path in uppercase.
              using(SHA256 sha=SHA256.Create())report.settings.Add(new SaveStamp{id=Digest(sha.ComputeHash(Encoding.UTF8.GetBytes(item.ToUpperInvariant()))),hash=Digest(sha.ComputeHash(bytes)),name=Game.Ignore.Equals(f.Name,"AddOns.txt")?"AddOns.txt":Game.Ignore.Equals(f.Name,"Config.wtf")?"Config.wtf":"Файл .wtf",scope="Игра",written=f.LastWriteTimeUtc.Ticks.ToString(),size=f.Length});
              if(!Game.Ignore.Equals(f.Name,"AddOns.txt"))continue;
              // Each "Name: disabled" line is read, and a leading byte-order mark is stripped from
              // the name. The entry is reported only for add-ons that declare saved variables, or
              // for PlanGamesWA.
              foreach(string raw in Encoding.UTF8.GetString(bytes).Split('\n')){int colon=raw.IndexOf(':');if(colon<1)continue;string mode=raw.Substring(colon+1).Trim();if(Game.Ignore.Equals(mode,"disabled")){string name=raw.Substring(0,colon).Trim().TrimStart('\uFEFF');if(declaredBy.Contains(name)||Game.Ignore.Equals(name,"PlanGamesWA"))Note("disabled","info","В AddOns.txt отключены модули","Проверьте список модулей именно для нужного персонажа. Отключение может быть намеренным.",name);}}
            }catch(Exception e)when(IsIO(e)){Incomplete(item);} }
        }
        private void Defender(){
          // This text stays in the report when the log cannot be read, because every failure below
          // is absorbed.
          report.defender="Журнал недоступен";
          // Event 1123 from the last 604800000 ms, which is seven days, read newest first.
          try{EventLogQuery query=new EventLogQuery("Microsoft-Windows-Windows Defender/Operational",PathType.LogName,"*[System[(EventID=1123) and TimeCreated[timediff(@SystemTime) <= 604800000]]]");query.ReverseDirection=true;int hits=0,seen=0;
            // Reads at most 100 events. An event counts when any string property contains the game
            // root followed by a backslash.
            using(EventLogReader reader=new EventLogReader(query))while(seen++<100){using(EventRecord record=reader.ReadEvent()){if(record==null)break;if(record.Properties.Any(p=>p.Value is string v&&v.IndexOf(game.Root+"\\",StringComparison.OrdinalIgnoreCase)>=0))hits++;}}
            // The suffix appears once the 100-event cap has been reached.
            report.defender="Блокировки за 7 дней · "+hits+(seen>100?" (последние 100 событий)":"");if(hits>0)Note("defender","warning","Защитник Windows блокировал доступ","Есть события 1123 с путём этой игры. Сверьте время и приложение в журнале защиты Windows. Не отключайте антивирус.",null);}catch(Exception e)when(IsIO(e)||e is EventLogException||e is InvalidOperationException||e is Win32Exception){}
        }
        private void WindowsAndProfiles(){ report.admin=WindowsAccess.Admin; string exe=Path.Combine(game.Root,"Wow.exe");
            // Both the per-user and the machine-wide compatibility layers are read for the exact
            // Wow.exe path. A RUNASADMIN marker in either one sets the flag.
            foreach(string hive in new[]{"HKEY_CURRENT_USER","HKEY_LOCAL_MACHINE"})try{ string value=Registry.GetValue(hive+"\\Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers",exe,null) as string; if(value!=null&&value.IndexOf("RUNASADMIN",StringComparison.OrdinalIgnoreCase)>=0)report.adminFlag=true;}catch(Exception e)when(IsIO(e)){}
            if(report.adminFlag)Note("compatibility","warning","Windows запрашивает повышение для Wow.exe","В свойствах файла проверьте «Совместимость» и настройки для всех пользователей. Перед сменой режима сравните папки WTF.",null);
            if(report.admin)Note("admin","info","Менеджер запущен с повышенными правами","Обычный запуск дочерней игры унаследует права менеджера. Для проверки обычных прав запустите PlanGames без повышения.",null);
            // A process counts as this client only when its main module path equals Wow.exe in
            // this root. Processes whose module cannot be read are counted as unknown.
            foreach(Process process in Process.GetProcessesByName("Wow"))using(process)try{ if(Game.Ignore.Equals(exe,process.MainModule.FileName))report.wowProcesses++; else report.otherClients++; }catch(Exception e)when(e is Win32Exception||e is InvalidOperationException||e is NullReferenceException){report.unknownClients++;}
            if(report.wowProcesses>1)Note("multiple","warning","Открыто несколько копий этой игры","При выходе второй клиент может перезаписать настройки первого. Повторите тест с одним окном.",null);
            if(report.otherClients>0||report.unknownClients>0)Note("other-client","info","Есть другие процессы WoW","Не все процессы удалось связать с выбранной папкой. Сверьте путь Wow.exe и ярлыка.",null);
            // Stops at the first sync folder that contains the root, so only one note is made.
            foreach(string variable in new[]{"OneDrive","OneDriveConsumer","OneDriveCommercial","Dropbox"}){string value=Environment.GetEnvironmentVariable(variable);if(value!=null&&value.Length>0&&Under(game.Root,value)){Note("sync","warning","Клиент в папке синхронизации","Проверьте конфликты версий и доступность файлов без сети. Сравните с локальной копией.",null);break;}}
            // Temp or conflict files are merged under one finding, so its count shows how many
            // were found.
            foreach(string item in files)if(Under(item,wtf)&&(Ends(item,".tmp")||Ends(item,".lua.new")||Ends(item,".wtf.old")||item.IndexOf("conflicted copy",StringComparison.OrdinalIgnoreCase)>=0))Note("temp","info","Найдены временные или конфликтующие файлы","Сравните даты с последним выходом из игры и историей синхронизации. Перед восстановлением сохраните копию WTF.",null);
            // The part after WTF starts with a backslash, so "\Account\ACC\Realm\Char" splits into
            // five parts; that depth is a character folder unless it is named SavedVariables.
            report.characters=directories.Count(d=>Under(d,wtf)&&d.Substring(wtf.Length).Split('\\').Length==5&&Under(d,Path.Combine(wtf,"Account"))&&!Game.Ignore.Equals(Path.GetFileName(d),"SavedVariables"));
            // profiles is set by Saves, so this check relies on Saves having run earlier.
            if(report.profiles>1)Note("accounts","info","Несколько папок аккаунтов","Проверьте, на каком аккаунте, мире и персонаже менялись настройки. После переноса сервера может использоваться новый профиль.",null);
            CheckSettings();
            Defender();
        }
    }
    /// <summary>
    /// A plain holder of four public strings with no behaviour.
    /// </summary>
    public sealed class ElvPlan { public string character,realm,template,token; }
}
