/*
 * Calls the launcher's library types UpdatePlan, RunModuleInfo and Helper directly rather than
 * through a running launcher. Plans are built from XML strings and parsed through an XmlDocument,
 * and files live in a temporary folder per test instance. The tests cover the refusal messages for
 * bad plans, the reading of logo and files, the timestamp-and-length test that decides downloads,
 * the run module file round trip, server URL building and a refused download. The download test
 * serves three bytes from a one-request HttpListener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using FenvaVia;
using Xunit;

namespace CalriBex.Tests
{
  /// <summary>
  /// The rules that the jobs rest on: the update plan, file states, the run module file, server addresses, downloads
  /// </summary>
  public class RuleTests : IDisposable
  {
    /// <summary>
    /// The default namespace that a plan's root must carry; a root in any other namespace is
    /// refused.
    /// </summary>
    private const string ns = "xmlns=\"http://calnevex.ru/smUpdateService\"";
    /// <summary>
    /// The child tags a valid plan needs, reused by every test that builds a valid root.
    /// </summary>
    private const string requiredTags = "<Area>TOUR</Area><Error/><MaintenanceMode>false</MaintenanceMode><ExecuteModule>App.exe</ExecuteModule>";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "calribex-" + Guid.NewGuid().ToString("N"));

    public RuleTests()
    {
      Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
      Directory.Delete(folder, true);
    }

    private static UpdatePlan CreatePlan(string xml)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);
      // UpdatePlan.Create takes an XmlDocument, so a malformed string would fail in LoadXml before
      // Create sees it.
      return UpdatePlan.Create(doc);
    }

    [Theory]
    [InlineData("<Plan " + ns + "/>", "invalid root element 'Plan'")]
    [InlineData("<UpdatePlanResult xmlns=\"urn:other\"/>", "invalid root element namespace 'urn:other'")]
    [InlineData("<UpdatePlanResult " + ns + "><Area>TOUR</Area><MaintenanceMode>false</MaintenanceMode></UpdatePlanResult>", "required tag 'Error' is missing")]
    [InlineData("<UpdatePlanResult " + ns + ">" + requiredTags + "<Files><UpdatePlanFileInfo><Name>a</Name></UpdatePlanFileInfo></Files></UpdatePlanResult>", "required tag 'Timestamp' is missing for 'UpdatePlanFileInfo'")]
    public void UpdatePlan_RefusesInvalidPlan(string xml, string message)
    {
      // Assert.Throws<Exception> requires exactly Exception and not a subclass, so each refusal
      // must throw a plain Exception with this message.
      Assert.Equal(message, Assert.Throws<Exception>(() => CreatePlan(xml)).Message);
    }

    [Fact]
    public void UpdatePlan_ReadsLogoAndFiles_AndSupportsStartupClosingByDefault()
    {
      UpdatePlan plan = CreatePlan("<UpdatePlanResult " + ns + ">" + requiredTags +
        "<StartupLogo><Name>logo.png</Name><Timestamp>t0</Timestamp></StartupLogo>" +
        "<Files><UpdatePlanFileInfo><Name>App.exe</Name><Timestamp>t1</Timestamp></UpdatePlanFileInfo>" +
        "<UpdatePlanFileInfo><Name>data/a.txt</Name><Timestamp>t2</Timestamp></UpdatePlanFileInfo></Files></UpdatePlanResult>");

      // The plan has no SupportStartupClosing tag, so true is the default.
      Assert.True(plan.SupportStartupClosing);
      Assert.Equal("logo.png", plan.StartupLogo.Name);
      // Files keep their document order, and a name containing a slash stays as given.
      Assert.Equal(new[] { "App.exe", "data/a.txt" }, plan.Files.ConvertAll(f => f.Name));
      Assert.Equal("t2", plan.Files[1].Timestamp);
    }

    [Fact]
    public void UpdateDownloadFileState_SameTimestampAndLengthNeedsNoDownload()
    {
      string file = Path.Combine(folder, "App.exe");
      // Twenty characters make the length hexadecimal 14, the suffix after Z in the plan
      // timestamp, which matches the write time set next.
      File.WriteAllText(file, "0123456789abcdefghij");
      DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      File.SetLastWriteTimeUtc(file, written);
      UpdatePlan plan = CreatePlan("<UpdatePlanResult " + ns + ">" + requiredTags + "<Files>" +
        "<UpdatePlanFileInfo><Name>App.exe</Name><Timestamp>2026-01-02T03:04:05Z14</Timestamp></UpdatePlanFileInfo></Files></UpdatePlanResult>");

      plan.UpdateDownloadFileState(folder);
      Assert.Equal(FileDownloadState.None, plan.Files[0].DownloadState);
      Assert.False(plan.IsDownloadContentFiles());

      // One more character makes the length 21, hexadecimal 15. The write time is restored, so
      // only the length differs, and that alone forces a download.
      File.AppendAllText(file, "!");
      File.SetLastWriteTimeUtc(file, written);
      plan.UpdateDownloadFileState(folder);
      Assert.Equal(FileDownloadState.MustDownload, plan.Files[0].DownloadState);
      Assert.True(plan.IsDownloadContentFiles());
    }

    [Fact]
    public void RunModuleInfo_SavedModuleLoadsEqual()
    {
      // Non-default values, arguments /mode:tour and SupportStartupClosing false, make the round
      // trip through the saved file meaningful.
      RunModuleInfo module = RunModuleInfo.Create(CreatePlan("<UpdatePlanResult " + ns + ">" + requiredTags +
        "<ExecuteModuleArguments>/mode:tour</ExecuteModuleArguments><SupportStartupClosing>false</SupportStartupClosing></UpdatePlanResult>"));
      module.Save(folder);

      RunModuleInfo loaded = RunModuleInfo.Load(folder);
      Assert.True(loaded.IsEqualWith(module));
      Assert.Equal("/mode:tour", loaded.Arguments);
    }

    [Fact]
    public void RunModuleInfo_RefusesMissingNameAndUnreadableFile()
    {
      string file = Path.Combine(folder, RunModuleInfo.runModuleConfigFileName);
      File.WriteAllText(file, "<runModuleConfig supportStartupClosing=\"True\"/>");
      // A file with no name attribute is refused even when true is passed.
      Assert.Throws<Exception>(() => RunModuleInfo.Load(folder, true));

      File.WriteAllText(file, "<runModuleConfig");
      // With true, an unparsable file yields null; without it the XmlException reaches the caller.
      Assert.Null(RunModuleInfo.Load(folder, true));
      Assert.Throws<XmlException>(() => RunModuleInfo.Load(folder));
    }

    [Fact]
    public void BuildServerUrl_TakesDefaultPortUnlessGiven()
    {
      // A bare host takes the given default port, an explicit port wins, and a second colon is
      // refused.
      Assert.Equal(new Uri("http://updates:8732/"), Helper.BuildServerUrl("updates", 8732));
      Assert.Equal(new Uri("http://updates:9000/"), Helper.BuildServerUrl("updates:9000", 8732));
      Assert.Throws<Exception>(() => Helper.BuildServerUrl("a:b:c", 8732));
    }

    [Fact]
    public void DownloadFile_RefusesNameLeavingItsFolder()
    {
      // Port 0 picks a free port, which is read back and released for the HttpListener.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
      listener.Start();
      // Answers a single request with three bytes, then the task ends.
      Task.Run(() =>
      {
        HttpListenerContext context = listener.GetContext();
        context.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        context.Response.Close();
      });

      // The length suffix 3 matches the three bytes served, so the name is the only thing wrong
      // with this download.
      UpdatePlanFileInfo file = new UpdatePlanFileInfo { Name = "../outside.exe", Timestamp = "2026-01-02T03:04:05Z3" };
      string downloadFolder = Path.Combine(folder, "bin");
      Exception e = Assert.Throws<Exception>(() => Helper.DownloadFile(new Uri(string.Format("http://127.0.0.1:{0}/", port)), Guid.Empty, "TOUR", file, downloadFolder));
      listener.Close();

      Assert.Equal("invalid file name: '../outside.exe'", e.Message);
      // Nothing was written one level above the download folder either.
      Assert.False(File.Exists(Path.Combine(folder, "outside.exe")));
    }
  }
}
