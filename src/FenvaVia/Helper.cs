/*
 * Reads launcher switches from the command line, turns a "host[:port]" string into an HTTP URL,
 * probes the update service and downloads files from it, keeps launcher values in a per-user
 * registry key, and scans an IPv4 subnet for hosts that accept TCP connections. A download builds
 * a getfile command from an UpdatePlanFileInfo and stamps the saved file with the plan's
 * timestamp, which lets UpdatePlan.UpdateDownloadFileState recognise the file as current later.
 * Each registry setter opens the key writable and creates it when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace FenvaVia
{
  static class Helper
  {
    /// <summary>
    /// All registry values below are kept under this key in HKEY_CURRENT_USER.
    /// </summary>
    private const string regFenvaViaFoldersKey = @"Software\CALNEVEX-Soft\CalriBex\";
    private const string regUpdateServer = @"UpdateServerName";
    private const string regUserUpdateId = @"UpdateUserId";
    private const string regLastUpdateDate = @"LastUpdateDate";
    private const string regLastLaunchParams = @"LastLaunchParams";
    private const string regActiveUpdateServer = @"ActiveUpdateServer";

    public static string GetUpdateServerParam()
    {
      return CommandLineParam("S");
    }

    public static string GetUpdateAreaParam()
    {
      return CommandLineParam("A");
    }

    public static string GetModuleRunArgumentParam()
    {
      return CommandLineParam("P");
    }

    /// <summary>
    /// True only for "on" or "true" in any case, so a missing switch or text such as "1" gives
    /// false.
    /// </summary>
    public static bool IsDetailedLogParam()
    {
      string s = CommandLineParam("L");
      if (!string.IsNullOrEmpty(s))
        if (s.ToLower() == "on" || s.ToLower() == "true")
          return true;

      return false;
    }

    public static bool IsUseProxy()
    {
      string s = CommandLineParam("PX");
      if (!string.IsNullOrEmpty(s))
        if (s.ToLower() == "on" || s.ToLower() == "true")
          return true;

      return false;
    }

    /// <summary>
    /// Matches "/NAME:value" or "-NAME:value", skipping args[0], and returns the value of the first
    /// match. Example: for name "S", t is "S:". For "/s:host:8080" the two characters after the
    /// slash upper-case to "S:", and Substring(3) gives "host:8080". Only the argument is
    /// upper-cased, so name must be passed in upper case. The length test skips an empty value such
    /// as "/S:". Null means no match.
    /// </summary>
    public static string CommandLineParam(string name)
    {
      string t = name + ":";
      string[] args = Environment.GetCommandLineArgs();
      for (int i = 1; i < args.Length; i++)
      {
        string s = args[i];
        if (s.StartsWith(@"/") || s.StartsWith(@"-"))
          if (s.Length > t.Length + 1 && string.Compare(s.Substring(1, t.Length).ToUpper(), t) == 0)
            return s.Substring(t.Length + 1);
      }
      return null;
    }

    public static Uri BuildServerUrl(string address, int defaultPort)
    {
      if (address == null)
        throw new ArgumentNullException("address");

      UriBuilder uriBuilder;
      string[] aAddress = address.Split(":".ToCharArray());

      if (aAddress.Length == 1)
        uriBuilder = new UriBuilder("http", aAddress[0], defaultPort);
      else if (aAddress.Length == 2)
        uriBuilder = new UriBuilder("http", aAddress[0], int.Parse(aAddress[1]));
      else
        throw new Exception(string.Format("invalid address format: '{0}'", address));

      return uriBuilder.Uri;
    }

    /// <summary>
    /// True only when the checkservice request answers 200 and the XML root has the expected name
    /// and namespace. A WebException counts as unavailable, while other exceptions propagate.
    /// </summary>
    public static bool CheckServerAvailable(Uri serverUrl)
    {
      try
      {
        using (ServerRequest request = ServerRequest.Create(serverUrl, "checkservice"))
        {
          if (request.StatusCode == HttpStatusCode.OK)
          {
            XmlDocument doc = request.LoadXmlDocument();
            if (doc.DocumentElement != null &&
                doc.DocumentElement.Name == "CheckServiceResult" &&
                doc.DocumentElement.NamespaceURI == "http://calnevex.ru/smUpdateService")
              return true;
          }
        }
      }
      catch (WebException)
      {
      }
      return false;
    }

    public static void DownloadFile(Uri serverUrl, Guid clientId, string applicationArea, UpdatePlanFileInfo file, string downloadFolder)
    {
      DownloadFile(serverUrl, clientId, applicationArea, file, downloadFolder, null);
    }

    /// <summary>
    /// A status other than 200 returns without writing anything. When localFileName is null, the
    /// server-supplied file.Name is used and must resolve inside downloadFolder, or the call
    /// throws.
    /// </summary>
    public static void DownloadFile(Uri serverUrl, Guid clientId, string applicationArea, UpdatePlanFileInfo file, string downloadFolder, string localFileName)
    {
      string getFileCommand = string.Format("getfile?cid={0}&area={1}&file={2}&timestamp={3}",
        clientId, applicationArea, file.Name, file.Timestamp);

      using (ServerRequest request = ServerRequest.Create(serverUrl, getFileCommand))
      {
        if (request.StatusCode == HttpStatusCode.OK)
        {
          Stream serverStream = request.GetResponseStream();
          if (serverStream == null)
            throw new Exception("cannot download file");

          string newFile = Path.Combine(downloadFolder, localFileName == null ? file.Name : localFileName);
          if (localFileName == null && !IsPathInFolder(downloadFolder, newFile))
            throw new Exception(string.Format("invalid file name: '{0}'", file.Name));
          CreateDirectoryForFile(newFile);
          using (FileStream fs = File.Open(newFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
          {
            const int bufferSize = 30000;
            byte[] buffer = new byte[bufferSize];
            int readed;
            // Copies in 30000-byte chunks until Read returns 0. The final Write of 0 bytes does
            // nothing.
            do
            {
              readed = serverStream.Read(buffer, 0, buffer.Length);
              fs.Write(buffer, 0, readed);
            } while (readed > 0);
            fs.Close();
          }

          // Timestamp has the form "<sortable time>Z<length in hex>". The part before 'Z' is
          // parsed with the "s" pattern and set as the UTC write time. UpdateDownloadFileState
          // rebuilds this string from LastWriteTimeUtc and Length, so this step lets a later run
          // skip the file. It comes after the stream is closed because further writes would change
          // the time.
          DateTime lastWriteTimeUTC = DateTime.ParseExact(file.Timestamp.Split("Z".ToCharArray())[0], "s", System.Globalization.DateTimeFormatInfo.InvariantInfo);
          File.SetLastWriteTimeUtc(newFile, lastWriteTimeUTC);
        }
      }
    }

    /// <summary>
    /// The appended separator stops "C:\dl" from accepting "C:\dl2\a.txt", and a name like
    /// "..\a.exe" resolves above the folder and gives false. The comparison ignores case, and an
    /// empty folder means the current directory.
    /// </summary>
    private static bool IsPathInFolder(string folder, string fileName)
    {
      string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
      if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
        baseFull += Path.DirectorySeparatorChar;
      string full = Path.GetFullPath(fileName);
      return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    public static void CreateDirectoryForFile(string fileName)
    {
      string path = System.IO.Path.GetDirectoryName(fileName);
      if (!Directory.Exists(path))
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Convert.ToString turns a missing value into an empty string, so null means the key itself is
    /// absent.
    /// </summary>
    public static string GetUpdateServerRegistryValue()
    {
      string result = null;
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey);
      if (rk != null)
      {
        result = Convert.ToString(rk.GetValue(regUpdateServer));
        rk.Close();
      }
      return result;
    }

    public static void SetUpdateServerRegistryValue(string server)
    {
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey, true);
      if (rk == null)
        rk = Registry.CurrentUser.CreateSubKey(regFenvaViaFoldersKey);
      rk.SetValue(regUpdateServer, server, RegistryValueKind.String);
      rk.Close();
    }

    /// <summary>
    /// A missing key or value gives Guid.Empty, and stored text that is not a GUID makes the
    /// constructor throw.
    /// </summary>
    public static Guid GetClientIdRegistryValue()
    {
      Guid result = Guid.Empty;
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey);
      if (rk != null)
      {
        string s = Convert.ToString(rk.GetValue(regUserUpdateId));
        if (!string.IsNullOrEmpty(s))
          result = new Guid(s);
        rk.Close();
      }
      return result;
    }

    public static void SetClientIdRegistryValue(Guid clientGuid)
    {
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey, true);
      if (rk == null)
        rk = Registry.CurrentUser.CreateSubKey(regFenvaViaFoldersKey);
      rk.SetValue(regUserUpdateId, clientGuid.ToString(), RegistryValueKind.String);
      rk.Close();
    }

    /// <summary>
    /// Reads back the "s" text written by SetLastCheckUpdateDate. Unparsable text is swallowed and
    /// gives null, and the result has Kind Unspecified.
    /// </summary>
    public static DateTime? GetLastCheckUpdateDate()
    {
      DateTime? result = null;
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey);
      if (rk != null)
      {
        string s = Convert.ToString(rk.GetValue(regLastUpdateDate));
        if (!string.IsNullOrEmpty(s))
          try
          {
            result = DateTime.ParseExact(s, "s", System.Globalization.DateTimeFormatInfo.InvariantInfo);
          }
          catch
          {
          }
        rk.Close();
      }
      return result;
    }

    public static void SetLastCheckUpdateDate(DateTime lastUpdateDate)
    {
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey, true);
      if (rk == null)
        rk = Registry.CurrentUser.CreateSubKey(regFenvaViaFoldersKey);
      rk.SetValue(regLastUpdateDate, lastUpdateDate.ToString("s"), RegistryValueKind.String);
      rk.Close();
    }

    /// <summary>
    /// Stores every argument one per line, including the executable path at index 0.
    /// </summary>
    public static void WriteLastLaunchParams()
    {
      StringBuilder sb = new StringBuilder();
      foreach (string a in Environment.GetCommandLineArgs())
        sb.AppendLine(a);
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey, true);
      if (rk == null)
        rk = Registry.CurrentUser.CreateSubKey(regFenvaViaFoldersKey);
      rk.SetValue(regLastLaunchParams, sb.ToString(), RegistryValueKind.String);
      rk.Close();
    }

    public static void SetActiveUpdateServer(string server, int? port)
    {
      RegistryKey rk = Registry.CurrentUser.OpenSubKey(regFenvaViaFoldersKey, true);
      if (rk == null)
        rk = Registry.CurrentUser.CreateSubKey(regFenvaViaFoldersKey);
      // Writes "host" or "host:port", the same shape BuildServerUrl accepts.
      rk.SetValue(regActiveUpdateServer, server + (port == null ? string.Empty : ":" + port.ToString()), RegistryValueKind.String);
      rk.Close();
    }


    public delegate void ServerConnectProgressDelegate(int count, int total);
    /// <summary>
    /// Tries a TCP connect to defaultPort on each address whose last octet runs from start to end,
    /// with the first three octets taken from server. It polls every 20 ms and starts a connect
    /// whenever fewer than the cap are in flight. It stops when all connects have finished, when
    /// any address connects, or after 60 seconds with no new connect started. An IPv6 server gives
    /// an empty list. callback runs on the calling thread, and only when the checked count changes.
    /// </summary>
    public static List<IPAddress> CheckServerConnectRange(IPAddress server, int start, int end, int defaultPort, ServerConnectProgressDelegate callback)
    {
      // Allows 256 concurrent connects on OS major version 6 or later and 10 on earlier versions.
      bool newMaxRunningSockets = Environment.OSVersion.Version.Major >= 6;
      int maxRunningSockets = newMaxRunningSockets ? 256 : 10;

      TimeSpan timeout = TimeSpan.FromSeconds(60);

      // Example: start 1 and end 254 report a total of 254.
      int targetTotal = end - start + 1;

      List<IPAddress> connectedList = new List<IPAddress>();

      byte[] ipBytes = server.GetAddressBytes();
      if (ipBytes.Length == 4) //IPv4
      {
        long runningSocketsCount = 0;
        long checkedSocketsCount = 0;

        bool processed = false;
        DateTime endTime = DateTime.Now.Add(timeout);
        int lastCheckedSocketsCount = -1;
        while (!processed && DateTime.Now < endTime)
        {
          if (Interlocked.Read(ref runningSocketsCount) < maxRunningSockets)
          {
            if (start <= end)
            {
              // The cast keeps only the low 8 bits, so start and end are expected in 0–255.
              // Advancing start here drives the start > end test.
              ipBytes[3] = (byte)start++;
              IPEndPoint fullServerIP = new IPEndPoint(new IPAddress(ipBytes), defaultPort);

              Interlocked.Increment(ref runningSocketsCount);
              Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
              // Runs on a pool thread when the connect completes or fails. checked is incremented
              // before running is decremented, so when the loop sees running at 0 the progress
              // count already includes this socket.
              s.BeginConnect(fullServerIP, (asyncResult) =>
              {
                Socket s2 = (Socket)asyncResult.AsyncState;
                if (s2.Connected)
                {
                  lock (connectedList)
                  {
                    connectedList.Add(((IPEndPoint)s.RemoteEndPoint).Address);
                  }
                }
                s2.Close();
                Interlocked.Increment(ref checkedSocketsCount);
                Interlocked.Decrement(ref runningSocketsCount);
              }
              ,s);

              //reset timeout when we keep making requests
              endTime = DateTime.Now.Add(timeout);
            }
          }
          Thread.Sleep(20);
          
          if (callback != null)
          {
            int checkedSocketsCount2 = (int)Interlocked.Read(ref checkedSocketsCount);
            if (checkedSocketsCount2 != lastCheckedSocketsCount)
              callback(checkedSocketsCount2, targetTotal);
            lastCheckedSocketsCount = checkedSocketsCount2;
          }

          //end condition
          if (start > end && Interlocked.Read(ref runningSocketsCount) == 0)
            processed = true;

          lock (connectedList)
          {
            //stop as soon as at least one server is found
            if (connectedList.Count > 0)
              processed = true;
          }
        }
      }

      // The copy is taken under the lock because callbacks still in flight after an early stop can
      // keep adding to connectedList.
      List<IPAddress> result;
      lock (connectedList)
      {
        //return a duplicate of the local list (thread safe)
        result = new List<IPAddress>(connectedList);
      }
      return result;
    }
  }
}
