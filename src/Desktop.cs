/*
 * Starts a bundled Node runtime running a local web service as a hidden child process, waits for
 * it to report readiness, and then serves one of three modes. With no arguments or with --port it
 * runs a tray-icon app whose window or external browser shows the service's page. With --verify it
 * makes one HTTP check, and with --verify-ui it runs an offscreen window probe; both report the
 * result through the exit code. A named event lets only one interactive instance run per role and
 * port, and a 350 ms timer polls that event and watches the service. Every path through Main ends
 * in StopService.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace StreamStage {
  internal static class Desktop {
    const string Title = "流幕分享端", Role = "Sender";
    const string Script = "launch-sender.mjs", Page = "/publisher.html";
    const int DefaultPort = 8771;
    const bool IsHost = false;
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static Process service;
    static readonly object OutputLock = new object();
    static string url, startupError;
    static bool quitting;
    static StageWindow window;
    static bool browserMode;
    [STAThread]
    static int Main(string[] args) {
      Application.EnableVisualStyles();
      // The verify flags count only as the sole argument; both verify modes take a free port, so
      // they can run beside an interactive instance, and they skip the single-instance handoff.
      bool verifyUi = args.Length == 1 && args[0] == "--verify-ui";
      bool quietVerify = verifyUi || args.Length == 1 && args[0] == "--verify";
      int port = DefaultPort;
      if (quietVerify) port = AvailablePort();
      else if (args.Length > 0) {
        // Anything other than exactly "--port N" with N in 1..65535 shows a usage message and
        // exits with code 2.
        if (args.Length != 2 || args[0] != "--port" || !int.TryParse(args[1], out port) ||
            port < 1 || port > 65535) {
          MessageBox.Show("可使用 --port 后接端口号。", Title);
          return 2;
        }
      }
      bool created;
      // The "Local\" prefix scopes the event to the user session, and adding role and port lets
      // separate ports run their own instances.
      string instanceName = "Local\\StreamStage-02-" + Role + "-" + port;
      using (EventWaitHandle bringForward = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                                instanceName, out created)) {
      // A second interactive launch signals the event and exits; the first instance picks up the
      // signal on its timer tick and opens its window.
      if (!created && !quietVerify) { bringForward.Set(); return 0; }
      try {
        StartService(port);
        if (verifyUi) {
          using (StageWindow probe = new StageWindow(Title, Role, url, true, null)) {
            Application.Run(probe);
            return probe.Verified ? 0 : 1;
          }
        }
        if (quietVerify) {
          // Proxy is cleared so the loopback request goes straight to the service; a non-200
          // status returns 1, and an exception is caught below and also returns 1.
          WebRequest request = WebRequest.Create(url);
          request.Proxy = null;
          request.Timeout = 5000;
          using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            return response.StatusCode == HttpStatusCode.OK ? 0 : 1;
        }
        using (ContextMenuStrip menu = new ContextMenuStrip())
        using (NotifyIcon icon = new NotifyIcon()) {
          using (Timer processWatch = new Timer()) {
            menu.Items.Add("打开" + Title, null, delegate { OpenWindow(); });
            // Setting quitting first stops the tick handler from reporting the service's shutdown
            // as an unexpected exit.
            menu.Items.Add("结束分享并退出", null, delegate { quitting = true; Application.Exit(); });
            icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            icon.Text = Title; icon.ContextMenuStrip = menu; icon.Visible = true;
            icon.DoubleClick += delegate { OpenWindow(); };
            processWatch.Interval = 350;
            // WaitOne(0) polls without blocking, and the auto-reset event clears itself, so each
            // signal opens the window once.
            processWatch.Tick += delegate {
              if (bringForward.WaitOne(0)) OpenWindow();
              if (service.HasExited && !quitting) {
                processWatch.Stop();
                MessageBox.Show("服务已结束。可重新打开" + Title + "。", Title,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
              }
            };
            // Application.Run without a form keeps the message loop alive after the window closes;
            // only the tray exit item or the service's death ends it.
            processWatch.Start(); OpenWindow(); Application.Run(); icon.Visible = false;
          }
        }
        return 0;
      } catch (Exception error) {
        if (!quietVerify) MessageBox.Show(error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return 1;
      } finally { StopService(); }
      }
    }
    /// <summary>
    /// Port 0 makes the OS pick a free loopback port, which is read and released before the service
    /// is started on it.
    /// </summary>
    static int AvailablePort() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
      finally { listener.Stop(); }
    }
    static void StartService(int port) {
      string node = Path.Combine(Folder, "runtime", "node.exe");
      string script = Path.Combine(Folder, "scripts", Script);
      // Both runtime\node.exe and the script under scripts must sit beside the executable, or
      // startup stops with a message.
      if (!File.Exists(node) || !File.Exists(script))
        throw new InvalidOperationException("请完整解压便携包，然后从解压目录打开" + Title + "。");
      url = "http://127.0.0.1:" + port + Page;
      ProcessStartInfo start = new ProcessStartInfo(node,
        "\"" + script + "\" --no-browser --port " + port);
      start.WorkingDirectory = Folder; start.UseShellExecute = false; start.CreateNoWindow = true;
      // StopService closes the redirected stdin and then waits for the process before killing it.
      start.RedirectStandardInput = true; start.RedirectStandardOutput = true;
      start.RedirectStandardError = true; start.StandardOutputEncoding = Encoding.UTF8;
      start.StandardErrorEncoding = Encoding.UTF8;
      start.EnvironmentVariables["SS_DESKTOP_MANAGED"] = "1";
      bool ready = false;
      service = new Process { StartInfo = start };
      // These handlers run on reader threads rather than the UI thread, so ready and startupError
      // are only touched under OutputLock.
      service.OutputDataReceived += delegate(object owner, DataReceivedEventArgs line) {
        if (line.Data == "SS_DESKTOP_READY") {
          lock (OutputLock) ready = true;
        }
      };
      service.ErrorDataReceived += delegate(object owner, DataReceivedEventArgs line) {
        // Only the first non-empty stderr line is kept, and it becomes the exception message if
        // startup fails.
        if (!string.IsNullOrEmpty(line.Data)) lock (OutputLock) {
          if (startupError == null) startupError = line.Data;
        }
      };
      service.Start();
      service.BeginOutputReadLine(); service.BeginErrorReadLine();
      Stopwatch wait = Stopwatch.StartNew();
      // Waits up to 12 s, checking ready about every 50 ms. If the child exits, the parameterless
      // WaitForExit lets the async readers drain, so a stderr line printed just before exit still
      // reaches startupError.
      while (wait.ElapsedMilliseconds < 12000) {
        lock (OutputLock) if (ready) return;
        if (service.WaitForExit(50)) { service.WaitForExit(); break; }
      }
      throw new InvalidOperationException(startupError ??
        "未能启动服务。请确认便携包完整，并检查端口 " + port + "。");
    }
    static void OpenWindow() {
      // Once WebView2 has failed, browserMode stays set and every later open goes to the external
      // browser.
      if (browserMode) { OpenBrowser(); return; }
      // A closed form is disposed, so a new window is built whenever the old one was closed.
      if (window == null || window.IsDisposed)
        window = new StageWindow(Title, Role, url, false, delegate { browserMode = true; OpenBrowser(); });
      window.Show();
      if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
      window.Activate();
    }
    static void OpenBrowser() {
      try {
        Environment.SpecialFolder[] folders = { Environment.SpecialFolder.ProgramFilesX86,
          Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData };
        // Checks Edge then Chrome under ProgramFilesX86, ProgramFiles and LocalApplicationData in
        // that order and opens the first found in app mode; if none exists, the URL goes to the
        // shell's default handler.
        foreach (Environment.SpecialFolder f in folders)
          foreach (string path in new[] {
            "Microsoft\\Edge\\Application\\msedge.exe", "Google\\Chrome\\Application\\chrome.exe" }) {
            string browser = Path.Combine(Environment.GetFolderPath(f), path);
            if (File.Exists(browser)) {
              Process.Start(new ProcessStartInfo(browser, "--app=" + url) { UseShellExecute = false });
              return;
            }
          }
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      } catch (Exception error) { MessageBox.Show("请用 Edge 或 Chrome 打开 " + url + "\n" + error.Message, Title); }
    }
    /// <summary>
    /// Process.HasExited throws InvalidOperationException when Start never ran, which is caught
    /// here; Dispose runs in every case.
    /// </summary>
    static void StopService() {
      if (service == null) return;
      try {
        if (!service.HasExited) {
          service.StandardInput.Close();
          if (!service.WaitForExit(3500)) service.Kill();
        }
      } catch (InvalidOperationException) {
      } finally { service.Dispose(); }
    }
  }
}
