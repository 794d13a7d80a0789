// Stand-in for the game's file helpers (FileHelpers, FileReader) and its synced lists (SyncedList),
// such as adminlist.txt and bannedlist.txt. The cloud file source is the folder FileHelpers.CloudFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
    public enum FileHelperType { Stream }
    public enum CopyFileEnding { SameFileEnding }

    public sealed class FileLocation
    {
        public FileSource m_fileSource;
        public string m_path;
        public FileLocation(FileSource fileSource, string path) { m_fileSource = fileSource; m_path = path; }
    }

    public static string CloudFolder = "cloud";

    internal static string Resolve(string path, FileSource source) { return source == FileSource.Cloud ? Path.Combine(CloudFolder, path) : path; }

    public static void Delete(string path, FileSource source) { File.Delete(Resolve(path, source)); }

    public static bool Copy(string sourcePath, FileSource source, string destinationPath, CopyFileEnding ending, FileSource destinationSource)
    {
        try
        {
            string to = Resolve(destinationPath, destinationSource);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to)));
            File.Copy(Resolve(sourcePath, source), to, true);
            return true;
        }
        catch (IOException) { return false; }
    }
}

public sealed class FileReader : IDisposable
{
    public readonly StreamReader m_stream;
    public FileReader(string path, FileHelpers.FileSource source, FileHelpers.FileHelperType type) { m_stream = new StreamReader(FileHelpers.Resolve(path, source), Encoding.UTF8); }
    public void Dispose() { m_stream.Dispose(); }
}

// A list kept in a file: lines that start with "//" are comments, every other line an entry.
public sealed class SyncedList
{
    FileHelpers.FileLocation m_fileLocation;
    List<string> m_list = new List<string>();
    List<string> m_comments = new List<string>();
    DateTime m_lastLoadDate;

    public SyncedList(FileHelpers.FileLocation fileLocation, string comment)
    {
        m_fileLocation = fileLocation;
        string path = FileHelpers.Resolve(fileLocation.m_path, fileLocation.m_fileSource);
        if (!File.Exists(path)) { m_comments.Add("// " + comment); Save(); return; }
        foreach (string line in File.ReadAllLines(path))
            if (line.Length > 0) (line.StartsWith("//", StringComparison.Ordinal) ? m_comments : m_list).Add(line);
        m_lastLoadDate = File.GetLastWriteTimeUtc(path);
    }

    public bool Contains(string entry) { return m_list.Contains(entry); }

    public void Save()
    {
        string path = FileHelpers.Resolve(m_fileLocation.m_path, m_fileLocation.m_fileSource);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        StringBuilder text = new StringBuilder();
        foreach (string line in m_comments) text.Append(line).Append('\n');
        foreach (string line in m_list) text.Append(line).Append('\n');
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        m_lastLoadDate = File.GetLastWriteTimeUtc(path);
    }
}
