using System;

namespace FenvaVia
{
  /// <summary>
  /// Runs MainForm on an STA thread, which Windows Forms requires.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      System.Windows.Forms.Application.EnableVisualStyles();
      System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
      System.Windows.Forms.Application.Run(new MainForm());
    }
  }
}
