/*
 * Exercises the updater end to end in throwaway folders: each test writes an installed and a
 * source info.dat plus gzip-compressed files, runs StatusUpdater synchronously through the Run
 * helper and checks the installed files, the saved list and the last report. Run sets Program's
 * static paths before each pass, so all tests share that state. One test serves the source over a
 * local HttpListener, and one drives the real window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class UpdateTests : IDisposable
{
  /// <summary>
  /// Each test instance gets its own folder under the temp path, and Dispose deletes it with
  /// everything in it.
  /// </summary>
  private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

  public void Dispose()
  {
    Directory.Delete(this.root, true);
  }

  [Fact]
  public void LocalUpdateInstallsEachEntryWhereItsLineSaysAndReportsTheNotes()
  {
    // Lines read: list version, then name,version with an optional install path, then log= and the
    // notes, so b.txt lands in sub\c.txt.
    string source = this.WritePatch("source", "2\r\na.txt,2\r\nb.txt,2,sub\\c.txt\r\nlog=\r\nNew maps.\r\n", "a.txt", "A", "b.txt", "B");
    string game = this.WritePatch("game", "1\r\nlog=\r\n");

    List<string> reports = this.Run("", source, game);

    Assert.Equal("A", File.ReadAllText(Path.Combine(game, "a.txt")));
    Assert.Equal("B", File.ReadAllText(Path.Combine(game, "sub", "c.txt")));
    Assert.Equal("2", File.ReadAllLines(Path.Combine(game, "info.dat"))[0]);
    Assert.Equal("2:New maps.", reports[reports.Count - 1]);
  }

  [Fact]
  public void RemoteUpdateFetchesTheListAndFilesOverHttp()
  {
    string source = this.WritePatch("source", "2\r\na.txt,2\r\nlog=\r\nOnline.\r\n", "a.txt", "A");
    string game = this.WritePatch("game", "1\r\nlog=\r\n");
    string url = "http://127.0.0.1:" + UpdateTests.FreePort() + "/";
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add(url);
    listener.Start();
    new Thread(() =>
    {
      try
      {
        // Serves requests until listener.Stop makes GetContext throw, which the empty catch
        // absorbs to end the thread.
        while (true)
        {
          HttpListenerContext context = listener.GetContext();
          // The URL path maps straight onto the source folder, so a request for /a.txt.gz serves
          // the file WritePatch made, and unknown paths get 404.
          string file = Path.Combine(source, context.Request.Url.AbsolutePath.Substring(1));
          if (File.Exists(file))
          {
            byte[] data = File.ReadAllBytes(file);
            context.Response.OutputStream.Write(data, 0, data.Length);
          }
          else
            context.Response.StatusCode = 404;
          context.Response.Close();
        }
      }
      catch (Exception)
      {
      }
    }) { IsBackground = true }.Start();

    // A non-empty launch mode turns UseLocalSource off, so the list and files come over HTTP.
    List<string> reports = this.Run("1", url, game);
    listener.Stop();

    Assert.Equal("A", File.ReadAllText(Path.Combine(game, "a.txt")));
    Assert.Equal("2:Online.", reports[reports.Count - 1]);
  }

  [Fact]
  public void OnlyChangedEntriesAreReplacedAndTheSameVersionUpdatesNothing()
  {
    string game = this.WritePatch("game", "1\r\na.txt,1\r\nb.txt,1\r\nlog=\r\n");
    File.WriteAllText(Path.Combine(game, "a.txt"), "old A");
    File.WriteAllText(Path.Combine(game, "b.txt"), "old B");
    string source = this.WritePatch("source", "2\r\na.txt,1\r\nb.txt,2\r\nlog=\r\n", "a.txt", "new A", "b.txt", "new B");

    // a.txt is at 1 in both lists, so only b.txt, which went from 1 to 2, is replaced.
    this.Run("", source, game);

    Assert.Equal("old A", File.ReadAllText(Path.Combine(game, "a.txt")));
    Assert.Equal("new B", File.ReadAllText(Path.Combine(game, "b.txt")));

    this.WritePatch("source", "2\r\na.txt,1\r\nb.txt,3\r\nlog=\r\n", "b.txt", "newer B");

    // The source list version is still 2, the same as the list saved by the first run, so nothing
    // is updated although b.txt is now at 3.
    this.Run("", source, game);

    Assert.Equal("new B", File.ReadAllText(Path.Combine(game, "b.txt")));
  }

  [Fact]
  public void PackUnpacksEachEntryIntoTheFolderNamedAfterIt()
  {
    string source = this.WritePatch("source", "1\r\nmaps.lzma,1\r\nlog=\r\n");
    // The pack is stored as maps.lzma itself, with no .gz copy, and holds two entries in the
    // levels folder.
    UpdateTests.WritePack(Path.Combine(source, "maps.lzma"), "levels", "one.txt", "1", "levels", "two.txt", "2");
    string game = this.WritePatch("game", "0\r\nlog=\r\n");

    this.Run("", source, game);

    // A pack unpacks under a folder named after it without its extension, so maps.lzma gives maps.
    Assert.Equal("1", File.ReadAllText(Path.Combine(game, "maps", "levels", "one.txt")));
    Assert.Equal("2", File.ReadAllText(Path.Combine(game, "maps", "levels", "two.txt")));
    Assert.False(File.Exists(Path.Combine(game, "maps.lzma")));
  }

  [Fact]
  public void EntriesLeadingOutOfTheInstallFolderAreSkipped()
  {
    // Traced from root\install\game: ..\..\out.txt would reach root\out.txt, and the pack folder
    // ..\.. under maps would reach root\install; both must be skipped while in.txt and
    // levels\kept.txt still install.
    string source = this.WritePatch("source", "1\r\nout.txt,1,..\\..\\out.txt\r\nin.txt,1\r\nmaps.lzma,1\r\nlog=\r\n", "out.txt", "X", "in.txt", "I");
    UpdateTests.WritePack(Path.Combine(source, "maps.lzma"), "..\\..", "packed.txt", "X", "levels", "kept.txt", "K");
    string game = this.WritePatch(Path.Combine("install", "game"), "0\r\nlog=\r\n");

    this.Run("", source, game);

    Assert.False(File.Exists(Path.Combine(this.root, "out.txt")));
    Assert.False(File.Exists(Path.Combine(this.root, "install", "packed.txt")));
    Assert.Equal("I", File.ReadAllText(Path.Combine(game, "in.txt")));
    Assert.Equal("K", File.ReadAllText(Path.Combine(game, "maps", "levels", "kept.txt")));
  }

  [Fact]
  public void NoAnswerFromTheSourceOrAMissingFileReportsFailureAndKeepsTheInstalledList()
  {
    string game = this.WritePatch("game", "1\r\na.txt,1\r\nlog=\r\nOld notes.\r\n");

    // FreePort releases its port at once, so nothing listens there and every request fails.
    List<string> reports = this.Run("1", "http://127.0.0.1:" + UpdateTests.FreePort() + "/", game);

    Assert.Equal("1:The update failed.", reports[reports.Count - 1]);
    Assert.Equal("1\r\na.txt,1\r\nlog=\r\nOld notes.\r\n", File.ReadAllText(Path.Combine(game, "info.dat")));

    // This source names a.txt at version 2 but has no a.txt.gz, so fetching the file fails.
    reports = this.Run("", this.WritePatch("source", "2\r\na.txt,2\r\nlog=\r\nNew notes.\r\n"), game);

    Assert.Equal("1:The update failed.", reports[reports.Count - 1]);
    Assert.Equal("1\r\na.txt,1\r\nlog=\r\nOld notes.\r\n", File.ReadAllText(Path.Combine(game, "info.dat")));
  }

  [Fact]
  public void FindProcessesByPathFindsAStartedProcess()
  {
    // Uses a Unix path, so this test needs /usr/bin/sleep; the finally kills it even if the lookup
    // fails.
    Process sleep = Process.Start("/usr/bin/sleep", "30");
    try
    {
      Assert.Contains(Program.FindProcessesByPath("/usr/bin/sleep"), process => process.Id == sleep.Id);
    }
    finally
    {
      sleep.Kill();
    }
  }

  [Fact]
  public void WindowShowsTheNotesAndStart()
  {
    // Source and install are the same folder at version 3, so no update is needed and the window
    // should show the stored notes.
    string game = this.WritePatch("game", "3\r\na.txt,3\r\nlog=\r\nNothing new.\r\n");
    Program.LaunchMode = "";
    Program.BaseLocation = game;
    Program.InstallDirectory = game + "\\";

    using (MainForm form = new MainForm())
    using (System.Windows.Forms.Timer bound = new System.Windows.Forms.Timer())
    {
      // After ten seconds the topmost window closes: a failed update's message box, else the window itself.
      bound.Interval = 10000;
      bound.Tick += (sender, e) => Application.OpenForms[Application.OpenForms.Count - 1].Close();
      bound.Start();
      // Mono raises Load before the window knows its thread, so a quick worker's Invoke would run on the worker: make the handle first.
      IntPtr handle = form.Handle;
      form.Show();
      Control button = form.Controls["button1"];
      // Pumps messages so the worker's reports reach the window, stopping once the button appears
      // or the bound timer has closed the window.
      while (!button.Visible && form.Visible)
        Application.DoEvents();

      Assert.True(button.Visible);
      Assert.Equal("START", button.Text);
      Assert.Equal("Nothing new.", form.Controls["textBox3"].Text);
    }
  }

  /// <summary>
  /// Runs the updater on the calling thread, which owns the owner form, so each Invoke calls the
  /// callback at once and reports arrive in order as status:message.
  /// </summary>
  private List<string> Run(string launchMode, string source, string installDir)
  {
    Program.LaunchMode = launchMode;
    Program.BaseLocation = source;
    Program.InstallDirectory = installDir + "\\";
    List<string> reports = new List<string>();

    using (Form owner = new Form())
    {
      IntPtr handle = owner.Handle;
      MainForm.StatusUpdater statusUpdater = new MainForm.StatusUpdater(owner);
      statusUpdater.SetCallback((status, message) => reports.Add(status + ":" + message));
      statusUpdater.Run();
    }

    return reports;
  }

  /// <summary>
  /// nameAndText holds name and text pairs; each text is written as UTF-8, gzip-compressed, to
  /// name.gz beside info.dat, overwriting any earlier file.
  /// </summary>
  private string WritePatch(string folder, string info, params string[] nameAndText)
  {
    string path = Path.Combine(this.root, folder);
    Directory.CreateDirectory(path);
    File.WriteAllText(Path.Combine(path, "info.dat"), info);

    for (int index = 0; index < nameAndText.Length; index += 2)
    {
      using (GZipStream gzip = new GZipStream(File.Create(Path.Combine(path, nameAndText[index] + ".gz")), CompressionMode.Compress))
      {
        byte[] data = Encoding.UTF8.GetBytes(nameAndText[index + 1]);
        gzip.Write(data, 0, data.Length);
      }
    }

    return path;
  }

  // The pack layout that PatchManager.ExtractArchive reads: a count, then per entry its size, folder, name and data.
  private static void WritePack(string path, params string[] folderNameText)
  {
    using (BinaryWriter writer = new BinaryWriter(new GZipStream(File.Create(path), CompressionMode.Compress)))
    {
      // Two fixed header values come before the entry count, and each entry repeats them before
      // its own fields.
      writer.Write(0);
      writer.Write((byte) 4);
      writer.Write(folderNameText.Length / 3);

      for (int index = 0; index < folderNameText.Length; index += 3)
      {
        byte[] folder = Encoding.Unicode.GetBytes(folderNameText[index]);
        byte[] name = Encoding.Unicode.GetBytes(folderNameText[index + 1]);
        byte[] data = Encoding.UTF8.GetBytes(folderNameText[index + 2]);
        writer.Write(0);
        writer.Write((byte) 4);
        writer.Write(data.Length);
        // Folder and name are UTF-16 with a one-byte length prefix, so levels is written as 12
        // then 12 bytes, and each must stay under 128 characters.
        writer.Write((byte) folder.Length);
        writer.Write(folder);
        writer.Write((byte) name.Length);
        writer.Write(name);
        writer.Write(0);
        writer.Write(data);
      }
    }
  }

  private static int FreePort()
  {
    // Port 0 lets the system pick a free loopback port, which is read and released at once.
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int port = ((IPEndPoint) probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
  }
}
