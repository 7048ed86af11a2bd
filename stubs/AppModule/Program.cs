// Stand-in for the application that CalriBex installs and starts: not the real application.
// It appends its working directory and its arguments as one line to launches.txt there, and exits.
using System;
using System.IO;

namespace AppModule
{
  static class Program
  {
    static void Main(string[] args)
    {
      string folder = Environment.CurrentDirectory;
      File.AppendAllText(Path.Combine(folder, "launches.txt"), folder + " " + string.Join(" ", args) + Environment.NewLine);
    }
  }
}
