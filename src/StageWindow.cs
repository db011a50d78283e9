/*
 * Hosts the local service's page in a WebView2 control with a separate browser profile for each
 * role. In normal use a WebView2 setup failure calls the fallback action and closes the window. In
 * testing mode the window is shown offscreen, navigates, and polls a readiness script until it
 * passes or time runs out; it sets Verified and then closes itself, which ends the caller's
 * Application.Run. A 30 s timer closes a test window in any case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace StreamStage {
  internal sealed class StageWindow : Form {
    readonly string role, address; readonly bool testing; readonly Action fallback;
    readonly WebView2 view; readonly Timer timeout; internal bool Verified { get; private set; }
    internal StageWindow(string title, string role, string address, bool testing, Action fallback) {
      Text = title; this.role = role; this.address = address; this.testing = testing;
      this.fallback = fallback; AutoScaleMode = AutoScaleMode.Dpi;
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      MinimumSize = new Size(500, 440);
      Size = role == "Control" ? new Size(1440, 900) : new Size(980, 780);
      StartPosition = FormStartPosition.CenterScreen;
      // The test window must still be shown so that Shown fires Initialize; it is moved far
      // offscreen and kept out of the taskbar instead.
      if (testing) { ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, 0); }
      view = new WebView2 { Dock = DockStyle.Fill }; Controls.Add(view);
      // The timer is started only in testing; closing then leaves Verified false unless polling
      // already set it.
      timeout = new Timer { Interval = 30000 }; timeout.Tick += delegate { Close(); };
      Shown += Initialize;
    }
    protected override void Dispose(bool disposing) {
      if (disposing && timeout != null) timeout.Dispose();
      base.Dispose(disposing);
    }
    async void Initialize(object sender, EventArgs args) {
      try {
        if (testing) timeout.Start();
        // Creation properties must be set before EnsureCoreWebView2Async, and the per-role folder
        // keeps the roles' profiles apart.
        view.CreationProperties = new CoreWebView2CreationProperties {
          UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "StreamStage", "WebView2", role) };
        await view.EnsureCoreWebView2Async();
        // The form can be closed while the await is pending, for example by the test timeout.
        if (IsDisposed) return;
        view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        // Every new-window request is suppressed; only user-initiated http or https links are
        // passed to the default browser, and all others are dropped.
        view.CoreWebView2.NewWindowRequested += delegate(object owner, CoreWebView2NewWindowRequestedEventArgs request) {
          request.Handled = true;
          Uri target;
          if (request.IsUserInitiated && Uri.TryCreate(request.Uri, UriKind.Absolute, out target) &&
              (target.Scheme == "http" || target.Scheme == "https"))
            try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
        };
        // The handler is attached before Source is set, so completion of the first navigation is
        // not missed.
        if (testing) view.NavigationCompleted += VerifyPage;
        view.Source = new Uri(address);
      } catch (Exception) {
        if (IsDisposed) return;
        // In testing no fallback runs; closing leaves Verified false.
        if (!testing && fallback != null) fallback();
        Close();
      }
    }
    async void VerifyPage(object sender, CoreWebView2NavigationCompletedEventArgs result) {
      if (!result.IsSuccess) { if (!IsDisposed) Close(); return; }
      try {
        // For the Control role the page must have exactly two .monitor iframes, each with a nested
        // #surface iframe whose body data-view matches the monitor's data-side, and neither
        // document may scroll (1 px tolerance). Other roles need a #start element and
        // getDisplayMedia.
        string ready = role == "Control"
          ? @"(() => {
                      const monitors = Array.from(document.querySelectorAll('.monitor iframe'));
                      const fits = doc => {
                        const root = doc && doc.scrollingElement;
                        return root && root.clientHeight > 0 && root.clientWidth > 0 &&
                          root.scrollHeight <= root.clientHeight + 1 && root.scrollWidth <= root.clientWidth + 1;
                      };
                      return monitors.length === 2 && monitors.every(monitor => {
                        const viewer = monitor.contentDocument;
                        const slide = viewer?.querySelector('#surface iframe')?.contentDocument;
                        return slide?.body?.dataset.view === monitor.closest('.monitor').dataset.side &&
                          fits(viewer) && fits(slide);
                      });
                    })()"
          : "!!document.getElementById('start') && typeof navigator.mediaDevices.getDisplayMedia === 'function'";
        Stopwatch wait = Stopwatch.StartNew();
        while (!IsDisposed && wait.ElapsedMilliseconds < 23000) {
          // ExecuteScriptAsync returns the result as JSON, so a passing check comes back as the
          // string "true"; the page also needs an icon link and the form its own Icon. Polling
          // runs every 200 ms for up to 23 s.
          Verified = Icon != null && await view.ExecuteScriptAsync(ready + @" && !!document.querySelector('link[rel=icon]')") == "true";
          if (Verified) break;
          await Task.Delay(200);
        }
      } catch (InvalidOperationException) {}
      // The window closes on pass, timeout or failure, which ends the probe's Application.Run with
      // Verified holding the last result.
      if (!IsDisposed) Close();
    }
  }
}
