/*
 * Stand-in for Windows' RAS service, which this machine lacks. Entries are read from phonebook
 * files (INI sections as Windows writes them), active connections from the file named by the
 * environment variable RAS_CONNECTIONS (one "entry name=state" a line), whose changes set the
 * connection notification's event.
 */
namespace Fendavel.MSystemHlp.Ras
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Threading;

  public sealed class RasError
  {
    public readonly int Code;
    public readonly string Message;

    public RasError(int code, string message)
    {
      this.Code = code;
      this.Message = message;
    }
  }

  public sealed class RasEntryEx
  {
    public Guid EntryId;
    public string Name;
    public string Phonebook;
    public string PhoneNumber;
    public string Device;
    public string CustomDialDll;

    /// <summary>
    /// Adds the entries of one phonebook to the list.
    /// </summary>
    /// <returns>Null, or the error when the phonebook cannot be opened.</returns>
    public static RasError GetEntries(string phonebook, List<RasEntryEx> entries)
    {
      string[] lines;
      try
      {
        lines = File.ReadAllLines(phonebook);
      }
      catch (Exception)
      {
        return new RasError(621, "cannot open phonebook " + phonebook);
      }

      RasEntryEx entry = null;
      foreach (string line in lines.Select(l => l.Trim()))
      {
        int split = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]"))
        {
          entry = new RasEntryEx { Name = line.Substring(1, line.Length - 2), Phonebook = phonebook };
          entries.Add(entry);
        }
        else if (entry != null && split > 0)
        {
          string value = line.Substring(split + 1).Trim();
          switch (line.Substring(0, split).Trim())
          {
            case "Guid":
              Guid.TryParse(value, out entry.EntryId);
              break;
            case "PhoneNumber":
              entry.PhoneNumber = value;
              break;
            case "Device":
              entry.Device = value;
              break;
            case "CustomDialDll":
              entry.CustomDialDll = value;
              break;
          }
        }
      }

      return null;
    }
  }

  public sealed class RasConnEx
  {
    public string EntryName;
    public string State;

    private static string ConnectionsFile
    {
      get { return Environment.GetEnvironmentVariable("RAS_CONNECTIONS"); }
    }

    /// <summary>
    /// The active connections; none when RAS_CONNECTIONS is unset or its file missing.
    /// </summary>
    public static RasConnEx[] GetConnections()
    {
      string file = ConnectionsFile;
      if (string.IsNullOrEmpty(file) || !File.Exists(file))
      {
        return new RasConnEx[0];
      }

      return File.ReadAllLines(file)
        .Select(line => line.Split(new[] { '=' }, 2))
        .Where(pair => pair.Length == 2)
        .Select(pair => new RasConnEx { EntryName = pair[0].Trim(), State = pair[1].Trim() })
        .ToArray();
    }

    /// <summary>
    /// Sets the signal whenever the connections change, until the result is disposed.
    /// </summary>
    /// <returns>Null when RAS_CONNECTIONS is unset.</returns>
    public static IDisposable ConnectionNotification(AutoResetEvent signal)
    {
      string file = ConnectionsFile;
      if (string.IsNullOrEmpty(file))
      {
        return null;
      }

      file = Path.GetFullPath(file);
      var watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
      FileSystemEventHandler changed = (sender, e) => signal.Set();
      watcher.Changed += changed;
      watcher.Created += changed;
      watcher.Deleted += changed;
      watcher.Renamed += (sender, e) => signal.Set();
      watcher.EnableRaisingEvents = true;
      return watcher;
    }
  }
}
