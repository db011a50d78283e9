/*
 * Launches StreamStage.exe under mono and checks its exit codes and the page it serves. Launch
 * starts it in a chosen folder, and ExitCode waits on it, killing it and throwing after the given
 * seconds. FreePort supplies an unused loopback port, and Get reads a status code, returning HTTP
 * error statuses instead of throwing. One test runs from a temporary copy of the output folder and
 * deletes it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace StreamStage.Tests {
  // Runs the built StreamStage.exe under Mono as a user does. The tests of this class run one
  // after another, so that message boxes on the shared display are pressed for the right run.
  public class LauncherTests {
    /// <summary>
    /// The test output folder, from which StreamStage.exe is started.
    /// </summary>
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    static Process Launch(string folder, string arguments) {
      ProcessStartInfo start = new ProcessStartInfo("mono", "StreamStage.exe " + arguments);
      start.WorkingDirectory = folder; start.UseShellExecute = false;
      return Process.Start(start);
    }

    // Presses Return on the display until the app exits, which dismisses its message boxes.
    static int ExitCode(Process app, int seconds = 30) {
      using (app) {
        Stopwatch wait = Stopwatch.StartNew();
        // Polls every 500 ms, so the 30-second default allows about 60 key presses.
        while (!app.WaitForExit(500)) {
          if (wait.Elapsed.TotalSeconds > seconds) { app.Kill(); throw new TimeoutException("StreamStage.exe did not exit"); }
          Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
        }
        return app.ExitCode;
      }
    }

    static int FreePort() {
      // Port 0 makes the system pick an unused port, which Stop releases so the app can bind it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    static HttpStatusCode Get(string url) {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      // Without a proxy, the loopback request goes straight to the app.
      request.Proxy = null;
      // Error statuses such as 404 arrive as a WebException carrying a Response. Connection
      // failures carry none and propagate to the caller's retry loop.
      try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return response.StatusCode; }
      catch (WebException error) when (error.Response != null) { return ((HttpWebResponse)error.Response).StatusCode; }
    }

    [Fact]
    public void VerifyAnswersZeroWhenThePageIsServed() {
      Assert.Equal(0, ExitCode(Launch(Folder, "--verify")));
    }

    [Fact]
    public void StartServesThePageUntilTheServiceEnds() {
      int port = FreePort();
      string url = "http://127.0.0.1:" + port + "/publisher.html";
      Process app = Launch(Folder, "--port " + port);
      HttpStatusCode status = 0;
      // Sleeps only after a connection failure, so about 15 seconds of refusals are allowed.
      for (int tries = 0; tries < 60 && status != HttpStatusCode.OK; tries++) {
        try { status = Get(url); } catch (WebException) { Thread.Sleep(250); }
      }
      Assert.Equal(HttpStatusCode.OK, status);
      Assert.False(app.HasExited);
      // The service is the node process started on this port; ending it ends the app.
      Process service = Process.GetProcessesByName("node").Single(node =>
        File.ReadAllText("/proc/" + node.Id + "/cmdline").Contains("--port\0" + port + "\0"));
      // The cmdline arguments are NUL-separated, so port 80 cannot match 8080. Single throws
      // unless exactly one node matches.
      service.Kill();
      Assert.Equal(0, ExitCode(app));
    }

    [Fact]
    public void PortThatIsNotANumberExitsTwo() {
      Assert.Equal(2, ExitCode(Launch(Folder, "--port eighty")));
    }

    [Fact]
    public void PortInUseExitsOne() {
      TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
      taken.Start();
      // The listener holds the port while the app tries to bind it.
      try { Assert.Equal(1, ExitCode(Launch(Folder, "--port " + ((IPEndPoint)taken.LocalEndpoint).Port))); }
      finally { taken.Stop(); }
    }

    [Fact]
    public void VerifyExitsOneWithoutTheServiceScript() {
      string copy = Path.Combine(Path.GetTempPath(), "StreamStage-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(copy, "runtime"));
      try {
        foreach (string file in Directory.GetFiles(Folder))
          File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // Only node.exe is copied from runtime, so any other file there is missing.
        File.Copy(Path.Combine(Folder, "runtime", "node.exe"), Path.Combine(copy, "runtime", "node.exe"));
        Assert.Equal(1, ExitCode(Launch(copy, "--verify")));
      } finally { Directory.Delete(copy, true); }
    }
  }
}
