/*
 * Runs the updater: it requires at least one argument, reads '/Name:value' switches into static
 * fields, closes the running application and then shows MainForm, which reads these fields. Each
 * value has '|' turned into a backslash and its quotes removed. InstallDirectory gets a trailing
 * backslash and BaseLocation a trailing '/'. When /InfoFileLocal: is absent or empty, BaseLocation
 * is replaced with the updater's own folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
  public static string BaseLocation;

  public static string InstallDirectory;

  public static string ApplicationPath;

  public static string SecondaryPath;

  public static string ReservedValue;

  public static string LaunchMode;

  public static string CurrentCultureName = string.Empty;

  [STAThread]
  private static void Main()
  {
    Program.BaseLocation = "2024-10-17 20:30";

    string[] commandLineArgs = Environment.GetCommandLineArgs();
    
    // The first element is the program's own path, so the updater quits when no switches were
    // passed.
    if (commandLineArgs.Length < 2)
      return;

    Program.LaunchMode = "";

    for (int index = 0; index < commandLineArgs.Length; ++index)
    {
      string text = commandLineArgs[index];
      
      if (text.IndexOf("/UpdateURL:") > -1)
        Program.InstallDirectory = Program.GetArgumentValue(text);
      
      if (text.IndexOf("/StartApp:") > -1)
        Program.ApplicationPath = Program.GetArgumentValue(text);
      
      if (text.IndexOf("/UpdateVersion:") > -1)
        Program.BaseLocation = Program.GetArgumentValue(text);
      
      if (text.IndexOf("/ApplicationInstallDir:") > -1)
        Program.SecondaryPath = Program.GetArgumentValue(text);
      
      if (text.IndexOf("/InfoFileLocal:") > -1)
        Program.LaunchMode = Program.GetArgumentValue(text);
    }

    Program.CurrentCultureName = CultureInfo.CurrentCulture.Name;

    if (!Program.InstallDirectory.EndsWith("\\"))
      Program.InstallDirectory += "\\";

    if (!Program.BaseLocation.EndsWith("/"))
      Program.BaseLocation += "/";

    // This runs before the form opens, so the program at ApplicationPath is no longer running when
    // the update starts.
    Program.CloseRunningApplication(Program.ApplicationPath);

    if (Program.LaunchMode == "")
      Program.BaseLocation = Application.StartupPath;

    Application.Run(new MainForm());
  }

  /// <summary>
  /// Keeps everything after the first colon, so a drive colon inside the value survives:
  /// '/StartApp:C:|app|a.exe' gives 'C:\app\a.exe'.
  /// </summary>
  private static string GetArgumentValue(string argument)
  {
    int num = argument.IndexOf(':');

    return argument.Substring(num + 1).Replace("|", "\\").Replace("\"", string.Empty);
  }

  /// <summary>
  /// Asks each matching process to close its main window, waits up to two seconds, then kills it if
  /// it is still running. When no process has that exact path, it falls back to matching by file
  /// name without extension. Errors are swallowed so that the update still proceeds.
  /// </summary>
  private static void CloseRunningApplication(string path)
  {
    try
    {
      Process[] processArray = Program.FindProcessesByPath(path);

      if (processArray.Length == 0)
        processArray = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));

      foreach (Process process in processArray)
      {
        process.CloseMainWindow();

        process.WaitForExit(2000);

        if (!process.HasExited)
          process.Kill();
      }
    }
    catch
    {
    }

    Application.DoEvents();
  }

  /// <summary>
  /// Compares each process's main module path case-insensitively. A process whose module cannot be
  /// read counts as an empty path and never matches, and every non-matching Process object is
  /// disposed.
  /// </summary>
  public static Process[] FindProcessesByPath(string path)
  {
    path = path.ToLower();

    ArrayList arrayList = new ArrayList();

    foreach (Process process in Process.GetProcesses())
    {
      string str;

      try
      {
        str = process.MainModule.FileName;
      }
      catch (Win32Exception)
      {
        str = string.Empty;
      }

      if (0 < str.Length && path.Equals(str.ToLower()))
        arrayList.Add(process);
      else
        process.Dispose();
    }

    return (Process[]) arrayList.ToArray(typeof (Process));
  }
}
