using System.IO;
using System.Security.Cryptography;

namespace FenvaVia
{
  /// <summary>
  /// File download state
  /// </summary>
  enum FileDownloadState
  {
    MustDownload,
    None
  }
}
