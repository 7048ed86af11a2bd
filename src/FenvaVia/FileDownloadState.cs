namespace FenvaVia
{
  /// <summary>
  /// File download state
  /// </summary>
  enum FileDownloadState
  {
    /// <summary>
    /// MustDownload marks a file to fetch; None leaves the local copy.
    /// </summary>
    MustDownload,
    None
  }
}
