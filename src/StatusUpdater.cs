/*
 * Runs one update pass and reports progress through a callback, which SetCallback must store
 * before Run is called. Run loads both lists, replaces outdated files and saves the local list,
 * then reports status 2 with the notes or status 1 with a failure message.
 */
using System.Globalization;

public delegate void StatusCallback(int status, string message);

public sealed partial class MainForm
{
  public sealed partial class StatusUpdater
  {
    public void SetCallback(StatusCallback callback)
    {
      this.callback = callback;

      LocalizedStrings.SetResourceCulture(new CultureInfo(Program.CurrentCultureName));
    }

    public string GetString(int index)
    {
      return LocalizedStrings.GetResourceManager().GetString(index.ToString(), LocalizedStrings.GetResourceCulture());
    }

    public void Run()
    {
      PatchManager patchManager = new PatchManager();

      patchManager.UseLocalSource = Program.LaunchMode == "";

      this.Report(0, this.GetString(1));

      bool succeeded = patchManager.LoadAllLists(Program.BaseLocation, Program.InstallDirectory);

      if (succeeded && patchManager.NeedsUpdate())
      {
        this.Report(0, this.GetString(2));

        // The && saves the local list only after every outdated file was replaced, so a failed
        // update leaves the installed list unchanged.
        succeeded = patchManager.UpdateOutdatedFiles(Program.BaseLocation, Program.InstallDirectory) && patchManager.SaveLocalList(Program.InstallDirectory);
      }

      if (succeeded)
        this.Report(2, patchManager.Notes);
      else
        this.Report(1, this.GetString(3));

      this.IsDone = true;
    }

    private void Report(int status, string message)
    {
      // Invoke runs the callback on the owner's thread, so the owner's handle must already exist.
      this.owner.Invoke(this.callback, new object[] { status, message });
    }
  }
}
