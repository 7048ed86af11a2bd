/*
 * Runs a borderless splash window that updates an application and then starts it. On load, a
 * background thread picks an update server: the command-line value first, then the stored registry
 * value, then a scan of the local network. It fetches an update plan over HTTP, downloads changed
 * files into a staging folder and swaps that folder in place of the application folder, keeping
 * one backup. It then starts the module named in the saved run info. The worker thread changes the
 * UI only through ShowAction, which marshals each action to the UI thread. DoUpdate records its
 * progress in processingStep, and the thread reads that value afterwards to choose the final
 * status message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Net;
using System.Net.Sockets;

namespace FenvaVia
{
  public partial class MainForm : Form
  {
    #region Consts

    /// <summary>
    /// Relative path of the update root under the local application data folder; the constructor
    /// combines the two.
    /// </summary>
    private const string currentRootFolder = @"CALNEVEX-Soft\CalriBex";
    private const string currentApplicationFolder = "application";
    private const string currentUpdateFolder = "update";
    /// <summary>
    /// Prefix of backup copies of the previous application folder; every folder in the area root
    /// that starts with it is deleted before a new backup is made.
    /// </summary>
    private const string currentSaveFolderPrefix = "sav-";
    private const string currentBinFolder = "bin";
    /// <summary>
    /// The log sits in the root folder, so all areas share one log file.
    /// </summary>
    private const string currentLogFile = "details.log";
    /// <summary>
    /// Name of the custom splash image, kept in the application folder and written into the staging
    /// folder when the plan carries a logo.
    /// </summary>
    private const string currentSplashFile = "splash.pic";
    /// <summary>
    /// Passed as the default port when building a server URL, used as the port for the network
    /// scan, and compared so that only a non-default port is stored with the active server.
    /// </summary>
    private const int updateServerDefaultPort = 8732;
    /// <summary>
    /// The trailing slash keeps this segment when the request path is resolved against it; without
    /// it, new Uri(base, relative) would replace the segment.
    /// </summary>
    private const string updateServerServiceName = "SmUpdateService/";

    #endregion

    #region Private data members

    /// <summary>
    /// Gates WriteLogDetails; set from the command line in the constructor.
    /// </summary>
    private bool writeDetailedLog = false;

    /// <summary>
    /// Base of every folder property; set once in the constructor before the first log write.
    /// </summary>
    private string applicationUpdateRootFolder;

    /// <summary>
    /// Subfolder name that separates installs of different areas; falls back to "TOUR" when no
    /// argument is given.
    /// </summary>
    private string applicationArea = null;

    #endregion

    #region Private properties

    /// <summary>
    /// Folder that holds the log, independent of the area.
    /// </summary>
    private string FolderRoot
    {
      get
      {
        return applicationUpdateRootFolder;
      }
    }

    /// <summary>
    /// Path.Combine throws on a null area, so this must not be read before the constructor sets
    /// applicationArea.
    /// </summary>
    private string FolderAreaRoot
    {
      get
      {
        return Path.Combine(applicationUpdateRootFolder, applicationArea);
      }
    }

    /// <summary>
    /// For area TOUR this gives &lt;LocalAppData&gt;\&lt;root&gt;\TOUR\application.
    /// </summary>
    private string FolderApplication
    {
      get
      {
        return Path.Combine(FolderAreaRoot, currentApplicationFolder);
      }
    }

    /// <summary>
    /// Holds the modules; it is also the working directory of the started process.
    /// </summary>
    private string FolderApplicationBin
    {
      get
      {
        return Path.Combine(FolderApplication, currentBinFolder);
      }
    }

    /// <summary>
    /// Staging folder: deleted and recreated before each download, then moved onto
    /// FolderApplication.
    /// </summary>
    private string FolderUpdate
    {
      get
      {
        return Path.Combine(FolderAreaRoot, currentUpdateFolder);
      }
    }

    /// <summary>
    /// Files are downloaded here so that after the folder move they land in FolderApplicationBin.
    /// </summary>
    private string FolderUpdateBin
    {
      get
      {
        return Path.Combine(FolderUpdate, currentBinFolder);
      }
    }

    #endregion

    #region MainForm

    /// <summary>
    /// Constructor
    /// </summary>
    public MainForm()
    {
      // Must run first, because the controls used below are created here.
      InitializeComponent();

      // Add label to picture box
      pictureBox.Controls.Add(statusLabel);
      // We can not change background color on title of picture box
      statusLabelForeColor = statusLabel.ForeColor;
      // Clears the placeholder text set by the designer.
      statusLabel.Text = String.Empty;

      // Every other folder path derives from this root.
      applicationUpdateRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), currentRootFolder);

      writeDetailedLog = Helper.IsDetailedLogParam();
      applicationArea = Helper.GetUpdateAreaParam();
      if (String.IsNullOrEmpty(applicationArea))
        applicationArea = "TOUR";
      // Shows the splash from an earlier update if one exists; otherwise the embedded resource
      // image stays.
      string splashFileName = Path.Combine(FolderApplication, currentSplashFile);
      SetSplashImage(splashFileName);

      // Stores this launch's parameters through the helper before any update work starts.
      Helper.WriteLastLaunchParams();

      WriteLogDetails("Starting application, area '{0}'", applicationArea);
    }

    #endregion

    #region Threads controls

    /// <summary>
    /// For lock thread on logging
    /// </summary>
    private Object currentLogFileLockObject = new Object();

    /// <summary>
    /// Action codes
    /// </summary>
    private enum ActionCode
    {
      /// <summary>
      /// The parameter is a file name for SetSplashImage.
      /// </summary>
      Splash,
      /// <summary>
      /// Shown and detail-logged only while no error has been shown.
      /// </summary>
      Message,
      /// <summary>
      /// Used for frequent progress text so the log is not filled with percentages.
      /// </summary>
      MessageNoLog,
      /// <summary>
      /// Appended to any earlier error text in red and always logged.
      /// </summary>
      Error,
      /// <summary>
      /// Same as Error, and also reveals the Close button so the user can leave.
      /// </summary>
      CloseButton,
      /// <summary>
      /// Closes the form from the UI thread.
      /// </summary>
      Close
    }

    /// <summary>
    /// Processing steps
    /// </summary>
    private enum ProcessingStep
    {
      /// <summary>
      /// No server was reached; the final switch shows no message for this step.
      /// </summary>
      Prepare,
      /// <summary>
      /// Set just before the plan request; if the routine ends here, "Cannot check for update" is
      /// shown.
      /// </summary>
      Checking,
      /// <summary>
      /// Set before files are replaced; if the routine ends here, "Cannot update application" is
      /// shown.
      /// </summary>
      Updating,
      Done,
      /// <summary>
      /// Stops the launch of the application and shows the Close button.
      /// </summary>
      MaintenanceWork
    }

    // member variables for updating syncronization
    private ProcessingStep processingStep = ProcessingStep.Prepare;

    /// <summary>
    /// Captured in Load on the UI thread, because the worker thread cannot read Handle directly.
    /// </summary>
    private IntPtr formWindowHandle; // passed to the started module so that it can close this splash window

    /// <summary>
    /// Saved so that a normal message can restore the color after a red error.
    /// </summary>
    private Color statusLabelForeColor;  // statusLabel forecolor
    /// <summary>
    /// Once true, Message and MessageNoLog no longer overwrite the label, and later errors are
    /// appended.
    /// </summary>
    private bool statusHasErrors = false; // true if we got any errors while performing our tasks

    /// <summary>
    /// A background thread, so it does not keep the process alive after the form closes.
    /// </summary>
    private Thread updateThread; // update thread : checks update and updates application

    /// <summary>
    /// Update thread: checks update and updates application
    /// </summary>
    private void UpdateThreadRoutine()
    {
      // Reset so the final switch reflects only this run.
      processingStep = ProcessingStep.Prepare;
      try
      {
        // A server given on the command line takes priority and never falls back to discovery.
        string updateServerArg = Helper.GetUpdateServerParam();
        if (String.IsNullOrEmpty(updateServerArg))
        {
          string updateServer = Helper.GetUpdateServerRegistryValue();
          if (!String.IsNullOrEmpty(updateServer))
          {
            Uri updateServerUrl = new Uri(Helper.BuildServerUrl(updateServer, updateServerDefaultPort), updateServerServiceName);
            // When the stored server fails, a rescan runs only if the last successful check is
            // missing or over two days old. With a check one day ago, no scan runs and the
            // installed application starts.
            if (!DoUpdate(updateServerUrl))
            {
              DateTime? lastCheckUpdateDate = Helper.GetLastCheckUpdateDate();
              if (lastCheckUpdateDate == null || DateTime.Now - lastCheckUpdateDate > TimeSpan.FromDays(2))
              {
                WriteLogDetails("Last update server discovery was long ago. Trying again.");
                updateServerUrl = DiscoverUpdateServer();
                if (updateServerUrl != null)
                {
                  DoUpdate(updateServerUrl);
                }
              }
            }
          }
          else
          {
            // No stored server, so scan the network straight away.
            Uri updateServerUrl = DiscoverUpdateServer();
            if (updateServerUrl != null)
            {
              DoUpdate(updateServerUrl);
            }
          }
        }
        else
        {
          Uri updateServerUrl = new Uri(Helper.BuildServerUrl(updateServerArg, updateServerDefaultPort), updateServerServiceName);
          if (!DoUpdate(updateServerUrl))
            WriteLogMessage("Error with update server from command line: '{0}', Step: {1}", updateServerArg, processingStep);
        }
      }
      catch (Exception e)
      {
        // processingStep keeps the value it had when the exception was thrown, so the switch below
        // reports the step that failed.
        WriteLogMessage("Error on update: {0}", e.ToString());
      }

      // Maps where the update stopped to a message; for Prepare nothing is added here, since
      // DiscoverUpdateServer already showed its own error.
      if (processingStep == ProcessingStep.Checking)
        ShowAction(ActionCode.Error, "Cannot check for update");
      else
        if (processingStep == ProcessingStep.Updating)
          ShowAction(ActionCode.Error, "Cannot update application");
        else
          if (processingStep == ProcessingStep.MaintenanceWork)
            ShowAction(ActionCode.CloseButton, "The server is being updated\r\nTry to run application after some time");
          else if (processingStep == ProcessingStep.Done)
            WriteLogDetails("Checking update: done");

      // The installed application is started even after a failed update; only maintenance mode
      // skips the launch.
      if (processingStep != ProcessingStep.MaintenanceWork)
      {
        ShowAction(ActionCode.Message, "Running application...");
        try
        {
          // After a successful update this reads the run info moved in with the staging folder.
          RunModuleInfo runModuleInfo = RunModuleInfo.Load(FolderApplication, false);

          if (runModuleInfo == null)
            throw new Exception(String.Format("Cannot find {0}", RunModuleInfo.runModuleConfigFileName));

          if (String.IsNullOrEmpty(runModuleInfo.Module))
            throw new Exception("Execute module name field is empty");

          string executeModule = Path.Combine(FolderApplicationBin, runModuleInfo.Module);
          WriteLogDetails("Starting application: '{0}'", executeModule);
          ProcessStartInfo startInfo = new ProcessStartInfo(executeModule);
          startInfo.WorkingDirectory = FolderApplicationBin;
          // A command-line argument is prepended: with "/x" and stored "/y" the result is "/x /y".
          string arg = Helper.GetModuleRunArgumentParam();
          if (!String.IsNullOrEmpty(arg))
            runModuleInfo.Arguments = arg + " " + runModuleInfo.Arguments;
          // A module that can close the splash gets this window's handle. For example, "/y" with
          // handle 1234 becomes "/y /CLOSESPLASH:1234"; with empty arguments no leading space is
          // added.
          if (runModuleInfo.SupportStartupClosing)
            startInfo.Arguments = runModuleInfo.Arguments + (runModuleInfo.Arguments != null && runModuleInfo.Arguments.Length > 0 ? " " : "") + String.Format("/CLOSESPLASH:{0}", formWindowHandle.ToString());
          else
            startInfo.Arguments = runModuleInfo.Arguments;
          Process.Start(startInfo);

          // Otherwise the splash closes itself two seconds after the process starts.
          if (!runModuleInfo.SupportStartupClosing)
          {
            Thread.Sleep(2000);
            ShowAction(ActionCode.Close);
          }
        }
        catch (Exception e)
        {
          ShowAction(ActionCode.CloseButton, "Cannot start application");
          WriteLogMessage("Error at start application: {0}", e.ToString());
        }
      }
    }

    /// <summary>
    /// Returns true when a plan arrives without an error, whether files are applied or the server
    /// is in maintenance, and false otherwise. Exceptions propagate to UpdateThreadRoutine.
    /// </summary>
    private bool DoUpdate(Uri serverUrl)
    {
      WriteLogDetails("Use update server '{0}'", serverUrl.Host);
      ShowAction(ActionCode.Message, "Checking for update...");

      // The client id is created once and stored, so later requests reuse it.
      Guid clientId = Helper.GetClientIdRegistryValue();

      if (clientId == Guid.Empty)
      {
        clientId = Guid.NewGuid();
        Helper.SetClientIdRegistryValue(clientId);
      }

      processingStep = ProcessingStep.Checking;

      String updatePlanRelativeUri = String.Format("getupdateplan?cid={0}&area={1}", clientId, applicationArea);
      using (ServerRequest updatePlanRequest = ServerRequest.Create(serverUrl, updatePlanRelativeUri))
      {
        // Taken once and used both as the last-check date and in the backup folder name, so the
        // two match.
        DateTime dtCheckUpdate = DateTime.Now;
        if (updatePlanRequest.StatusCode == HttpStatusCode.OK)
        {
          XmlDocument xmlDocument = updatePlanRequest.LoadXmlDocument();
          UpdatePlan updatePlan = UpdatePlan.Create(xmlDocument);

          // set last server check settings
          Helper.SetLastCheckUpdateDate(dtCheckUpdate);
          // With the default port, null is passed; with 9000, 9000 is passed.
          Helper.SetActiveUpdateServer(serverUrl.Host, serverUrl.Port != updateServerDefaultPort ? serverUrl.Port : (int?)null);

          if (String.IsNullOrEmpty(updatePlan.Error))
          {
            if (!updatePlan.MaintenanceMode)
            {
              // check if has splash screen changes
              if (updatePlan.StartupLogo != null)
                updatePlan.UpdateDownloadFileState(FolderApplication, updatePlan.StartupLogo, currentSplashFile);

              // check for file changes
              updatePlan.UpdateDownloadFileState(FolderApplicationBin);

              // if need to update files?
              if (updatePlan.IsDownloadContentFiles())
              {
                // From here a failure is reported as an update failure.
                processingStep = ProcessingStep.Updating;

                ShowAction(ActionCode.Message, "Download update files...");
                // create clean update folder
                if (Directory.Exists(FolderUpdate))
                  Directory.Delete(FolderUpdate, true);
                // The staging folder starts empty, so files left by an interrupted run are not
                // mixed in.
                Directory.CreateDirectory(FolderUpdate);

                // download startup splash screen if is new splash screem version is differ from current startup screen
                if (updatePlan.StartupLogo != null)
                {
                  WriteLogDetails("Download splash logo '{0}'...", updatePlan.StartupLogo.Name);
                  Helper.DownloadFile(serverUrl, clientId, applicationArea, updatePlan.StartupLogo, FolderUpdate, currentSplashFile);
                  // use new splash screen
                  string updateSplashFileName = Path.Combine(FolderUpdate, currentSplashFile);
                  // Shows the new logo at once, while the files are still downloading.
                  UpdateLaunchLogo(updateSplashFileName);
                }

                // download new files
                foreach (UpdatePlanFileInfo f in updatePlan.Files)
                {
                  WriteLogDetails("Download file '{0}'...", f.Name);
                  Helper.DownloadFile(serverUrl, clientId, applicationArea, f, FolderUpdateBin);
                }

                // done, save info about executable module arguments
                RunModuleInfo runModuleInfo = RunModuleInfo.Create(updatePlan);
                // Saved into the staging folder so it moves together with the files.
                runModuleInfo.Save(FolderUpdate);

                // remove current save folder
                foreach (string dir in Directory.GetDirectories(FolderAreaRoot))
                {
                  // Older backups are removed, so after the move below only one backup remains.
                  if (Path.GetFileName(dir).StartsWith(currentSaveFolderPrefix))
                    Directory.Delete(dir, true);
                }

                // On a first install there is no application folder to back up.
                if (Directory.Exists(FolderApplication))
                {
                  // save current folder as "sav-yyyymmdd-hhmmss"
                  Directory.Move(FolderApplication, Path.Combine(FolderAreaRoot, currentSaveFolderPrefix + dtCheckUpdate.ToString("yyyyMMdd-HHmmss")));
                }

                // use temporary folder
                Directory.Move(FolderUpdate, FolderApplication);
              }
              else
              {
                // may be only change splash logo
                if (updatePlan.StartupLogo != null)
                {
                  // No content files changed, so only the logo is downloaded, straight into the
                  // application folder.
                  if (updatePlan.StartupLogo.DownloadState == FileDownloadState.MustDownload)
                  {
                    // download startup splash screen if is new splash screem version is differ from current startup screen
                    WriteLogDetails("Download splash logo '{0}' for current app...", updatePlan.StartupLogo.Name);
                    Helper.DownloadFile(serverUrl, clientId, applicationArea, updatePlan.StartupLogo, FolderApplication, currentSplashFile);
                    // use new splash screen
                    string updateSplashFileName = Path.Combine(FolderApplication, currentSplashFile);
                    UpdateLaunchLogo(updateSplashFileName);
                  }
                }
                else
                {
                  // A plan without a logo removes the custom splash, so later starts fall back to
                  // the built-in image.
                  string currentSplashFileName = Path.Combine(FolderApplication, currentSplashFile);
                  if (File.Exists(currentSplashFileName))
                  {
                    WriteLogDetails("Delete current splash logo...");
                    File.Delete(currentSplashFileName);
                  }
                }
                // check save run module info
                RunModuleInfo updatePlanModuleInfo = RunModuleInfo.Create(updatePlan);
                // The run info is rewritten only when it is missing or differs, so argument
                // changes apply without any file download.
                RunModuleInfo currentModuleInfo = RunModuleInfo.Load(FolderApplication, true);
                if (currentModuleInfo == null || !(currentModuleInfo.IsEqualWith(updatePlanModuleInfo)))
                  updatePlanModuleInfo.Save(FolderApplication);
              }

              // done
              processingStep = ProcessingStep.Done;
              return true;
            }
            else
            {
              // Returning true prevents a rediscovery; the step itself stops the launch.
              processingStep = ProcessingStep.MaintenanceWork;
              WriteLogDetails("Server response: MaintenanceMode");
              return true;
            }
          }
          else
            WriteLogMessage("Update server response error: {0}", updatePlan.Error);
        }
        else
          WriteLogMessage(String.Format("UpdatePlan request status code: {0}", updatePlanRequest.StatusCode));
      }

      // Reached on a non-OK status, including a missing response, or on a plan error;
      // processingStep stays Checking.
      return false;
    }

    private Uri DiscoverUpdateServer()
    {
      ShowAction(ActionCode.Message, "Discovering update server...");
      // Each local address gives a range of neighbours to scan.
      IPAddress[] localHostIpAddresses = Dns.GetHostAddresses(Dns.GetHostName());
      foreach (IPAddress localHostIpAddress in localHostIpAddresses)
      {
        // Only IPv4 addresses are scanned.
        if (localHostIpAddress.AddressFamily == AddressFamily.InterNetwork)
        {
          WriteLogDetails("Search based on local address: '{0}'", localHostIpAddress);
          // Search update server on local lan  by check ip = {0.0.0.1} -- {0.0.0.255} port = 8732
          Helper.ServerConnectProgressDelegate progressDelegate = delegate(int count, int total)
          {
            // Integer percentage: 64 of 255 gives 25%.
            ShowAction(ActionCode.MessageNoLog, String.Format("Discovering update server: {0}%...", count * 100 / total));
          };
          // Candidates found on the default port are then checked in order, and the first service
          // that answers wins.
          List<IPAddress> availAddressList = Helper.CheckServerConnectRange(localHostIpAddress, 1, 255, updateServerDefaultPort, progressDelegate);
          foreach (IPAddress ipAddress in availAddressList)
          {
            ShowAction(ActionCode.MessageNoLog, "Discovering update server: checking address...");
            WriteLogDetails("Checking server address '{0}'...", ipAddress);
            Uri serviceUrl = new Uri(new Uri(String.Format("http://{0}:{1}", ipAddress.ToString(), updateServerDefaultPort)), updateServerServiceName);
            if (Helper.CheckServerAvailable(serviceUrl)) // is service answer?
            {
              WriteLogDetails("Update server address '{0}': OK", ipAddress);
              // Stored so that the next start uses this server without a scan.
              Helper.SetUpdateServerRegistryValue(ipAddress.ToString());
              return serviceUrl;
            }
            else
              WriteLogDetails("Update server address '{0}': Fail", ipAddress);
          }
        }
      }
      // processingStep stays Prepare, so the thread's final switch adds no second message.
      ShowAction(ActionCode.Error, "Cannot find update server");
      return null;
    }

    #endregion

    #region PictureBox helper routines

    /// <summary>
    /// Update splash image
    /// </summary>
    private void SetSplashImage(string splashFileName)
    {
      // Any failure keeps the image already shown.
      try
      {
        if (File.Exists(splashFileName))
        {
          // the image reads its stream for as long as it is shown: keep the bytes in memory, not the file open
          pictureBox.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(splashFileName)));
        }
      }
      catch (Exception)
      {
      }
    }

    #endregion

    #region Logging routines

    /// <summary>
    /// Routine messages are written only when detailed logging was requested.
    /// </summary>
    private void WriteLogDetails(string format, params object[] args)
    {
      if (writeDetailedLog)
      {
        WriteLogMessage(format, args);
      }
    }

    /// <summary>
    /// Called from both the UI and worker threads; the lock keeps appends from interleaving.
    /// </summary>
    private void WriteLogMessage(string format, params object[] args)
    {
      lock (currentLogFileLockObject) // lock thread while write log file
      {
        // Line breaks are replaced so each entry stays on one line: "a\r\nb" becomes "a - b".
        string s = String.Format(format, args).Replace("\r\n", " - ");
        string logFileName = Path.Combine(FolderRoot, currentLogFile);
        try
        {
          // Creates the folder on first use; a failed write is ignored, so logging never stops the
          // update.
          Helper.CreateDirectoryForFile(logFileName);
          using (StreamWriter sw = new StreamWriter(logFileName, true))
            sw.WriteLine("{0:G} {1}", DateTime.Now, s);
        }
        catch
        {
        }
      }
    }

    #endregion

    #region Form main routines

    void MainForm_Load(object sender, EventArgs e)
    {
      // The handle is read here because the worker thread passes it to the started module.
      formWindowHandle = this.Handle;
      // Started in Load so the window exists before the worker calls Invoke.
      updateThread = new Thread(UpdateThreadRoutine);
      updateThread.IsBackground = true;
      updateThread.Start();
    }

    private delegate void ShowActionDelegate(ActionCode actionCode, object param);

    private void UpdateLaunchLogo(string logoFileName)
    {
      ShowAction(ActionCode.Splash, logoFileName);
    }

    /// <summary>
    /// Escape works only after the update thread has finished, so the window cannot be closed in
    /// the middle of an update.
    /// </summary>
    private void MainForm_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Escape)
      {
        if (updateThread == null || !updateThread.IsAlive)
          Close();
      }
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void ShowCloseButton()
    {
      closeButton.Visible = true;
    }

    private void ShowAction(ActionCode actionCode)
    {
      ShowAction(actionCode, null);
    }

    /// <summary>
    /// Invoke is synchronous: the worker waits until the UI thread has handled the action.
    /// </summary>
    private void ShowAction(ActionCode actionCode, object param)
    {
      Invoke(new ShowActionDelegate(ShowAction_InvokeDelegate), actionCode, param);
    }

    private void ShowAction_InvokeDelegate(ActionCode actionCode, object param)
    {
      switch (actionCode)
      {
        case ActionCode.Splash:
          SetSplashImage((string)param);
          WriteLogDetails("Show splash image '{0}'", (string)param);
          break;
        case ActionCode.Message:
          // Keeps an error message visible instead of letting later progress text overwrite it.
          if (!statusHasErrors)
          {
            statusLabel.Text = (string)param;
            statusLabel.ForeColor = statusLabelForeColor;
            WriteLogDetails("Status: '{0}'", (string)param);
          }
          else
            WriteLogDetails("Blocked status: '{0}'", (string)param);
          break;
        case ActionCode.MessageNoLog:
          if (!statusHasErrors)
          {
            statusLabel.Text = (string)param;
            statusLabel.ForeColor = statusLabelForeColor;
          }
          break;
        // With an earlier error, trailing dots are trimmed and the new text goes on a new line:
        // "Cannot check for update" then "Cannot start application" gives both lines.
        case ActionCode.Error:
          statusLabel.Text =
            (statusHasErrors ? statusLabel.Text.TrimEnd(".".ToCharArray()) + ",\r\n" : "") +
            (string)param;
          statusLabel.ForeColor = Color.Red;
          statusHasErrors = true;
          WriteLogMessage("Status error: '{0}'", (string)param);
          break;
        case ActionCode.CloseButton:
          statusLabel.Text =
            (statusHasErrors ? statusLabel.Text.TrimEnd(".".ToCharArray()) + ",\r\n" : "") +
            (string)param;
          statusLabel.ForeColor = Color.Red;
          statusHasErrors = true;
          WriteLogMessage("Close button message: '{0}'", (string)param);
          ShowCloseButton();
          break;
        case ActionCode.Close:
          WriteLogDetails("Closing application");
          Close();
          break;
        default:
          break;
      }
    }

    #endregion
  }

  /// <summary>
  /// Handle lowlevel server request
  /// </summary>
  class ServerRequest : IDisposable
  {
    /// <summary>
    /// A non-success status throws WebException; its response is kept so StatusCode reports it.
    /// </summary>
    static public ServerRequest Create(Uri baseUri, string relativeUri)
    {
      ServerRequest result = new ServerRequest();
      HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, relativeUri));
      try
      {
        // Unless the helper enables a proxy, the request goes directly to the server.
        if (!Helper.IsUseProxy())
          httpWebRequest.Proxy = null;
        result.webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
      }
      catch (WebException webEx)
      {
        // The response is null when the server could not be reached; StatusCode then reports
        // InternalServerError.
        result.webResponse = (HttpWebResponse)webEx.Response;
      }
      return result;
    }

    private ServerRequest()
    {
    }

    public HttpStatusCode StatusCode
    {
      get
      {
        // Callers test for OK only, so a missing response counts as a failure.
        if (webResponse == null)
          return HttpStatusCode.InternalServerError;
        return webResponse.StatusCode;
      }
    }

    public Stream GetResponseStream()
    {
      if (webResponse == null)
        throw new Exception("webResponse is empty");

      return webResponse.GetResponseStream();
    }

    public XmlDocument LoadXmlDocument()
    {
      XmlDocument result = new XmlDocument();
      // No resolver, so external DTDs and entities in the plan are not fetched.
      result.XmlResolver = null;

      result.Load(GetResponseStream());

      return result;
    }

    private HttpWebResponse webResponse;

    #region IDisposable Members

    /// <summary>
    /// Disposing closes the response and its stream; callers wrap instances in using.
    /// </summary>
    void IDisposable.Dispose()
    {
      if (webResponse != null)
        webResponse.Dispose();
    }

    #endregion IDisposable Members
  }

}
