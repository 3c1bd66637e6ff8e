/*
 * Runs the main window: a WebView2 control shows a local page served from the dist folder under a
 * virtual host name. Receive routes each JSON message from that page to startup confirmation, the
 * account view, update check and install, or Worker.Dispatch for everything else, and answers
 * through Reply. The flags checking, installing and busy keep these operations from overlapping.
 * Any startup or page failure goes through Fail, which sets fallback and closes the form, and Main
 * then opens the Classic window. A self-test mode runs the window invisibly and sets the process
 * exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Circle {
public sealed class Host : Form {
    /// <summary>
    /// The only navigation target the main view permits and the only message source Receive
    /// accepts.
    /// </summary>
    const string Home = "https://circle.local/index.html";
    readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(12, 10, 9) };
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// The page must report "ready" within 25 seconds; otherwise the tick calls Fail.
    /// </summary>
    readonly Timer watchdog = new Timer { Interval = 25000 };
    readonly UpdateClient updater = new UpdateClient(AppDomain.CurrentDomain.BaseDirectory);
    readonly bool smoke;
    readonly string updated, rollbackId;
    bool checking, installing, busy, fallback;
    WebView2 account;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    /// <summary>
    /// Safe to call repeatedly. If a request is in progress, closing is left to the finally block
    /// in Receive; BeginInvoke defers Close until the current handler returns.
    /// </summary>
    void Fail() {
        if (fallback || IsDisposed) return;
        fallback = true;
        watchdog.Stop();
        if (!busy) BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Writes only in self-test mode, to a per-process file in the temp folder.
    /// </summary>
    void Log(string text) {
        if (smoke) File.AppendAllText(Path.Combine(Path.GetTempPath(), "CircleSmoke-" + Process.GetCurrentProcess().Id + ".log"), text + Environment.NewLine);
    }

    Host(bool selfTest, string[] args) {
        // Both switches require exactly two arguments, so at most one of updated and rollbackId is
        // set.
        if (args.Length == 2 && args[0] == "--updated") updated = args[1];
        if (args.Length == 2 && args[0] == "--update-failed") rollbackId = args[1];
        smoke = selfTest;
        Text = "PlanGames by ObsaVik";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(12, 10, 9);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(880, 570);
        var screen = Screen.PrimaryScreen.WorkingArea;
        // Fits the primary working area, e.g. a 1366×728 area gives min(1300, 1320) × min(850,
        // 653) = 1300×653.
        ClientSize = new Size(Math.Min(1300, screen.Width - 46), Math.Min(850, screen.Height - 75));
        if (smoke) { Opacity = 0; ShowInTaskbar = false; }
        Controls.Add(web);
        // Blocks closing while a request is running, except in self-test mode.
        FormClosing += (s, e) => { if (busy && !smoke) e.Cancel = true; };
        Shown += Open;
    }

    async void Open(object sender, EventArgs args) {
        try {
            var dark = 1;
            DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoTor", "WebView");
            // Self-test uses a fresh temp profile folder on every run.
            if (smoke) data = Path.Combine(Path.GetTempPath(), "CircleSmoke-" + Guid.NewGuid().ToString("N"));
            // Started before the environment is created, so a hang there also counts toward the
            // timeout.
            watchdog.Tick += delegate { Fail(); };
            watchdog.Start();
            Log("Environment: " + data);
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            // The form may have closed during the await.
            if (IsDisposed) return;
            Log("Environment ready");
            await web.EnsureCoreWebView2Async(environment);
            Log("Controller ready");
            var view = web.CoreWebView2;
            view.SetVirtualHostNameToFolderMapping("circle.local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dist"), CoreWebView2HostResourceAccessKind.DenyCors);
            view.Settings.AreDevToolsEnabled = false;
            view.Settings.AreDefaultContextMenusEnabled = false;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.IsStatusBarEnabled = false;
            // Cancels every navigation whose URI is not exactly Home. Those cancelled loads don't
            // count as failures below.
            view.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = e.Uri != Home; };
            view.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            view.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            view.WebMessageReceived += Receive;
            view.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) Fail(); };
            // Only browser or renderer process exits trigger the fallback; other failure kinds are
            // just logged.
            view.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) { Log("Process " + e.ProcessFailedKind + " " + e.Reason + " " + e.ExitCode); if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) Fail(); };
            view.Navigate(Home);
        } catch (Exception exception) {
            Log(exception.ToString());
            Fail();
        }
    }

    async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        Log("Message origin " + e.Source);
        // Ignores messages from any other source and those longer than 65536 characters.
        if (e.Source != Home || e.WebMessageAsJson.Length > 65536) return;
        var message = json.Deserialize<Message>(e.WebMessageAsJson);
        if (message == null || message.request == null) return;
        // The first "ready" stops the watchdog and confirms the update or rollback whose id came
        // on the command line. The page is then told which one happened.
        if (message.request.action == "ready") {
            watchdog.Stop(); Log("React ready");
            if (updated != null) UpdateClient.Confirm(updated, false);
            if (rollbackId != null) UpdateClient.Confirm(rollbackId, true);
            if (!smoke && (rollbackId != null || updated != null)) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { updateResult = rollbackId != null ? "rollback" : "updated" }));
            // Main set the exit code to 8, so self-test exits 0 only when the page reports ready.
            if (smoke) { Environment.ExitCode = 0; BeginInvoke(new Action(Close)); }
            return;
        }
        // Self-test handles nothing beyond "ready".
        if (smoke) return;
        if (message.request.action == "accountView") {
            try { await ShowAccount(message.request); Reply(message.id, "{\"ok\":true}"); }
            catch { CloseAccount(); Reply(message.id, json.Serialize(new { ok = false, error = "Не удалось открыть кабинет. Проверьте установку WebView2 и подключение к сети." })); }
            return;
        }
        if (message.request.action == "checkUpdate") {
            // Checking is guarded by its own flags, not busy, so a check can run alongside other
            // requests but never alongside another check or an install.
            if (checking || installing) { Reply(message.id, json.Serialize(new { ok = false, error = "Обновление уже выполняется." })); return; }
            checking = true;
            try { var release = await Task.Run(delegate { return updater.Check(); }); Reply(message.id, json.Serialize(new { ok = true, data = release })); }
            catch (Exception exception) { UpdateError(message.id, exception); }
            finally { checking = false; }
            return;
        }
        // All remaining actions, including install, run one at a time under busy.
        if (busy) { Reply(message.id, "{\"ok\":false,\"error\":\"Дождитесь окончания операции.\"}"); return; }
        busy = true;
        try {
            string response;
            if (message.request.action == "installUpdate") {
                try {
                    if (checking) throw new InvalidOperationException("Дождитесь окончания проверки.");
                    installing = true;
                    // Progress is created on the UI thread, so reports from the download thread
                    // post to the page on that thread. They are dropped once the form closes or
                    // falls back.
                    var progress = new Progress<object>(delegate(object info) { if (!IsDisposed && !fallback && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { updateProgress = info })); });
                    var stage = await Task.Run(delegate { return updater.Download(delegate(string phase, int bytes, int total) { ((IProgress<object>)progress).Report(new { phase, bytes, total }); }); });
                    // If the window fell back during the download, the staged files are removed
                    // and no reply is sent.
                    if (fallback) { UpdateClient.Clean(stage); return; }
                    // The delays give the page time to show the restart phase before the form
                    // closes.
                    await Task.Delay(350);
                    web.CoreWebView2.PostWebMessageAsJson("{\"updateProgress\":{\"phase\":\"restart\"}}");
                    await Task.Delay(850);
                    UpdateClient.Start(stage);
                    BeginInvoke(new Action(Close));
                } catch (Exception exception) { installing = false; UpdateError(message.id, exception); }
                return;
            }
            var body = json.Serialize(message.request);
            // These three actions are dispatched directly on the UI thread; all others run on the
            // thread pool.
            if (message.request.action == "chooseGame" || message.request.action == "chooseZip" || message.request.action == "gameProperties") response = Worker.Dispatch(body);
            else response = await Task.Run(delegate { return Worker.Dispatch(body); });
            if (!fallback) Reply(message.id, response);
        } finally {
            busy = false;
            // Completes a close that Fail deferred while busy was set.
            if (fallback) BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Network errors are formatted by UpdateClient.NetworkError, and access denial gets a fixed
    /// message about the app folder; anything else passes its own message through.
    /// </summary>
    void UpdateError(int id, Exception e) {
        var error = e is System.Net.WebException network ? UpdateClient.NetworkError(network)
            : e is UnauthorizedAccessException ? "Нет доступа для записи в папку приложения. Переместите его в личную папку."
            : e.Message;
        Reply(id, json.Serialize(new { ok = false, error }));
    }

    void Reply(int id, string response) {
        if (IsDisposed || fallback || web.CoreWebView2 == null) return;
        // The reply is built by concatenation, so response must already be valid JSON text.
        web.CoreWebView2.PostWebMessageAsJson("{\"id\":" + id + ",\"response\":" + response + "}");
    }


    [STAThread]
    public static void Main(string[] args) {
        // The exception is caught and ignored when the system lacks this entry point.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // When WindowsAccess.Handle returns true, Main ends without showing a window.
        if (WindowsAccess.Handle(args)) return;
        var smoke = Array.IndexOf(args, "--self-test") >= 0;
        if (Array.IndexOf(args, "--classic") >= 0) { Application.Run(new Classic(smoke)); return; }
        if (smoke) Environment.ExitCode = 8;
        using (var host = new Host(smoke, args)) {
            Application.Run(host);
            // Classic runs only when the web window fell back outside self-test and was not
            // started after an update.
            if (smoke || !host.fallback || host.updated != null) return;
            host.Log("Classic fallback");
        }
        Application.Run(new Classic(smoke));
    }

    /// <summary>
    /// Clears the field before disposing, so pending handlers that compare their view with account
    /// ignore the old one.
    /// </summary>
    void CloseAccount() { var view = account; account = null; if (view != null) { Controls.Remove(view); view.Dispose(); } }

    void AccountError(WebView2 view, string message) {
        if (view != account || IsDisposed) return;
        view.Visible = false;
        web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { accountError = message }));
    }

    /// <summary>
    /// Hiding disposes the view. Invalid geometry is ignored silently, and the caller still replies
    /// ok.
    /// </summary>
    async Task ShowAccount(Request r) {
        if (!r.visible) { CloseAccount(); return; }
        // The +1 allows the rectangle to exceed the viewport by one unit of rounding.
        if (r.viewportWidth <= 0 || r.viewportHeight <= 0 || r.left < 0 || r.top < 0 || r.width <= 0 || r.height <= 0 || r.left + r.width > r.viewportWidth + 1 || r.top + r.height > r.viewportHeight + 1) return;
        var scaleX = web.Width / r.viewportWidth;
        var scaleY = web.Height / r.viewportHeight;
        // Scales page coordinates to control pixels, rounds left and top up, and clips the result
        // to the main view's bounds.
        var bounds = Rectangle.Intersect(web.Bounds, new Rectangle((int)Math.Ceiling(r.left * scaleX), (int)Math.Ceiling(r.top * scaleY), (int)(r.width * scaleX), (int)(r.height * scaleY)));
        // An existing view is only moved or resized.
        if (account != null) { account.Bounds = bounds; return; }
        var view = account = new WebView2 { Bounds = bounds, AllowExternalDrop = false, DefaultBackgroundColor = BackColor };
        Controls.Add(view);
        // Kept behind the main view until a permitted page finishes loading.
        view.SendToBack();
        try {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoTor", "CircleAccount");
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            if (view != account || IsDisposed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            // A separate profile folder in private mode keeps the login session out of persistent
            // browser storage.
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(environment, options);
            // Rechecked after every await, because the view may have been replaced or closed
            // meanwhile.
            if (view != account || IsDisposed) return;
            var core = view.CoreWebView2;
            var settings = core.Settings;
            settings.IsWebMessageEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsZoomControlEnabled = false;
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            core.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            core.ServerCertificateErrorDetected += delegate(object s, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
            // Every navigation is filtered through AccountPolicy.Allowed.
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !AccountPolicy.Allowed(e.Uri); };
            // Also catches address changes that raise no NavigationStarting, stopping the page and
            // reporting an error.
            core.SourceChanged += delegate(object s, CoreWebView2SourceChangedEventArgs e) { if (view == account && core.Source != "about:blank" && !AccountPolicy.Allowed(core.Source)) { core.Stop(); AccountError(view, "Переход за пределы входа и профиля заблокирован."); } };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                if (view != account || IsDisposed) return;
                if (e.IsSuccess && AccountPolicy.Allowed(core.Source)) view.BringToFront();
                // Cancelled loads, including those blocked above, are not reported as errors.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) AccountError(view, "Не удалось загрузить " + AccountPolicy.Login + " · " + e.WebErrorStatus);
            };
            core.ProcessFailed += delegate { AccountError(view, "Сеанс прерван. Откройте кабинет заново."); };
            core.Navigate(AccountPolicy.Login);
        } catch when (view != account || IsDisposed) { }
    }

    /// <summary>
    /// Shape of every page message: the id echoed in the reply and the request to act on.
    /// </summary>
    sealed class Message { public int id { get; set; } public Request request { get; set; } }
}
}
