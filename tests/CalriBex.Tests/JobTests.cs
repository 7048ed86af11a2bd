/*
 * Runs the launcher from start to finish. Each test gets a fresh temporary root holding a home
 * folder and an area named TOUR, served by the SmUpdateService program. The server and the
 * launcher run as mono child processes that share that home. Afterwards the test checks what the
 * launcher left behind: installed files, the lines AppModule appends to launches.txt, details.log
 * and the Mono registry values file. The constructor seeds the area and picks a free port, and
 * Dispose kills any process still running and deletes the root. Discovery and proxy tests instead
 * run both programs inside a network namespace that has only loopback, using port 8732.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace CalriBex.Tests
{
  /// <summary>
  /// The jobs of CalriBex: the program started as a process (mono, MONO_IOMAP=all, a HOME of its own)
  /// against the stand-in SmUpdateService over a temporary area folder
  /// </summary>
  public class JobTests : IDisposable
  {
    #region Setup

    /// <summary>
    /// A GUID-named root per test instance keeps runs from sharing home, registry or area state;
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "calribex-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Processes start with this folder as their working directory, so the bare names
    /// AppModule.exe, SmUpdateService.exe and CalriBex.exe resolve here.
    /// </summary>
    private readonly string binFolder = AppDomain.CurrentDomain.BaseDirectory;
    private readonly int port;
    /// <summary>
    /// Every process started through Start is kept, so Dispose can still kill it after a failed
    /// assertion.
    /// </summary>
    private readonly List<Process> started = new List<Process>();

    private string Home { get { return Path.Combine(root, "home"); } }
    private string AreaFolder { get { return Path.Combine(root, "areas", "TOUR"); } }
    /// <summary>
    /// On Mono the local application data folder is HOME/.local/share when XDG_DATA_HOME is unset,
    /// which is why Start removes that variable.
    /// </summary>
    private string DataFolder { get { return Path.Combine(Home, ".local", "share", "CALNEVEX-Soft", "CalriBex"); } }
    /// <summary>
    /// The installed copy of area TOUR; its bin folder is where AppModule writes launches.txt.
    /// </summary>
    private string ApplicationFolder { get { return Path.Combine(DataFolder, "TOUR", "application"); } }
    /// <summary>
    /// Mono stores Registry.CurrentUser as XML files under HOME/.mono/registry, with this key path
    /// in lower case; RegistryValue parses this file.
    /// </summary>
    private string RegistryFile { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "calnevex-soft", "calribex", "values.xml"); } }

    private string Log
    {
      get
      {
        // Gives an empty string until the launcher has written a log, so WaitForLog can poll
        // before the file exists.
        string logFile = Path.Combine(DataFolder, "details.log");
        return File.Exists(logFile) ? File.ReadAllText(logFile) : "";
      }
    }

    private string[] Launches
    {
      // One line per run of AppModule, so the array length counts launches; ReadAllLines throws if
      // the application never ran.
      get { return File.ReadAllLines(Path.Combine(ApplicationFolder, "bin", "launches.txt")); }
    }

    private string RegistryValue(string name)
    {
      // Returns the text of the one value whose name attribute matches, or null when there is
      // none; SingleOrDefault throws if the name occurs twice.
      return XElement.Load(RegistryFile).Elements().Where(e => (string)e.Attribute("name") == name).Select(e => e.Value).SingleOrDefault();
    }

    /// <summary>
    /// An area of two bin files, one in a subfolder, a splash logo and a run module that leaves closing the splash to the launcher
    /// </summary>
    public JobTests()
    {
      Directory.CreateDirectory(Home);
      Directory.CreateDirectory(Path.Combine(AreaFolder, "bin", "data"));
      // runmodule.xml names AppModule.exe as the module, so every launch appends to launches.txt
      // inside the installed bin folder.
      File.Copy(Path.Combine(binFolder, "AppModule.exe"), Path.Combine(AreaFolder, "bin", "AppModule.exe"));
      File.WriteAllText(Path.Combine(AreaFolder, "bin", "data", "tour.txt"), "first");
      using (Bitmap logo = new Bitmap(500, 300))
        logo.Save(Path.Combine(AreaFolder, "splash.pic"));
      // The server copies these into the plan as SupportStartupClosing and ExecuteModuleArguments;
      // the install test expects /mode:tour after the user's /P: value.
      File.WriteAllText(Path.Combine(AreaFolder, "runmodule.xml"),
        "<runModuleConfig name=\"AppModule.exe\" supportStartupClosing=\"False\"><arguments>/mode:tour</arguments></runModuleConfig>");
      // Port 0 lets the system choose a free port; it is read back and the listener released so
      // the server can bind it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
    }

    public void Dispose()
    {
      // Kills servers and launchers still running before the root they use is deleted.
      foreach (Process process in started)
        if (!process.HasExited)
          process.Kill();
      Directory.Delete(root, true);
    }

    private Process Start(string fileName, string arguments)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
      startInfo.UseShellExecute = false;
      // Redirected so StartServer can read the server's first output line.
      startInfo.RedirectStandardOutput = true;
      startInfo.WorkingDirectory = binFolder;
      // A HOME inside the root gives the launcher its own data folder and Mono registry, apart
      // from the real user's.
      startInfo.EnvironmentVariables["HOME"] = Home;
      // MONO_IOMAP=all makes Mono match paths case-insensitively and accept backslash separators.
      startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
      startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
      started.Add(Process.Start(startInfo));
      return started[started.Count - 1];
    }

    private void StartServer()
    {
      // The server's root is the areas folder, the parent of TOUR. Reading one output line blocks
      // until the server prints its startup line after listener.Start, so no launcher starts
      // before the port is listening.
      Start("mono", string.Format("SmUpdateService.exe \"{0}\" {1}", Path.GetDirectoryName(AreaFolder), port))
        .StandardOutput.ReadLine(); // listening
    }

    private Process StartLauncher(string arguments)
    {
      return Start("mono", "CalriBex.exe /L:on " + arguments);
    }

    /// <summary>
    /// Runs the launcher until it closes by itself
    /// </summary>
    private void RunLauncher(string arguments)
    {
      // Gives the launcher 60 seconds; if it is still running then, the test fails and the message
      // includes the log.
      Assert.True(StartLauncher(arguments).WaitForExit(60000), "the splash did not close by itself: " + Log);
    }

    private void WaitForLog(string logLine)
    {
      // Polls every 200 ms up to 300 times, about a minute, rereading the whole log each time; the
      // final Assert.Contains shows the log if the line never came.
      for (int i = 0; i < 300 && !Log.Contains(logLine); i++)
        Thread.Sleep(200);
      Assert.Contains(logLine, Log);
    }

    /// <summary>
    /// Runs the stand-in server on port 8732, then the launcher once for each set of arguments, all inside
    /// a network namespace that holds loopback alone: no run without /S: may scan any other network
    /// </summary>
    private void RunInNetworkNamespace(string environment, params string[] launcherArguments)
    {
      // Brings loopback up, starts the server in the background on its default port 8732 with
      // output to server.log, and waits for its startup line before any launcher runs.
      string script = string.Format("ip link set lo up; mono SmUpdateService.exe \"{0}\" > \"{1}/server.log\" & " +
        "until grep -q SmUpdateService \"{1}/server.log\"; do sleep 0.2; done; ", Path.GetDirectoryName(AreaFolder), root);
      foreach (string arguments in launcherArguments)
        script += string.Format("{0} timeout 30 mono CalriBex.exe /L:on {1}; ", environment, arguments);
      // unshare -n gives the shell a new network namespace, and kill $! stops the background
      // server once every launcher has finished. The script is wrapped in single quotes so sh gets
      // it as one argument.
      Start("unshare", "-n sh -c '" + script + "kill $!'").WaitForExit();
    }

    #endregion

    [Fact]
    public void Install_DownloadsArea_StartsModuleWithArguments_AndClosesItself()
    {
      StartServer();
      // /S: gives the server's address and port; /P:hello reaches the module ahead of the run
      // module's own arguments.
      RunLauncher(string.Format("/S:127.0.0.1:{0} /P:hello", port));

      Assert.Equal("first", File.ReadAllText(Path.Combine(ApplicationFolder, "bin", "data", "tour.txt")));
      Assert.True(File.Exists(Path.Combine(ApplicationFolder, "splash.pic")));
      Assert.Contains("name=\"AppModule.exe\"", File.ReadAllText(Path.Combine(ApplicationFolder, "runmodule.xml")));
      // AppModule wrote its working directory and then its arguments, so this proves it ran from
      // the installed bin folder with hello followed by /mode:tour.
      Assert.EndsWith(Path.Combine(ApplicationFolder, "bin") + " hello /mode:tour", Launches.Single());
      Assert.Contains("Show splash image", Log);
      Assert.NotNull(RegistryValue("UpdateUserId"));
      Assert.Contains("/P:hello", RegistryValue("LastLaunchParams"));
    }

    [Fact]
    public void Update_NothingChangedDownloadsNothing_ChangedFileIsInstalledAndFormerApplicationKept()
    {
      StartServer();
      string arguments = string.Format("/S:127.0.0.1:{0}", port);
      RunLauncher(arguments);
      // Clearing the log leaves only the second run's entries for the Download check.
      File.Delete(Path.Combine(DataFolder, "details.log"));

      RunLauncher(arguments);
      // Timestamps and lengths are unchanged, so nothing is fetched, yet the application still
      // starts and adds a second launches line.
      Assert.DoesNotContain("Download", Log);
      Assert.Equal(2, Launches.Length);

      // A new length changes the hexadecimal suffix of the plan timestamp, so the third run must
      // fetch this file.
      File.WriteAllText(Path.Combine(AreaFolder, "bin", "data", "tour.txt"), "second version");
      RunLauncher(arguments);
      Assert.Equal("second version", File.ReadAllText(Path.Combine(ApplicationFolder, "bin", "data", "tour.txt")));
      // The replaced application is kept as a single sav-* folder beside application, still
      // holding the first content.
      string saved = Directory.GetDirectories(Path.Combine(DataFolder, "TOUR"), "sav-*").Single();
      Assert.Equal("first", File.ReadAllText(Path.Combine(saved, "bin", "data", "tour.txt")));
    }

    [Fact]
    public void Maintenance_ShowsMessage_AndDoesNotStartApplication()
    {
      // An empty file named maintenance makes the server report MaintenanceMode as true.
      File.WriteAllText(Path.Combine(AreaFolder, "maintenance"), "");
      StartServer();
      StartLauncher(string.Format("/S:127.0.0.1:{0}", port));
      WaitForLog("The server is being updated");
      // The extra second gives a module start time to show up in the log before the check.
      Thread.Sleep(1000);

      Assert.DoesNotContain("Running application", Log);
    }

    [Fact]
    public void ServerError_LogsError_AndCannotStartWithNothingInstalled()
    {
      StartServer();
      // /A:NOPE asks for an area with no folder, so the plan carries the Unknown area error and
      // nothing installed can be started instead.
      StartLauncher(string.Format("/S:127.0.0.1:{0} /A:NOPE", port));
      WaitForLog("Cannot start application");

      Assert.Contains("Update server response error: Unknown area 'NOPE'", Log);
      Assert.Contains("Status error: 'Cannot check for update'", Log);
    }

    [Fact]
    public void Discovery_FindsServerOnLoopback_AndSavesIt()
    {
      RunInNetworkNamespace("", "");

      Assert.Contains("Update server address '127.0.0.1': OK", Log);
      Assert.Equal("127.0.0.1", RegistryValue("UpdateServerName"));
      Assert.Single(Launches);
    }

    [Fact]
    public void SavedServer_IsUsedWithoutCommandLineServer()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile));
      // Seeds the Mono registry file with a saved server name before the first run, so the
      // launcher should go straight to localhost.
      File.WriteAllText(RegistryFile, "<values><value name=\"UpdateServerName\" type=\"string\">localhost</value></values>");
      RunInNetworkNamespace("", "");

      Assert.DoesNotContain("Discovering", Log);
      Assert.Single(Launches);
    }

    [Fact]
    public void Escape_ClosesOnceCheckHasEnded()
    {
      // No server was started on this port, so the check fails and the launcher stays open;
      // xdotool sends Escape to the focused window and needs an X display.
      Process launcher = StartLauncher(string.Format("/S:127.0.0.1:{0}", port));
      WaitForLog("Cannot start application");
      Start("xdotool", "key Escape").WaitForExit();
      Assert.True(launcher.WaitForExit(10000));
    }

    [Fact]
    public void Proxy_IsUsedOnlyWithProxySwitch()
    {
      // http_proxy points at the server's port and updates.invalid never resolves. The run with
      // /PX:on reaches the server through the proxy. The run without it logs the status error but
      // still starts the installed application, which gives two launches.
      RunInNetworkNamespace("http_proxy=http://127.0.0.1:8732/", "/S:updates.invalid /PX:on", "/S:updates.invalid");

      Assert.Equal(2, Launches.Length);
      Assert.Contains("Status error: 'Cannot check for update'", Log);
    }
  }
}
