// Stand-in for the SmUpdateService update server that CalriBex talks to: not the real server.
// Usage: SmUpdateService.exe <root folder> [port]. An area is the folder <root>/<area>/, laid out like
// an installed application folder: runmodule.xml, bin/ (the files of the plan), an optional splash.pic
// (the startup logo) and an optional file named maintenance (maintenance mode).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SmUpdateService
{
  static class Program
  {
    private static readonly XNamespace ns = "http://calnevex.ru/smUpdateService";
    private const string logoFileName = "splash.pic";

    static void Main(string[] args)
    {
      string root = Path.GetFullPath(args[0]);
      int port = args.Length > 1 ? int.Parse(args[1]) : 8732;
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(string.Format("http://*:{0}/SmUpdateService/", port));
      listener.Start();
      Console.WriteLine("SmUpdateService: port {0}, areas in '{1}'", port, root);
      while (true)
      {
        HttpListenerContext context = listener.GetContext();
        try
        {
          Answer(context, root);
        }
        catch (Exception e)
        {
          Console.WriteLine(e);
          context.Response.StatusCode = 500;
        }
        context.Response.Close();
      }
    }

    /// <summary>
    /// Answers checkservice, getupdateplan and getfile; 404 for anything else
    /// </summary>
    private static void Answer(HttpListenerContext context, string root)
    {
      HttpListenerRequest request = context.Request;
      Console.WriteLine("{0} {1}", request.HttpMethod, request.Url);
      string command = Path.GetFileName(request.Url.AbsolutePath);
      string area = request.QueryString["area"];
      string areaFolder = area == null ? null : InFolder(root, area);

      if (command == "checkservice")
        WriteXml(context.Response, new XElement(ns + "CheckServiceResult"));
      else if (command == "getupdateplan")
        WriteXml(context.Response, CreateUpdatePlan(area, areaFolder));
      else if (command == "getfile" && areaFolder != null)
      {
        string file = request.QueryString["file"];
        string fileName = InFolder(Path.Combine(areaFolder, "bin"), file);
        if (file == logoFileName && (fileName == null || !File.Exists(fileName)))
          fileName = Path.Combine(areaFolder, logoFileName);
        if (fileName != null && File.Exists(fileName))
        {
          byte[] data = File.ReadAllBytes(fileName);
          context.Response.ContentLength64 = data.Length;
          context.Response.OutputStream.Write(data, 0, data.Length);
        }
        else
          context.Response.StatusCode = 404;
      }
      else
        context.Response.StatusCode = 404;
    }

    private static XElement CreateUpdatePlan(string area, string areaFolder)
    {
      bool known = areaFolder != null && Directory.Exists(areaFolder);
      string runModuleFile = known ? Path.Combine(areaFolder, "runmodule.xml") : null;
      XElement module = known && File.Exists(runModuleFile) ? XElement.Load(runModuleFile) : new XElement("runModuleConfig");
      XElement arguments = module.Element("arguments");
      XAttribute supportStartupClosing = module.Attribute("supportStartupClosing");

      XElement plan = new XElement(ns + "UpdatePlanResult",
        new XElement(ns + "Area", area),
        new XElement(ns + "Error", known ? "" : string.Format("Unknown area '{0}'", area)),
        new XElement(ns + "MaintenanceMode", known && File.Exists(Path.Combine(areaFolder, "maintenance"))),
        new XElement(ns + "ExecuteModule", (string)module.Attribute("name")),
        arguments == null ? null : new XElement(ns + "ExecuteModuleArguments", arguments.Value),
        supportStartupClosing == null ? null : new XElement(ns + "SupportStartupClosing", supportStartupClosing.Value));
      if (!known)
        return plan;

      string logoFile = Path.Combine(areaFolder, logoFileName);
      if (File.Exists(logoFile))
        plan.Add(new XElement(ns + "StartupLogo", CreateFileInfo(logoFileName, logoFile).Elements()));

      string binFolder = Path.Combine(areaFolder, "bin");
      XElement files = new XElement(ns + "Files");
      if (Directory.Exists(binFolder))
        foreach (string file in Directory.GetFiles(binFolder, "*", SearchOption.AllDirectories).OrderBy(f => f))
          files.Add(CreateFileInfo(file.Substring(binFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), file));
      plan.Add(files);
      return plan;
    }

    /// <summary>
    /// File name and timestamp: last write time (UTC) + "Z" + length in hex, as the launcher compares them
    /// </summary>
    private static XElement CreateFileInfo(string name, string fileName)
    {
      FileInfo fi = new FileInfo(fileName);
      return new XElement(ns + "UpdatePlanFileInfo",
        new XElement(ns + "Name", name),
        new XElement(ns + "Timestamp", fi.LastWriteTimeUtc.ToString("s") + "Z" + fi.Length.ToString("X")));
    }

    /// <summary>
    /// Full path of name below folder, or null when it lies outside
    /// </summary>
    private static string InFolder(string folder, string name)
    {
      string full = Path.GetFullPath(Path.Combine(folder, name ?? ""));
      return full.StartsWith(folder + Path.DirectorySeparatorChar) ? full : null;
    }

    private static void WriteXml(HttpListenerResponse response, XElement element)
    {
      byte[] data = Encoding.UTF8.GetBytes(element.ToString());
      response.ContentType = "text/xml; charset=utf-8";
      response.ContentLength64 = data.Length;
      response.OutputStream.Write(data, 0, data.Length);
    }
  }
}
