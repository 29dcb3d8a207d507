/*
 * Compares a source file list with the installed one and brings outdated files into a target
 * folder. A list file holds a version on its first line, then one comma-separated entry per file,
 * then an optional 'log=' line followed by notes. LoadAllLists fills the source side from a folder
 * or a URL, chosen by UseLocalSource, and fills the installed side from the target. It also sets
 * RootPath, which CopyOrDownloadFile reuses, so the lists must be loaded before
 * UpdateOutdatedFiles runs. Each outdated entry is fetched, then unpacked from a .gz file or from
 * a .lzma-named container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class PatchManager
{
    private string SourceVersion;

    private string InstalledVersion;

    /// <summary>
    /// Entries have the form 'name,version[,path]'. When the third field is present, it is a
    /// backslash-separated target path whose last part becomes the output file name.
    /// </summary>
    public List<string> SourceFiles;

    /// <summary>
    /// Entries read from the target's list, matched against SourceFiles by name and compared by
    /// version.
    /// </summary>
    private List<string> InstalledFiles;

    /// <summary>
    /// Lines that follow 'log=' in the source list, joined with CRLF.
    /// </summary>
    public string Notes;

    /// <summary>
    /// Folder or URL of the last loaded source list. URLs end with '/' so that file names can be
    /// appended directly.
    /// </summary>
    private string RootPath;

    /// <summary>
    /// Entries whose version parses below this value are skipped. A null or unparsable value counts
    /// as 0.
    /// </summary>
    public string MinimumVersion;

    /// <summary>
    /// When true, both the list and every file are copied from RootPath on disk instead of
    /// downloaded over HTTP.
    /// </summary>
    public bool UseLocalSource;

    private string ListFileName = "info.dat";

    public PatchManager()
    {
        this.SourceFiles = new List<string>();
        this.InstalledFiles = new List<string>();
        this.SourceVersion = string.Empty;
        this.InstalledVersion = string.Empty;
        this.UseLocalSource = false;
    }

    /// <summary>
    /// The first line becomes SourceVersion and blank lines are skipped. Lines before 'log=' become
    /// file entries, and every line after it goes into Notes. Example: the lines '10', 'a.dll,3',
    /// 'log=', 'x' give one entry 'a.dll,3' and Notes 'x'. Both callers set Notes to empty first,
    /// so the concatenation starts from a non-null value.
    /// </summary>
    private bool ReadList(StreamReader reader)
    {
        bool flag = false;
        string text;
        this.SourceVersion = reader.ReadLine();
        while ((text = reader.ReadLine()) != null)
        {
            if (text == string.Empty)
            {
                continue;
            }
            if (text.StartsWith("log="))
            {
                flag = true;
            }
            else if (flag)
            {
                if (this.Notes != string.Empty)
                {
                    this.Notes = this.Notes + "\r\n";
                }
                this.Notes += text;
            }
            else
            {
                this.SourceFiles.Add(text);
            }
        }
        return true;
    }

    /// <summary>
    /// Any failure to open or read the file returns false. RootPath and Notes have already been
    /// reset by then.
    /// </summary>
    public bool LoadLocalList(string path)
    {
        this.RootPath = path;
        this.Notes = string.Empty;
        try
        {
            StreamReader streamReader = new StreamReader(path + "\\" + this.ListFileName, Encoding.GetEncoding("UTF-8"));
            this.ReadList(streamReader);
            streamReader.Close();
        }
        catch
        {
            return false;
        }
        return true;
    }

    public bool LoadRemoteList(string url)
    {
        // The trailing '/' lets RootPath + file name form a URL later on.
        if (!url.EndsWith("/"))
        {
            url += "/";
        }
        this.RootPath = url;
        this.Notes = string.Empty;
        try
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url + this.ListFileName);
            httpWebRequest.UserAgent = "5pb3otpg45n5hdrqm9gqipidpfl7rqzf";
            using (WebResponse response = httpWebRequest.GetResponse())
            {
                Stream responseStream = response.GetResponseStream();
                // A null response stream leaves the lists unfilled, yet the method still returns
                // true.
                if (responseStream != null)
                {
                    StreamReader streamReader = new StreamReader(responseStream, Encoding.GetEncoding("UTF-8"));
                    this.ReadList(streamReader);
                    streamReader.Close();
                    responseStream.Close();
                }
            }
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike ReadList, reading stops at 'log=' and the notes are ignored. Returns false when the
    /// file is missing or has no entries, for example a list holding only a version line.
    /// </summary>
    public bool LoadInstalledList(string path)
    {
        if (!path.EndsWith("\\"))
        {
            path += "\\";
        }
        try
        {
            using (StreamReader streamReader = new StreamReader(path + this.ListFileName, Encoding.GetEncoding("UTF-8")))
            {
                this.InstalledVersion = streamReader.ReadLine();
                string text;
                while ((text = streamReader.ReadLine()) != null)
                {
                    if (text.StartsWith("log="))
                    {
                        break;
                    }
                    if (text == string.Empty)
                    {
                        continue;
                    }
                    this.InstalledFiles.Add(text);
                }
            }
        }
        catch
        {
            return false;
        }
        return this.InstalledFiles.Count != 0;
    }

    /// <summary>
    /// Writes the same layout that ReadList parses: version, entries, 'log=', then Notes. Nothing
    /// is written when SourceFiles is empty.
    /// </summary>
    public bool SaveLocalList(string path)
    {
        try
        {
            if (this.SourceFiles.Count == 0)
            {
                return false;
            }
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }
            StreamWriter streamWriter = new StreamWriter(path + this.ListFileName, false, Encoding.GetEncoding("UTF-8"));
            streamWriter.WriteLine(this.SourceVersion);
            foreach (string item in this.SourceFiles)
            {
                streamWriter.WriteLine(item);
            }
            streamWriter.WriteLine("log=");
            streamWriter.WriteLine(this.Notes);
            streamWriter.Close();
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Null, empty or unparsable input becomes 0. A fixed substring is removed before long.Parse.
    /// </summary>
    public long ParseVersion(string version)
    {
        try
        {
            if (version == null)
            {
                return 0L;
            }
            if (version.Length == 0)
            {
                return 0L;
            }
            version = version.Replace("vity\u007f\u0063$OH?$s", string.Empty);
            return long.Parse(version);
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Returns false when the source version is below MinimumVersion. Otherwise returns true when
    /// the two versions differ or either is empty. Example: source '5' and installed '5' with no
    /// minimum gives false.
    /// </summary>
    public bool NeedsUpdate()
    {
        if (this.MinimumVersion != null && this.MinimumVersion != string.Empty && ParseVersion(SourceVersion) < ParseVersion(MinimumVersion))
        {
            return false;
        }
        if (SourceVersion != InstalledVersion)
        {
            return true;
        }
        if (SourceVersion == string.Empty || InstalledVersion == string.Empty)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The installed list's result is ignored. A missing target list only leaves InstalledFiles
    /// empty, and then every source file counts as outdated.
    /// </summary>
    public bool LoadAllLists(string source, string target)
    {
        bool loaded;
        if (UseLocalSource)
        {
            loaded = LoadLocalList(source);
        }
        else
        {
            loaded = LoadRemoteList(source);
        }
        LoadInstalledList(target);
        return loaded;
    }

    /// <summary>
    /// An entry needs updating when its version reaches MinimumVersion and the installed list
    /// either lacks its name or records a different version. Example: source 'a.dll,4' against
    /// installed 'a.dll,3' updates; 'a.dll,3' on both sides is skipped. A failed fetch or
    /// extraction makes the result false, but later entries are still processed.
    /// </summary>
    public bool UpdateOutdatedFiles(string source, string target)
    {
        bool updated = true;
        for (int j = 0; j < SourceFiles.Count; j++)
        {
            string text = string.Empty;
            string[] array = SourceFiles[j].Split(',');
            string fileName = array[0];
            string targetName = array[0];
            // Every entry needs at least two comma fields, because the version field is read
            // unconditionally.
            string version = array[1];
            string directory = string.Empty;
            // A third field such as 'sub\b.dll' puts the output in target + 'sub\' under the name
            // 'b.dll'. A path with no backslash, or whose only backslash comes first, leaves the
            // name and folder unchanged.
            if (array.Length > 2)
            {
                text = array[2];
                int num = text.LastIndexOf("\\");
                if (num > 0)
                {
                    targetName = text.Substring(num + 1);
                    directory = text.Substring(0, num);
                }
            }
            bool flag = false;
            if (ParseVersion(version) >= ParseVersion(MinimumVersion))
            {
                if (InstalledFiles.Count == 0)
                {
                    flag = true;
                }
                int i;
                for (i = 0; i < InstalledFiles.Count; i++)
                {
                    string[] installed = InstalledFiles[i].Split(',');
                    if (fileName != installed[0])
                    {
                        continue;
                    }
                    if (version == installed[1])
                    {
                        break;
                    }
                    flag = true;
                    break;
                }
                // Reaching the end of the list without a name match means the file is new to the
                // target.
                if (i >= InstalledFiles.Count)
                {
                    flag = true;
                }
            }
            if (flag)
            {
                // target must end with a backslash, because folder and file names are appended to
                // it directly.
                string targetDirectory = target;
                if (directory != string.Empty)
                {
                    targetDirectory = targetDirectory + directory + "\\";
                }
                // Entries whose download path or output path resolves outside target are skipped,
                // and the skip does not count as a failure.
                if (!IsUnderDirectory(target, targetDirectory + fileName) || !IsUnderDirectory(target, targetDirectory + targetName))
                {
                    Application.DoEvents();
                    continue;
                }
                // The fetched file keeps its source name, with .gz added for non-.lzma files, and
                // ExtractFile writes the target name next to it.
                if (CopyOrDownloadFile(fileName, targetDirectory + fileName))
                {
                    Application.DoEvents();
                    updated = ExtractFile(targetDirectory + fileName, targetDirectory + targetName) && updated;
                }
                else
                {
                    updated = false;
                }
            }
            Application.DoEvents();
        }
        return updated;
    }

    /// <summary>
    /// Resolves both paths to absolute form and compares the prefix case-insensitively. Appending
    /// the separator stops 'C:\app2' from matching root 'C:\app'. An empty root means the current
    /// directory.
    /// </summary>
    private static bool IsUnderDirectory(string root, string path)
    {
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            basePath += Path.DirectorySeparatorChar;
        }
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops one trailing backslash before splitting, so 'a\b\' gives the parts 'a' and 'b'.
    /// </summary>
    private string[] SplitPath(string path)
    {
        if (path.EndsWith("\\"))
        {
            path = path.Substring(0, path.Length - 1);
        }
        return path.Split('\\');
    }

    /// <summary>
    /// Creates root, then each non-empty segment of relativePath in nesting order, and returns the
    /// deepest path with a trailing backslash. root must end with a backslash. Example: root
    /// 'C:\t\' with 'a\b' gives 'C:\t\a\b\'. A single segment is created, but the returned path
    /// stays root.
    /// </summary>
    private string CreateDirectories(string root, string relativePath)
    {
        int num = 0;
        string text = root;
        Directory.CreateDirectory(text);
        string[] array = relativePath.Split('\\');
        if (array.Length < 2)
        {
            if (array[0] != string.Empty)
            {
                Directory.CreateDirectory(text + array[0]);
            }
        }
        else
        {
            for (num = 0; num < array.Length; num++)
            {
                if (array[num] != string.Empty)
                {
                    Directory.CreateDirectory(text + array[num]);
                    text = text + array[num] + "\\";
                }
            }
        }
        return text;
    }

    /// <summary>
    /// Any exception from the download becomes false.
    /// </summary>
    public bool DownloadFile(string url, string fileName)
    {
        try
        {
            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadFile(url, fileName);
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Makes up to five attempts, waiting one second and pumping UI messages between them. A .lzma
    /// file is fetched under its own name. Any other file is fetched as its .gz sibling and saved
    /// as destination plus '.gz'. Local paths join RootPath with a backslash; remote ones append
    /// the name directly, since RootPath already ends with '/'.
    /// </summary>
    public bool CopyOrDownloadFile(string fileName, string destination)
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (UseLocalSource)
                {
                    if (fileName.EndsWith(".lzma"))
                    {
                        File.Copy(RootPath + "\\" + fileName, destination, true);
                    }
                    else
                    {
                        File.Copy(RootPath + "\\" + fileName + ".gz", destination + ".gz", true);
                    }
                }
                else
                {
                    using (WebClient webClient = new WebClient())
                    {
                        if (fileName.EndsWith(".lzma"))
                        {
                            webClient.DownloadFile(RootPath + fileName, destination);
                        }
                        else
                        {
                            webClient.DownloadFile(RootPath + fileName + ".gz", destination + ".gz");
                        }
                    }
                }
                return true;
            }
            catch
            {
            }
            Thread.Sleep(1000);
            Application.DoEvents();
        }
        return false;
    }

    /// <summary>
    /// For .lzma files the output folder is the destination cut at '.lzma', for example
    /// 'C:\t\pack.lzma' becomes 'C:\t\pack'. Other files are decompressed from path + '.gz' in 1 KB
    /// chunks, with up to five attempts, and the .gz file is deleted after success.
    /// </summary>
    private bool ExtractFile(string path, string destination)
    {
        if (path.EndsWith(".lzma"))
        {
            int num = destination.IndexOf(".lzma");
            if (num > 0)
            {
                destination = destination.Substring(0, num);
            }
            return ExtractArchive(path, destination);
        }
        for (int i = 0; i < 5; i++)
        {
            try
            {
                byte[] array = new byte[1024];
                using (FileStream stream = new FileStream(path + ".gz", FileMode.Open, FileAccess.Read))
                {
                    using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        using (FileStream fileStream = new FileStream(destination, FileMode.Create))
                        {
                            int num2;
                            while ((num2 = gZipStream.Read(array, 0, array.Length)) > 0)
                            {
                                fileStream.Write(array, 0, num2);
                            }
                        }
                    }
                }
                DeleteFileIfExists(path + ".gz");
            }
            catch
            {
                Thread.Sleep(1000);
                Application.DoEvents();
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The decompressed stream holds 4 skipped bytes, then a length byte followed by that many
    /// bytes whose first four give the entry count. Each entry then has 4 skipped bytes, a
    /// length-prefixed 32-bit data size, a length-prefixed UTF-16 folder name, a length-prefixed
    /// UTF-16 file name, 4 more skipped bytes, and finally the data.
    /// </summary>
    private bool ExtractArchive(string path, string destination)
    {
        byte[] array = new byte[1024];
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress);
        if (!destination.EndsWith("\\"))
        {
            destination += "\\";
        }
        string text = Path.GetFileNameWithoutExtension(destination);
        if (text != string.Empty)
        {
            text += "\\";
        }
        if (text != string.Empty)
        {
            Directory.CreateDirectory(destination + text);
        }
        Directory.CreateDirectory(destination);
        using (stream)
        {
            using (gZipStream)
            {
                for (int i = 0; i < 4; i++)
                {
                    gZipStream.ReadByte();
                }
                int num = gZipStream.ReadByte();
                ReadBlock(gZipStream, array, num);
                int num2 = BitConverter.ToInt32(array, 0);
                int num3 = 0;
                do
                {
                    for (int i = 0; i < 4; i++)
                    {
                        gZipStream.ReadByte();
                    }
                    num = gZipStream.ReadByte();
                    array = new byte[1024];
                    ReadBlock(gZipStream, array, num);
                    int num4 = BitConverter.ToInt32(array, 0);
                    num = gZipStream.ReadByte();
                    array = new byte[num];
                    ReadBlock(gZipStream, array, num);
                    string text2 = Encoding.Unicode.GetString(array);
                    num = gZipStream.ReadByte();
                    array = new byte[num];
                    ReadBlock(gZipStream, array, num);
                    string name = Encoding.Unicode.GetString(array);
                    for (int i = 0; i < 4; i++)
                    {
                        gZipStream.ReadByte();
                    }
                    string entryPath = destination + text + text2 + "\\" + name;
                    // An entry whose folder or file path would leave the output folder is still
                    // read past, which keeps the stream aligned for the next entry, but it is not
                    // written.
                    bool inside = IsUnderDirectory(destination + text, destination + text + text2 + "\\") && IsUnderDirectory(destination + text, entryPath);
                    if (inside && text2 != string.Empty)
                    {
                        Directory.CreateDirectory(destination + text + text2);
                    }
                    byte[] array2 = new byte[num4];
                    ReadBlock(gZipStream, array2, num4);
                    if (inside)
                    {
                        FileStream fileStream2 = new FileStream(entryPath, FileMode.Create);
                        fileStream2.Write(array2, 0, num4);
                        fileStream2.Close();
                    }
                    num3++;
                }
                while (num3 < num2);
            }
        }
        // The archive is deleted only after every entry has been read.
        DeleteFileIfExists(path);
        return true;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until count bytes have
    /// arrived or the stream ends. At the end of the stream, the rest of the buffer keeps whatever
    /// it held before.
    /// </summary>
    private static void ReadBlock(Stream stream, byte[] buffer, int count)
    {
        int offset = 0;
        int read;
        while (offset < count && (read = stream.Read(buffer, offset, count - offset)) > 0)
        {
            offset += read;
        }
    }

    /// <summary>
    /// A missing file is ignored. The read-only flag is cleared first, because FileInfo.Delete
    /// fails on read-only files.
    /// </summary>
    public void DeleteFileIfExists(string path)
    {
        FileInfo fileInfo = new FileInfo(path);
        if (fileInfo.Exists)
        {
            if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fileInfo.Attributes = FileAttributes.Normal;
            }
            fileInfo.Delete();
        }
    }
}
