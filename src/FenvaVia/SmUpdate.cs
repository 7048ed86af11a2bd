/*
 * Parses the update service's plan XML into an UpdatePlan that holds the area, error text,
 * maintenance flag, module to run and the files to deliver, each file described by an
 * UpdatePlanFileInfo. After parsing, UpdateDownloadFileState compares each file with what already
 * sits in a local folder and marks it MustDownload or None. IsDownloadContentFiles then reports
 * whether any file still needs fetching. Parsing throws on a wrong root element, a wrong namespace
 * or a missing required tag.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace FenvaVia
{
  class UpdatePlanFileInfo
  {
    public string Name { get; set; }
    /// <summary>
    /// Holds "&lt;sortable UTC time&gt;Z&lt;length in hex&gt;", the same text
    /// UpdateDownloadFileState rebuilds from a local file.
    /// </summary>
    public string Timestamp { get; set; }

    public FileDownloadState DownloadState { get; set; }
  };


  class UpdatePlan
  {
    private const string updatePlanResultNamespace = "http://calnevex.ru/smUpdateService";

    public bool MaintenanceMode { get; private set; }
    public string Area { get; private set; }
    public string Error { get; private set; }
    public string ExecuteModule { get; private set; }
    public string ExecuteModuleArguments { get; private set; }
    public bool SupportStartupClosing { get; private set; }
    public UpdatePlanFileInfo StartupLogo { get; private set; }

    public List<UpdatePlanFileInfo> Files { get; private set; }

    /// <summary>
    /// Each child lookup uses the "up" prefix bound to the plan namespace, because an unprefixed
    /// XPath name would match only elements with no namespace.
    /// </summary>
    public static UpdatePlan Create(XmlDocument doc)
    {
      if (doc == null)
        throw new ArgumentNullException("doc");

      if (doc.DocumentElement.Name != "UpdatePlanResult")
        throw new Exception(string.Format("invalid root element '{0}'", doc.DocumentElement.Name)); 
      if (doc.DocumentElement.NamespaceURI != updatePlanResultNamespace)
        throw new Exception(string.Format("invalid root element namespace '{0}'", doc.DocumentElement.NamespaceURI));

      var nsmgr = new XmlNamespaceManager(doc.NameTable);
      nsmgr.AddNamespace("up", updatePlanResultNamespace);

      UpdatePlan updatePlan = new UpdatePlan();
      updatePlan.Files = new List<UpdatePlanFileInfo>();

      var node = doc.DocumentElement.SelectSingleNode("up:Area", nsmgr);
      if (node == null)
        throw new Exception("required tag 'Area' is missing");
      updatePlan.Area = node.InnerText;

      node = doc.DocumentElement.SelectSingleNode("up:Error", nsmgr);
      if (node == null)
        throw new Exception("required tag 'Error' is missing");
      updatePlan.Error = node.InnerText;

      node = doc.DocumentElement.SelectSingleNode("up:MaintenanceMode", nsmgr);
      if (node == null)
        throw new Exception("required tag 'MaintenanceMode' is missing");
      // bool.Parse accepts "true" or "false" in any case, and text such as "1" throws
      // FormatException.
      updatePlan.MaintenanceMode = bool.Parse(node.InnerText);

      node = doc.DocumentElement.SelectSingleNode("up:ExecuteModule", nsmgr);
      if (node == null)
        throw new Exception("required tag 'ExecuteModule' is missing");
      updatePlan.ExecuteModule = node.InnerText;

      node = doc.DocumentElement.SelectSingleNode("up:ExecuteModuleArguments", nsmgr);
      if (node != null)
        updatePlan.ExecuteModuleArguments = node.InnerText;

      node = doc.DocumentElement.SelectSingleNode("up:SupportStartupClosing", nsmgr);
      if (node != null)
        updatePlan.SupportStartupClosing = bool.Parse(node.InnerText);
      else
        updatePlan.SupportStartupClosing = true; //default

      // An empty StartupLogo element leaves StartupLogo null. The logo is not added to Files, so
      // the Files-wide state update and check do not cover it.
      XmlNode startupLogoNode = doc.DocumentElement.SelectSingleNode("up:StartupLogo", nsmgr);
      if (startupLogoNode != null && startupLogoNode.HasChildNodes)
        updatePlan.StartupLogo = CreateUpdatePlanFileInfo(startupLogoNode, nsmgr);

      XmlNodeList files = doc.DocumentElement.SelectNodes("up:Files/up:UpdatePlanFileInfo", nsmgr);
      foreach (XmlNode fileNode in files)
        updatePlan.Files.Add(CreateUpdatePlanFileInfo(fileNode, nsmgr));

      return updatePlan;
    }

    private static UpdatePlanFileInfo CreateUpdatePlanFileInfo(XmlNode fileNode, XmlNamespaceManager namespaceManager)
    {
      UpdatePlanFileInfo file = new UpdatePlanFileInfo();
      var node = fileNode.SelectSingleNode("up:Name", namespaceManager);
      if (node == null)
        throw new Exception(string.Format("required tag 'Name' is missing for '{0}'", fileNode.Name));
      file.Name = node.InnerText;
      node = fileNode.SelectSingleNode("up:Timestamp", namespaceManager);
      if (node == null)
        throw new Exception(string.Format("required tag 'Timestamp' is missing for '{0}'", fileNode.Name));
      file.Timestamp = node.InnerText;
      return file;
    }

    /// <summary>
    /// Sets the state to MustDownload, then clears it only when the local file's write time and
    /// size rebuild the plan timestamp exactly. Example: a 4096-byte file gives the suffix "Z1000",
    /// so a plan timestamp with the same time and "Z1000" marks the file None. Any change in time
    /// or size keeps MustDownload. A null localFileName means the file is looked for under its plan
    /// name.
    /// </summary>
    public void UpdateDownloadFileState(string path, UpdatePlanFileInfo file, string localFileName)
    {
      if (file == null)
        throw new ArgumentNullException("file");

      file.DownloadState = FileDownloadState.MustDownload;
      string newFile = System.IO.Path.Combine(path, localFileName == null ? file.Name : localFileName);
      System.IO.FileInfo fi = new System.IO.FileInfo(newFile);
      if (fi.Exists)
      {
        string downloaded = fi.LastWriteTimeUtc.ToString("s") + "Z" + fi.Length.ToString("X");
        if (file.Timestamp == downloaded)
          file.DownloadState = FileDownloadState.None;
      }
    }

    public void UpdateDownloadFileState(string path)
    {
      foreach (var file in Files)
        UpdateDownloadFileState(path, file, null);
    }

    /// <summary>
    /// True when at least one file is MustDownload, and false for an empty Files list.
    /// </summary>
    public bool IsDownloadContentFiles()
    {
      foreach (var file in Files)
        if (file.DownloadState == FileDownloadState.MustDownload)
          return true;
      return false;
    }
  }
}
