/*
 * Checks a configured HTTPS server for a newer release, downloads it into a uniquely named staging
 * folder and places the bundled installer beside it. Check must run first: it stores the server
 * origin and the found release, and Download consumes that release once. Download returns the
 * staging path, and Start launches the installer there with the current process id. Confirm later
 * receives the staging folder's GUID, signals a named event and removes the folder in the
 * background. Clean is the shared teardown after any failed step, and NetworkError turns a
 * WebException into a Russian message for the user.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace Circle {
/// <summary>
/// Version is sent in the User-Agent header of every request.
/// </summary>
static class Channel {
    public const string Version = "0.4.8";
    public const string PublicKey =
        "l0Buv2N6VFz90fxyD7phid/jXkzQOKSE+C8LQ9+/wsM0p6PZVqTYPLag1m7ZxngwN+" +
        "MKDtBHMmmn+NTajekHgPtPCQH1ZQn8iyQkWf03qFNOMhzRbmOGIav3JoXdAG5ZGY1" +
        "Sk+6ZltaZlm9ftNXkZVSI4hwfFQA8/14b0WytXapIulBjeqKVzkF6djFQI9eomEqDh" +
        "rgbicHEdW/GDGf3GsQdA+d9hgKRBB8yXWukVtev3afgo0R/KqfkYTLvROZKjq8tp9+" +
        "jv+D/ugM+tYDFfXXwIe87LuKG/WCVSoXIZsnhSFo+XL51rosfhNXpRqbHXMOz54u3A" +
        "NxavLDv/L/OsysCPZOdoO7zHd6NuNWv+iQmgHzqXpkxqqUuXGSFIFHnprdxKCgPk0x" +
        "ueS6ucF8ckvONvnn7eKMsL3Trop3tm6qfrsRgGeg+lAR4j81tUEUSEz7bqIGpMqlC6" +
        "MozSj4fdu9JTiNPpHgEg6O8lxOqbVX0nFE4fUADoavJUNf7ccG5";
}
sealed class UpdateClient {
    readonly string root; Release release; Uri origin;
    public UpdateClient(string path) { root=path; }
    static HttpWebResponse Open(Uri url,int timeout) {
        // A value of 0 is SystemDefault, which leaves the choice to Windows; any other value is
        // replaced with TLS 1.2 only, process-wide.
        if (url.Scheme=="https" && ServicePointManager.SecurityProtocol != 0) {
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        }
        var r=(HttpWebRequest)WebRequest.Create(url);
        r.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
        // Redirects are not followed, so a 3xx response reaches Read with a non-200 status and is
        // rejected there.
        r.AllowAutoRedirect=false; r.Timeout=timeout; r.ReadWriteTimeout=timeout;
        r.UserAgent="AlnoTor/"+Channel.Version+" Windows-x64";
        r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        return (HttpWebResponse)r.GetResponse();
    }
    static void Read(HttpWebResponse response,Stream dest,int max,int seconds,Action<int> progress=null) {
        // A ContentLength of -1 (unknown length) passes this check, so the per-chunk size check
        // below is the real limit.
        if (response.StatusCode!=HttpStatusCode.OK || response.ContentLength>max)
            throw new InvalidDataException("Неожиданный ответ сервера обновлений.");
        var clock=Stopwatch.StartNew();
        using (var stream=response.GetResponseStream()) {
            var buffer=new byte[65536]; int n;
            // Starting at -80 makes the first chunk report at once; after that, reports come at
            // most every 80 ms, plus one when the size reaches exactly max.
            long reported=-80;
            while ((n=stream.Read(buffer,0,buffer.Length))>0) {
                // seconds bounds the whole transfer, not a single read, and is checked only after
                // a chunk arrives.
                if (clock.Elapsed.TotalSeconds>seconds) throw new WebException("Timeout",WebExceptionStatus.Timeout);
                if (dest.Position+n>max) throw new InvalidDataException("Слишком большой файл обновления.");
                dest.Write(buffer,0,n);
                if (progress!=null && (clock.ElapsedMilliseconds-reported>=80 || dest.Position==max)) {
                    progress((int)dest.Position); reported=clock.ElapsedMilliseconds;
                }
            }
        }
    }
    internal static string NetworkError(WebException error) {
        var win=error.GetBaseException() as Win32Exception;
        // This check comes first because the Win32 error would otherwise show up only as a generic
        // status.
        if (win!=null && win.NativeErrorCode==unchecked((int)0x8009030E))
            return "Windows не смогла начать TLS (Schannel 0x8009030E). Проверьте обновления Windows и сетевую политику.";
        var response=error.Response as HttpWebResponse;
        // The error response is disposed after its status code is read.
        if (response!=null) using (response) return "Сервер обновлений вернул HTTP "+(int)response.StatusCode+". Проверьте подключение и прокси.";
        switch (error.Status) {
        case WebExceptionStatus.NameResolutionFailure: return "DNS не нашёл адрес сервера обновлений. Проверьте сеть и DNS.";
        case WebExceptionStatus.ProxyNameResolutionFailure: return "Не удалось найти прокси-сервер Windows.";
        case WebExceptionStatus.TrustFailure: return "Windows не доверяет сертификату сервера. Проверьте дату и время.";
        case WebExceptionStatus.SecureChannelFailure: return "Ошибка защищённого соединения TLS. Проверьте обновления Windows и прокси.";
        case WebExceptionStatus.ReceiveFailure: return "Соединение прервано при получении данных. Проверьте сеть и прокси Windows.";
        case WebExceptionStatus.Timeout: return "Истекло время ожидания ответа сервера обновлений.";
        case WebExceptionStatus.ConnectFailure: return "Не удалось подключиться к серверу обновлений по HTTPS. Проверьте сеть и брандмауэр.";
        default: return "Ошибка соединения с сервером обновлений ("+error.Status+").";
        }
    }
    public object Check() {
        // Cleared first, so a failed or non-newer check leaves nothing for Download to use.
        release=null;
        string path=Path.Combine(root,"update-server.txt");
        if (!File.Exists(path)) return new {state="unconfigured"};
        if (new FileInfo(path).Length>2048 ||
            !Uri.TryCreate(File.ReadAllText(path).Trim(),UriKind.Absolute,out origin) ||
            origin.AbsolutePath!="/" || origin.Query!="" || origin.UserInfo!="" || origin.Fragment!="" ||
            origin.Scheme!="https")
            throw new InvalidDataException("Проверьте HTTPS-адрес в update-server.txt.");
        using (var response=Open(new Uri(origin,"/latest.json"),12000))
        using (var buffer=new MemoryStream()) {
            // A 204 response means the server has no release published.
            if (response.StatusCode==HttpStatusCode.NoContent) return new {state="empty"};
            Read(response,buffer,8192,8);
            var found=Release.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
            if (!Release.Newer(found.version)) return new {state="current"};
            release=found; return new {state="available",version=found.version,size=found.size};
        }
    }
    public string Download(Action<string,int,int> report) {
        // The release is taken and cleared, so each successful Check allows one Download attempt.
        var found=release; release=null;
        if (found==null) throw new InvalidOperationException("Снова проверьте наличие обновлений.");
        string staging=Path.Combine(root,".obsavik-update-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            string archive=Path.Combine(staging,"release.zip");
            // The archive is fetched by its sha256 name, and Read caps it at the size announced in
            // latest.json.
            using (var response=Open(new Uri(origin,"/releases/"+found.sha256+".zip"),15000))
            using (var file=new FileStream(archive,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)) {
                Read(response,file,found.size,180,n=>report("download",n,found.size));
                report("verify",found.size,found.size);
                found.Verify(file);
            }
            File.WriteAllText(Path.Combine(staging,"release.json"),new JavaScriptSerializer().Serialize(found));
            using (var apply=Assembly.GetExecutingAssembly().GetManifestResourceStream("Circle.Updater.exe"))
            using (var output=new FileStream(Path.Combine(staging,"Apply.exe"),FileMode.CreateNew,FileAccess.Write))
                apply.CopyTo(output);
            return staging;
        } catch { Clean(staging); throw; }
    }
    public static void Clean(string stage) {
        try {
            foreach (string name in new[]{"release.json","release.zip","Apply.exe"})
                File.Delete(Path.Combine(stage,name));
            // Directory.Delete is not recursive, so it fails while other entries, such as an "old"
            // folder, remain; that IOException is swallowed.
            Directory.Delete(stage);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public static void Start(string stage) {
        try {
            // The helper gets this process's id as its only argument and runs with the staging
            // folder as its working directory.
            using (var helper=Process.Start(new ProcessStartInfo(Path.Combine(stage,"Apply.exe"),Process.GetCurrentProcess().Id.ToString()) {
                UseShellExecute=false,WorkingDirectory=stage}))
                if (helper==null) throw new IOException("Не удалось запустить установщик.");
        } catch { Clean(stage); throw; }
    }
    public static void Confirm(string id,bool rollback=false) {
        Guid value;
        // id must be the 32-hex-digit GUID that Download put at the end of the staging folder
        // name; anything else is ignored.
        if (!Guid.TryParseExact(id,"N",out value)) return;
        if (!rollback) {
            try {
                using (var ready=EventWaitHandle.OpenExisting(@"Local\ObsavikReady-"+id)) ready.Set();
            } catch (WaitHandleCannotBeOpenedException) { return; }
        }
        string stage=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".obsavik-update-"+id);
        ThreadPool.QueueUserWorkItem(_=>{
            // Polls every 500 ms for about 10 seconds, and cleans only after both release.zip and
            // "old" are gone.
            for (int count=0;count<20;count++) {
                Thread.Sleep(500);
                if (!Directory.Exists(stage)) break;
                if (!File.Exists(Path.Combine(stage,"release.zip")) && !Directory.Exists(Path.Combine(stage,"old"))) {
                    Clean(stage); if (!Directory.Exists(stage)) break;
                }
            }
        });
    }
}
}
