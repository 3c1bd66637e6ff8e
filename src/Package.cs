/*
 * Installs game add-ons from ZIP archives. Package validates an archive's size, paths, link flags,
 * entry CRCs and file types, finds add-on roots by their .toc files, then extracts the chosen
 * folders into a staging directory. Changes.Replace moves the staged folders into place, backing
 * up any existing folders and undoing every move if one fails. Catalog supplies verified archive
 * streams, taken from embedded resources, a bundled folder, a local cache or a download, and warns
 * about add-ons that overlap ones already installed. The hash given by Preview must come back
 * unchanged to Install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Circle {
public sealed class Package : IDisposable {
 static readonly HashSet<string> allowed=new HashSet<string>(".lua .xml .toc .txt .md .tga .blp .jpg .jpeg .png .gif .dds .wav .mp3 .ogg .ttf .otf .flac .csv .json .bmp .fon .ini .m2 .skin .anim .wmo .xsd .rst .yaml .yml".Split(' '),Game.Ignore);
 static readonly HashSet<string> skip=new HashSet<string>(".pkgmeta .gitignore .gitattributes nopatch .directory".Split(' '),Game.Ignore);
 static readonly HashSet<string> documentation=new HashSet<string>(".textile .html .wiki .xsl .iml .psd .rtf .lbf".Split(' '),Game.Ignore);
 /// <summary>
 /// bytes is the running total of declared uncompressed sizes. hash first holds the archive's
 /// SHA-256, then a hash of the install plan.
 /// </summary>
 internal const long MiB=1048576;readonly ZipArchive archive;readonly Game game;readonly string hash;long bytes;
 readonly Dictionary<string,ZipArchiveEntry> files=new Dictionary<string,ZipArchiveEntry>(Game.Ignore);
 readonly Dictionary<string,string> prefixes=new Dictionary<string,string>(Game.Ignore);
 readonly Dictionary<ZipArchiveEntry,uint> crcs=new Dictionary<ZipArchiveEntry,uint>();
 readonly List<Addon> items=new List<Addon>();
 /// <summary>
 /// The SHA-256 read leaves the stream at its end, so Position is reset before reading the CRCs and
 /// again inside the ZipArchive. leaveOpen is true, so the caller keeps ownership of input.
 /// </summary>
 public Package(Game game,Stream input){this.game=game;Game.Check(input.Length<=128*MiB,"Архив больше 128 МБ.");
  using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(input)).Replace("-","");input.Position=0;
  uint[] crc=Integrity.ReadCrc(input);
  archive=new ZipArchive(input,ZipArchiveMode.Read,true);Game.Check(archive.Entries.Count==crc.Length,"Число записей в ZIP не совпадает.");
  // CRCs are paired with entries by position, which relies on the count check above and on both
  // lists being in the same order.
  int n=0;foreach(var x in archive.Entries){crcs[x]=crc[n++];string f=x.FullName.Replace('\\','/');
   var p=f.TrimEnd('/').Split('/');Game.Check(p.Length<=24&&p.All(Game.SafeName),"Недопустимый путь внутри ZIP.");
   // Rejects entries flagged as reparse points in the DOS attribute word, or as symbolic links in
   // the Unix mode held in the high 16 bits.
   Game.Check((x.ExternalAttributes&0x400)==0&&((x.ExternalAttributes>>16)&0xf000)!=0xa000,"В архиве обнаружена ссылка.");
   if(!f.EndsWith("/")){Game.Check(!files.ContainsKey(f),"Дубликат пути в ZIP.");
    // The sum is inside the check, so it grows only for entries within the 64 MiB limit. Five 60
    // MiB files give 240 MiB after four, then 300 MiB, and the fifth fails.
    Game.Check(x.Length<=64*MiB&&x.Length>=0&&(bytes+=x.Length)<=256*MiB,"Превышен лимит распаковки.");
    // Directory entries, .svn contents, skip-listed names and documentation extensions are never
    // added to files, so later steps never see them.
    if(!p.Contains(".svn",Game.Ignore)&&!skip.Contains(p.Last())&&!documentation.Contains(Path.GetExtension(p.Last())))files.Add(f,x);}}
  // A .toc is a candidate root when it sits at the archive top, or its folder is named after it,
  // after it plus -master or -main, or as name-40-hex-digits. "Foo-master/Foo.toc" gives prefix
  // "Foo-master/" and name "Foo". Shortest prefixes come first, so outer roots win.
  foreach(var x in files.Keys.Where(k=>k.EndsWith(".toc",StringComparison.OrdinalIgnoreCase)).Select(k=>new{key=k,prefix=k.Substring(0,k.LastIndexOf('/')+1),name=Path.GetFileNameWithoutExtension(k)}).Where(x=>x.prefix==""||Game.Ignore.Equals(Path.GetFileName(x.prefix.TrimEnd('/')),x.name)||Game.Ignore.Equals(Path.GetFileName(x.prefix.TrimEnd('/')),x.name+"-master")||Game.Ignore.Equals(Path.GetFileName(x.prefix.TrimEnd('/')),x.name+"-main")||Regex.IsMatch(x.prefix,@"^[\w.-]+-[a-f0-9]{40}/$")).OrderBy(x=>x.prefix.Length).ToList())
   if(!prefixes.Values.Any(v=>x.prefix.StartsWith(v,StringComparison.OrdinalIgnoreCase)&&x.prefix.Length>v.Length)){
    // Roots nested deeper under an accepted prefix are skipped. A repeated add-on name or prefix
    // makes the layout ambiguous, which is rejected.
    Game.Check(Game.SafeName(x.name)&&!prefixes.ContainsKey(x.name)&&!prefixes.Values.Contains(x.prefix,Game.Ignore),"Неоднозначная структура ZIP. Проверьте вложенные TOC.");
    Game.Check(!x.prefix.Split('/').Any(s=>Game.Ignore.Equals(s,"WTF")||Game.Ignore.Equals(s,"Account")),"Архив содержит каталог настроек.");
    // Each .toc is parsed through Addon.Read, and installed and current record whether and which
    // version of that folder already exists.
    prefixes.Add(x.name,x.prefix);Addon a;using(var s=files[x.key].Open())a=Addon.Read(x.name,s);var old=game.Existing(game.Addons,x.name);a.installed=old!=null;a.current=old?.version;items.Add(a);}
  Game.Check(items.Count>0&&items.Count<=100,"В ZIP нужны 1–100 аддонов с одноимёнными .toc.");
  // The plan lists the game root, the archive hash, each folder with its installed flag, and for
  // installed folders a hash of their current .toc.
  string plan=game.Root+"\n"+hash;foreach(var f in items){plan+="\n"+f.folder+" "+f.installed;
   if(f.installed)using(var sha=SHA256.Create())using(var s=File.OpenRead(Game.Child(Game.Child(game.Addons,f.folder),f.folder+".toc")))plan+=BitConverter.ToString(sha.ComputeHash(s));}
  // The final hash covers both the archive and the current install state, so Install refuses if
  // either changed after Preview.
  using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(plan))).Replace("-","");
  // Only files under accepted prefixes are type-checked. The whole file name is also compared, so
  // extensionless LICENSE-style names can pass.
  foreach(var pair in files)if(prefixes.Values.Any(v=>pair.Key.StartsWith(v,StringComparison.OrdinalIgnoreCase))){string name=Path.GetFileName(pair.Key);
   Game.Check(allowed.Contains(Path.GetExtension(name))||new[]{"LICENSE","README","CHANGELOG","COPYING"}.Contains(name,Game.Ignore),"Неподдерживаемый тип файла: "+name);}}
 public object Preview(string overlap) {
  return new {hash,bytes,items,overlap};}
 /// <summary>
 /// Every add-on must report interface 30300, and the folder set must equal the catalog's module
 /// set. An install must select exactly that set.
 /// </summary>
 public void CheckCatalog(CatalogEntry entry,Request req){
  var catalog=new HashSet<string>(entry.modules.Select(x=>x.folder),Game.Ignore);
  Game.Check(items.All(x=>x.api=="30300")&&catalog.SetEquals(items.Select(x=>x.folder)),"Список модулей или номер интерфейса отличается от каталога.");
  if(req.action=="install")Game.Check(req.folders!=null&&catalog.SetEquals(req.folders),"Пакет из каталога устанавливается целиком вместе с зависимостями.");}
 public void Install(Request req) {
  Game.Check(hash==req.hash,"Архив или установленные аддоны изменились. Откройте ZIP заново.");
  // Folder names must be non-empty and distinct ignoring case, so no folder is extracted twice.
  Game.Check(req.folders!=null&&req.folders.Length>0&&req.folders.Distinct(Game.Ignore).Count()==req.folders.Length,"Выберите папки для установки.");
  foreach(string name in req.folders){Addon f=items.FirstOrDefault(x=>Game.Ignore.Equals(x.folder,name));
   Game.Check(f!=null&&f.status!="newer","Выбранный аддон не подходит для WotLK 3.3.5a.");}
  game.CanWrite();
  // Each call stages into its own random directory under game.Work, and nothing touches the live
  // AddOns folder before Replace.
  string stage=Game.Child(game.Work,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);bool committed=false;
  try{var buffer=new byte[65536];
   foreach(string name in req.folders){string prefix=prefixes[name];foreach(var pair in files)if(pair.Key.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)){
     string target=Game.Child(stage,name);foreach(string part in pair.Key.Substring(prefix.Length).Split('/'))target=Game.Child(target,part);
     // actual starts at all ones and is inverted at the end, following the usual CRC-32
     // convention. CreateNew cannot overwrite because duplicate paths were already rejected.
     Directory.CreateDirectory(Path.GetDirectoryName(target));long copied=0;uint actual=uint.MaxValue;using(var input=pair.Value.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){int n;
      // Reading stops as soon as the data exceeds the entry's declared length.
      while((n=input.Read(buffer,0,buffer.Length))>0){copied+=n;Game.Check(copied<=pair.Value.Length,"Неверный размер записи ZIP.");actual=Integrity.Update(actual,buffer,n);output.Write(buffer,0,n);}}
     Game.Check(copied==pair.Value.Length,"Неполная запись ZIP.");Game.Check(~actual==crcs[pair.Value],"Повреждён файл в ZIP: "+pair.Key);}
    // Checks that the staged folder is recognised as an add-on before anything is replaced.
    Game.Check(game.Existing(stage,name)!=null,"Неполный комплект файлов.");}
   // committed is set before Replace, so a failing Replace never triggers the recursive delete,
   // and folders rolled back into the stage are kept. After success the stage is removed only if
   // empty.
   committed=true;Changes.Replace(game,stage,req.folders);}
  finally{if(!committed&&Directory.Exists(stage))Directory.Delete(stage,true);
   else if(Directory.Exists(stage)&&!Directory.EnumerateFileSystemEntries(stage).Any())Directory.Delete(stage);}}
 /// <summary>
 /// Disposes only the archive, because the input stream was opened with leaveOpen and belongs to
 /// the caller.
 /// </summary>
 public void Dispose() { archive.Dispose(); }}

public sealed class CatalogEntry {
 public string id,name,category,summary,alias,version,folder,repo,rev,path,sha256,downloadUrl,verification;
 public long size;
 public bool embedded,codeload;
 public Module[] modules;
 public sealed class Module{public string folder;}
 /// <summary>
 /// Shows the version, or "#" plus the first eight characters of sha256 when the version is empty.
 /// </summary>
 public override string ToString(){return name+"   ·   "+category+"   ·   "+(string.IsNullOrEmpty(version)?"#"+sha256.Substring(0,8):version);}}

public static class Catalog {
 static readonly string[] nameplates=new[]{"TidyPlates","ElvUI","NotPlater-3.3.5","PlaterWrath","Plater"};
 static readonly string[] auraPlates=new[]{"PlateBuffs","NotPlater-3.3.5","PlaterWrath","ElvUI","Plater"};
 /// <summary>
 /// Groups of add-ons with similar functions. An add-on may sit in several groups, as ElvUI does.
 /// </summary>
 static readonly string[][] families=new[]{new[]{"Recount","Skada","Details"},new[]{"Dominos","Bartender4","ElvUI"},new[]{"Grid","Grid2","HealBot","ElvUI"},new[]{"AdiBags","Bagnon","ElvUI"},new[]{"CleanMinimap","pMinimap","SexyMap","ElvUI"},new[]{"ShadowedUnitFrames","ElvUI"},new[]{"Chatter","ElvUI"},new[]{"TipTac","ElvUI"},new[]{"Mapster","ElvUI"},new[]{"GatherMate","GatherMate2","Gatherer"},new[]{"Cooldowns","OmniCC"},new[]{"AmILockedOut","Ailo","SavedInstances"}};
 public static string Overlap(Game game,CatalogEntry entry){if(entry==null)return null;string Display(string f){return f=="NotPlater-3.3.5"?"NotPlater":f;}var notes=new List<string>();
  // An add-on counts as installed when Folder/Folder.toc exists under AddOns.
  if(nameplates.Contains(entry.folder,Game.Ignore)){string[] active=nameplates.Where(f=>!Game.Ignore.Equals(f,entry.folder)&&File.Exists(Game.Child(Game.Child(game.Addons,f),f+".toc"))).Select(Display).ToArray();
   if(active.Length>0)notes.Add("Плашки уже есть в "+string.Join(", ",active)+". Оставьте включённым один вариант плашек. В ElvUI можно отключить только этот модуль.");}
  // For PlateBuffs itself, it warns when any other aura-plate add-on is present. For the others,
  // it warns only when PlateBuffs is present.
  if(auraPlates.Contains(entry.folder,Game.Ignore)&&(entry.folder=="PlateBuffs"?auraPlates.Any(f=>!Game.Ignore.Equals(f,entry.folder)&&File.Exists(Game.Child(Game.Child(game.Addons,f),f+".toc"))):File.Exists(Game.Child(Game.Child(game.Addons,"PlateBuffs"),"PlateBuffs.toc"))))
   notes.Add("PlateBuffs может дублировать значки эффектов. Оставьте показ аур над плашками в одном аддоне.");
  // Joins every group that contains the entry, so installing ElvUI checks Dominos, Grid, AdiBags
  // and the rest together.
  string[] others=families.Where(g=>g.Contains(entry.folder,Game.Ignore)).SelectMany(g=>g).Distinct(Game.Ignore).Where(f=>!Game.Ignore.Equals(f,entry.folder)&&File.Exists(Game.Child(Game.Child(game.Addons,f),f+".toc"))).ToArray();
  if(others.Length>0)notes.Add("Похожая функция уже есть у "+string.Join(", ",others)+". Если элементы интерфейса дублируются, включите в игре только один аддон.");
  return notes.Count>0?string.Join(" ",notes):null;}
 static CatalogEntry[] Read(){using(var source=typeof(Catalog).Assembly.GetManifestResourceStream("Circle.Catalog.json"))using(var reader=new StreamReader(source,Encoding.UTF8)){
   var data=new JavaScriptSerializer().Deserialize<Index>(reader.ReadToEnd());Game.Check(data.schema==1&&data.api==30300&&data.packages.Length>0,"Неверная версия каталога.");return data.packages;}}
 /// <summary>
 /// Loaded in the static initializer, so a bad catalog fails on the first use of Catalog.
 /// </summary>
 public static readonly CatalogEntry[] Entries=Read();
 sealed class Index{public int schema{get;set;} public int api{get;set;} public CatalogEntry[] packages{get;set;}}
 /// <summary>
 /// SingleOrDefault throws on duplicate ids. Only entries marked install-tested are returned.
 /// </summary>
 public static CatalogEntry Lookup(string id){CatalogEntry p=Entries.SingleOrDefault(x=>x.id==id);
  Game.Check(p!=null&&p.verification=="install-tested","Пакет отсутствует в проверенном каталоге.");
  // Exactly one source form must match. If embedded and codeload are both set, the entry is
  // rejected. Otherwise downloadUrl must equal the embedded path, the GitHub codeload archive for
  // repo and rev, or the raw GitHub file at rev and path.
  Game.Check(p.size>0&&p.size<=128*Package.MiB&&Regex.IsMatch(p.sha256,"^[0-9a-f]{64}$")&&Regex.IsMatch(p.rev,"^[0-9a-f]{40}$")&&Regex.IsMatch(p.repo,@"^[\w.-]+/[\w.-]+$")&&Regex.IsMatch(p.path,@"^(?:[\w-]+/)*[\w.-]+\.zip$")&&(p.embedded&&p.codeload?false:p.embedded?p.downloadUrl=="embedded:"+p.path:p.codeload?p.downloadUrl=="https://codeload.github.com/"+p.repo+"/zip/"+p.rev:p.downloadUrl=="https://raw.githubusercontent.com/"+p.repo+"/"+p.rev+"/"+p.path),"Некорректный источник пакета.");
  return p;}
 /// <summary>
 /// The stream is rewound before and after hashing, so callers receive it at position zero.
 /// </summary>
 static void Verify(Stream file,CatalogEntry p){Game.Check(file.Length==p.size,"Размер ZIP отличается от каталога. Установка отменена.");file.Position=0;
  using(var sha=SHA256.Create())Game.Check(Game.Ignore.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-",""),p.sha256),"SHA-256 архива не совпадает с каталогом. Установка отменена.");file.Position=0;}
 static FileStream OpenLocal(string path,CatalogEntry p){var f=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read);try{Verify(f,p);return f;}catch{f.Dispose();throw;}}
 /// <summary>
 /// Sources are tried in order: embedded resource, the Packages folder beside the executable, the
 /// user cache, then a download. With offlineOnly, the cache is the last source tried.
 /// </summary>
 public static Stream Open(CatalogEntry p,bool offlineOnly){
  if(p.embedded){var s=typeof(Catalog).Assembly.GetManifestResourceStream("Circle.Packages."+p.path);Game.Check(s!=null,"Пакет отсутствует в сборке.");
   try{Verify(s,p);return s;}catch{s.Dispose();throw;}}
  string name=p.sha256+".zip", dist=Game.Child(Game.Child(AppDomain.CurrentDomain.BaseDirectory,"Packages"),name), cache=Game.Child(Game.Child(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlnoTor"),"Packages"), local=Game.Child(cache,name);
  if(File.Exists(dist))return OpenLocal(dist,p);
  if(offlineOnly)return OpenLocal(local,p);
  Directory.CreateDirectory(cache);
  // Only InvalidDataException discards the cached copy so it can be downloaded again. Other errors
  // propagate.
  if(File.Exists(local)){try{return OpenLocal(local,p);}catch(InvalidDataException){File.Delete(local);}}
  string part=Game.Child(cache,Guid.NewGuid().ToString("N")+".part");
  try{
   // A value of 0 means the system default is used and is left alone. Any other value is replaced
   // with TLS 1.2.
   if(ServicePointManager.SecurityProtocol!=0)ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   // Redirects are not followed, so a redirect status fails the OK check below.
   var request=(HttpWebRequest)WebRequest.Create(p.downloadUrl);request.AllowAutoRedirect=false;request.UserAgent="AlnoTor/0.3.0";request.Timeout=20000;request.ReadWriteTimeout=20000;
   using(var response=(HttpWebResponse)request.GetResponse())
   {Game.Check(response.StatusCode==HttpStatusCode.OK && (response.ContentLength<0 || response.ContentLength==p.size),"Источник не вернул ожидаемый ZIP.");
    using(var input=response.GetResponseStream())using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){
     // Writing stops once the file would exceed the catalog size, even when the server sent no
     // length.
     var buffer=new byte[65536];int count;while((count=input.Read(buffer,0,buffer.Length))>0){Game.Check(output.Length+count<=p.size,"Превышен размер пакета.");output.Write(buffer,0,count);}
     Verify(output,p);}}
   // The verified file becomes the cache entry and is reopened and verified again. After the move,
   // the finally block finds no part file to delete.
   File.Move(part,local);return OpenLocal(local,p);
  }catch(WebException){throw new IOException("Не удалось скачать "+p.name+" с GitHub. Проверьте подключение или выберите локальный ZIP.");}
  finally{if(File.Exists(part))File.Delete(part);}}}

public static class Changes {
 /// <summary>
 /// Applies Game.Plain to the directory and to every entry beneath it, recursing into
 /// subdirectories.
 /// </summary>
 static void ValidateTree(string dir){Game.Plain(dir);
  foreach(string child in Directory.EnumerateFileSystemEntries(dir)){Game.Plain(child);if(Directory.Exists(child))ValidateTree(child);}}
 /// <summary>
 /// When source is null, the named folders are only moved into the backup. Each backup directory
 /// gets a timestamp plus 12 random hex characters, and it is kept after success.
 /// </summary>
 public static void Replace(Game game,string source,string[] names){game.CanWrite();
  string backup=Game.Child(game.Backups,DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,12));
  var undo=new Stack<Action>();
  try{foreach(string name in names){Addon old=game.Existing(game.Addons,name);string target=Game.Child(game.Addons,name);
    if(source==null){Game.Check(old!=null,"Папка аддона отсутствует.");}
    else{Game.Check(game.Existing(source,name)!=null,"В копии нет аддона "+name);ValidateTree(Game.Child(source,name));}
    // The old folder is moved away before the new one arrives. Each move pushes its inverse, so
    // undo runs in reverse order.
    if(old!=null){ValidateTree(target);Directory.CreateDirectory(backup);string copy=Game.Child(backup,name);Directory.Move(target,copy);undo.Push(()=>Directory.Move(copy,target));}
    if(source!=null){string incoming=Game.Child(source,name);Directory.Move(incoming,target);undo.Push(()=>Directory.Move(target,incoming));}}}
  catch(Exception ex){bool restore=false;while(undo.Count>0)try{undo.Pop()();}catch{restore=true;}
   if(restore)throw new IOException("Откат неполный. Проверьте ObsavikBackups и .ObsavikWork. "+ex.Message);throw;}}}
}
