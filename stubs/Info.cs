/*
 * Stand-in for the maker's agent framework: the information objects sent to clients, the
 * footprint of a table, and an in-memory store of tables by label.
 */
namespace Fendavel.MInfraIS2.Info
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;

  [DataContract]
  public sealed class CMIOB_RASEntry
  {
    /// <summary>
    /// Label of the table of RAS entries.
    /// </summary>
    public const int TableLabel = 1;

    [DataMember]
    public Guid id;

    [DataMember]
    public string name;

    [DataMember]
    public string phonebook;

    [DataMember]
    public string phoneNumber;

    [DataMember]
    public string device;

    [DataMember]
    public string customDialDll;
  }

  [DataContract]
  public sealed class CMIOB_Connection
  {
    [DataMember]
    public string entryName;

    [DataMember]
    public string state;
  }

  [DataContract]
  public sealed class Footprint
  {
    [DataMember]
    public int label;

    [DataMember]
    public string[] keys;
  }

  public interface IManagMIOBDatabase
  {
    void StoreTable(int label, IDictionary<string, object> rows);

    Footprint GetFootprintTable(int label);
  }

  public class DBCMIOBWorker : IManagMIOBDatabase
  {
    private readonly Dictionary<int, Dictionary<string, object>> tables =
      new Dictionary<int, Dictionary<string, object>>();

    public void StoreTable(int label, IDictionary<string, object> rows)
    {
      lock (this.tables)
      {
        this.tables[label] = new Dictionary<string, object>(rows);
      }
    }

    /// <summary>
    /// The keys of the table's rows; none for an unknown label.
    /// </summary>
    public Footprint GetFootprintTable(int label)
    {
      lock (this.tables)
      {
        Dictionary<string, object> rows;
        this.tables.TryGetValue(label, out rows);
        return new Footprint { label = label, keys = rows == null ? new string[0] : rows.Keys.ToArray() };
      }
    }
  }
}
