/*
 * The jobs of the RAS agent, each over WCF against a ServiceHost of AgentRasIF on loopback, with
 * phonebooks and the RAS_CONNECTIONS file written into a temporary folder.
 */
namespace AgentRas.Tests
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.ServiceModel;
  using System.Threading;

  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;
  using Fendavel.MInfraIS2.Info;

  using MInfraIS2Agents;

  using Xunit;

  /// <summary>
  /// xUnit creates a new instance for each test, so each test gets its own folder, port, host and
  /// channel, and Dispose tears them down.
  /// </summary>
  public sealed class AgentRasTests : IDisposable
  {
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string connections;
    private readonly string phonebook1;
    private readonly string phonebook2;
    private readonly ServiceHost host = new ServiceHost(typeof(AgentRasIF));
    private readonly Recorder callback = new Recorder();
    private readonly Lines traces = new Lines();
    private readonly DuplexChannelFactory<IAgentRas> factory;
    private readonly IAgentRas agent;
    /// <summary>
    /// Maps a phonebook path to its entries in Describe's format, in file order.
    /// </summary>
    private readonly Dictionary<string, string[]> written = new Dictionary<string, string[]>();

    public AgentRasTests()
    {
      Directory.CreateDirectory(this.folder);
      this.phonebook1 = this.WritePhonebook("one.pbk", "Office", "Home");
      this.phonebook2 = this.WritePhonebook("two.pbk", "Lab", "Depot");
      this.connections = Path.Combine(this.folder, "connections");
      // The only active connection at the start of each scan.
      File.WriteAllText(this.connections, "Office=Connected\n");
      // RAS_CONNECTIONS is read process-wide, so it must point at this instance's file before any
      // scan starts.
      Environment.SetEnvironmentVariable("RAS_CONNECTIONS", this.connections);
      // The host runs in this process, so the service's Trace output lands in this listener.
      Trace.Listeners.Add(this.traces);

      // Port 0 lets the system pick a free port. The listener is stopped so that the host can take
      // that port.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      string address = "net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/AgentRas";
      listener.Stop();

      var binding = new NetTcpBinding(SecurityMode.None);
      this.host.AddServiceEndpoint(typeof(IAgentRas), binding, address);
      this.host.Open();
      // The Recorder receives the service's callbacks. The binding matches the host's, with no
      // security.
      this.factory = new DuplexChannelFactory<IAgentRas>(new InstanceContext(this.callback), binding, address);
      this.agent = this.factory.CreateChannel();
    }

    /// <summary>
    /// Abort rather than Close, so a faulted channel does not throw during teardown. Removing the
    /// listener keeps later tests from writing into this instance's queue.
    /// </summary>
    public void Dispose()
    {
      ((IClientChannel)this.agent).Abort();
      this.factory.Abort();
      this.host.Abort();
      Trace.Listeners.Remove(this.traces);
      Directory.Delete(this.folder, true);
    }

    [Fact]
    public void InitRegistersTheCallback()
    {
      Assert.Equal(AgentReturn.PASS, this.agent.Init());
      // Its PrioChange also reaches the recorder and is passed over by Next<StateChange>.
      this.agent.ChangePrio(new AgentPrio(3));
      Assert.Equal(AgentState.AS_INITIALIZED, this.agent.GetAlive(true).actState);
      Assert.Equal(AgentState.AS_INITIALIZED, this.callback.Next<StateChange>().actState);

      // Registered once, however many calls register it.
      Assert.Null(this.callback.Next<StateChange>(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void StartRasScanSendsEveryEntryAndConnection()
    {
      // Users u1 and u2. The expected list is phonebook1's entries and then phonebook2's, each in
      // file order.
      this.Start(this.phonebook1, this.phonebook2);

      CMIOB_RASEntry[] list = this.callback.Next<CMIOB_RASEntry[]>();
      Assert.Equal(this.EntriesOf(this.phonebook1, this.phonebook2), list.Select(Describe));
      // The single line written in the constructor, Office=Connected.
      CMIOB_Connection connection = this.callback.Next<CMIOB_Connection>();
      Assert.Equal("Office", connection.entryName);
      Assert.Equal("Connected", connection.state);
    }

    [Fact]
    public void PhonebookChangesSendANewList()
    {
      this.Start(this.phonebook1);
      Assert.Equal(2, this.callback.Next<CMIOB_RASEntry[]>().Length);

      Assert.Equal(AgentReturn.PASS, this.agent.AddPhonebook("u2", this.phonebook2));
      // The predicate passes over lists sent before the change took effect. Two phonebooks of two
      // entries each give 4.
      Assert.Equal(4, this.callback.Next<CMIOB_RASEntry[]>(list => list.Length == 4).Length);
      Assert.Equal(AgentReturn.PASS, this.agent.RemovePhonebook("u1", this.phonebook1));
      Assert.Equal(this.EntriesOf(this.phonebook2), this.callback.Next<CMIOB_RASEntry[]>(list => list.Length == 2).Select(Describe));
      this.agent.SetPhonebookList(new Dictionary<string, string> { { "u3", this.phonebook1 } });
      // phonebook2 starts with Lab, so a first entry of Office marks the list sent after the
      // replacement.
      Assert.Equal(this.EntriesOf(this.phonebook1), this.callback.Next<CMIOB_RASEntry[]>(list => list[0].name == "Office").Select(Describe));
    }

    [Fact]
    public void ForceRefreshSendsEntriesAndConnectionsAgain()
    {
      this.Start(this.phonebook1);
      // The first connection report is taken first, so the one read below comes from the refresh.
      this.callback.Next<CMIOB_Connection>();
      // A section with no keys becomes an entry with only a name and phonebook. Its id stays
      // Guid.Empty.
      File.WriteAllText(this.phonebook1, File.ReadAllText(this.phonebook1) + "[Spare]\n");

      this.agent.ForceRefresh("Spare");
      Assert.Equal("Spare", this.callback.Next<CMIOB_RASEntry[]>().Last().name);
      Assert.Equal("Office", this.callback.Next<CMIOB_Connection>().entryName);
    }

    [Fact]
    public void ChangePrioReachesTheClient()
    {
      // Works without Init or StartRasScan.
      this.agent.ChangePrio(new AgentPrio(7));
      Assert.Equal(7, this.callback.Next<PrioChange>().actPrio.prio);
    }

    [Fact]
    public void FootprintHoldsTheKeysOfTheLastList()
    {
      this.Start(this.phonebook1, this.phonebook2);
      CMIOB_RASEntry[] list = this.callback.Next<CMIOB_RASEntry[]>();

      Footprint footprint = this.agent.GetFootprintTable(CMIOB_RASEntry.TableLabel);
      // The written ids are all distinct, so no rows collapse and the key count equals the list
      // length.
      Assert.Equal(list.Select(entry => entry.id.ToString()), footprint.keys);
    }

    [Fact]
    public void PauseAndResumeAreRefused()
    {
      this.Start(this.phonebook1);

      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.Pause());
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.Resume());
      // The refused Pause leaves the scan running.
      Assert.Equal(AgentState.AS_RUNNING, this.agent.GetAlive(false).actState);
      Assert.Equal(CapabilitiesFlags.XXXV1_AGENT_DOES_NOT_SUPPORT_SUSPEND, this.agent.GetCapabilities());
    }

    [Fact]
    public void AbortEndsTheScan()
    {
      this.Start(this.phonebook1);
      this.callback.Next<CMIOB_Connection>();

      Assert.Equal(AgentReturn.PASS, this.agent.Abort());
      // The pause lets callbacks already on the way arrive, and the loop below drains them without
      // waiting.
      Thread.Sleep(500);
      while (this.callback.Next<object>(TimeSpan.Zero) != null)
      {
      }

      this.agent.ForceRefresh("Office");
      File.WriteAllText(this.connections, "Home=Connected\n");
      // After Abort, neither a forced refresh nor a change to the connections file may produce any
      // callback.
      Assert.Null(this.callback.Next<object>(TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void CleanupReturnsToNotRunning()
    {
      this.Start(this.phonebook1);
      this.agent.Abort();

      // Cleanup accepts AS_ABORTED, so Abort followed by Cleanup passes.
      Assert.Equal(AgentReturn.PASS, this.agent.Cleanup());
      Assert.Equal(AgentState.AS_NOT_RUNNING, this.agent.GetAlive(true).actState);
      Assert.Equal(AgentState.AS_NOT_RUNNING, this.callback.Next<StateChange>().actState);
    }

    [Fact]
    public void EndOfSessionEndsTheCallerThread()
    {
      this.Start(this.phonebook1);
      // The folder path is unique to this instance, so the trace line found belongs to this test's
      // session.
      this.agent.ForceRefresh(this.folder);
      string line = this.traces.Find("refresh forced for " + this.folder);
      // Keeps "RSW: [fragment]", the prefix of every trace of this session.
      string session = line.Substring(0, line.IndexOf(']') + 1);

      try
      {
        // Mono's client waits for a close reply that never comes; the service ends the session at once.
        ((IClientChannel)this.agent).Close(TimeSpan.FromSeconds(1));
      }
      catch (TimeoutException)
      {
      }

      // True means the caller thread ended within the abort timeout after the session closed.
      Assert.NotNull(this.traces.Find(session + ": caller thread ended: True"));
    }

    [Fact]
    public void RulesAndErrorPaths()
    {
      var phonebooks = new Dictionary<string, string> { { "u1", this.phonebook1 }, { "u2", Path.Combine(this.folder, "missing.pbk") } };
      // Before Init, the start, Abort and Cleanup are all refused; afterwards Init passes once and
      // is then refused.
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.StartRasScan(new AgentPrio(1), phonebooks, new string[0], string.Empty));
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.Abort());
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.Cleanup());
      Assert.Equal(AgentReturn.PASS, this.agent.Init());
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.Init());

      // A missing phonebook beside a good one: its error is traced, the good one's entries go out.
      Assert.Equal(AgentReturn.PASS, this.agent.StartRasScan(new AgentPrio(1), phonebooks, new string[0], string.Empty));
      Assert.Equal(this.EntriesOf(this.phonebook1), this.callback.Next<CMIOB_RASEntry[]>().Select(Describe));
      Assert.NotNull(this.traces.Find("RAS error 621: cannot open phonebook " + phonebooks["u2"]));
      // Cleanup while running gives XXX_EBUSY rather than CO_E_NORMAL.
      Assert.Equal(AgentReturn.XXX_EBUSY, this.agent.Cleanup());
      // A known user with the wrong phonebook, and next an unknown user: neither matches the pair,
      // so both are refused.
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.RemovePhonebook("u1", this.phonebook2));
      Assert.Equal(AgentReturn.CO_E_NORMAL, this.agent.RemovePhonebook("u3", this.phonebook1));

      // Sooner than the monitor's first 10 s time-out: the change itself wakes it.
      File.WriteAllText(this.connections, "Home=Disconnected\n");
      // Picks the Home report among connection reports sent again.
      Assert.Equal("Disconnected", this.callback.Next<CMIOB_Connection>(TimeSpan.FromSeconds(5), connection => connection.entryName == "Home").state);
    }

    private static string Describe(CMIOB_RASEntry entry)
    {
      // Joining uses the Guid's default format with hyphens. WritePhonebook builds its expected
      // strings the same way, although the file holds the N format.
      return string.Join("|", entry.id, entry.name, entry.phonebook, entry.phoneNumber, entry.device, entry.customDialDll);
    }

    private void Start(params string[] phonebooks)
    {
      Assert.Equal(AgentReturn.PASS, this.agent.Init());
      // Users are numbered by position. Start(p1, p2) gives {u1:p1, u2:p2}, which is why the tests
      // add "u2" and remove "u1".
      var map = phonebooks.Select((path, index) => new { path, user = "u" + (index + 1) }).ToDictionary(pair => pair.user, pair => pair.path);
      Assert.Equal(AgentReturn.PASS, this.agent.StartRasScan(new AgentPrio(2), map, new[] { "a.dll" }, "ad.dll"));
    }

    /// <summary>
    /// Writes a phonebook with new ids and keeps each entry as the client should see it.
    /// </summary>
    private string WritePhonebook(string name, params string[] entries)
    {
      string path = Path.Combine(this.folder, name);
      Guid[] ids = entries.Select(entry => Guid.NewGuid()).ToArray();
      // The i-th entry gets phone number 5550 + i. For example, Office in one.pbk gets 5550,
      // "modem Office" and "dialOffice.dll". The Encoding key matches no case in the parser and is
      // ignored.
      File.WriteAllLines(path, entries.Select((entry, i) => string.Format(
        "[{0}]\nGuid={1:N}\nPhoneNumber={2}\nDevice=modem {0}\nCustomDialDll=dial{0}.dll\nEncoding=1",
        entry, ids[i], 5550 + i)));
      this.written[path] = entries.Select((entry, i) => string.Join(
        "|", ids[i], entry, path, 5550 + i, "modem " + entry, "dial" + entry + ".dll")).ToArray();
      return path;
    }

    private IEnumerable<string> EntriesOf(params string[] phonebooks)
    {
      return phonebooks.SelectMany(path => this.written[path]);
    }
  }

  /// <summary>
  /// The client's callback: keeps what arrives in order.
  /// </summary>
  [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public sealed class Recorder : IAgentRasCallback
  {
    /// <summary>
    /// A BlockingCollection is first-in first-out by default, so callbacks are read back in arrival
    /// order.
    /// </summary>
    private readonly BlockingCollection<object> received = new BlockingCollection<object>();

    public void StateChanged(StateChange data)
    {
      this.received.Add(data);
    }

    public void PrioChanged(PrioChange data)
    {
      this.received.Add(data);
    }

    /// <summary>
    /// Not recorded, so IsAlive never shows up in Next.
    /// </summary>
    public void IsAlive()
    {
    }

    public void SignalDebugOut(string str)
    {
      this.received.Add(str);
    }

    public void EntryListReceived(CMIOB_RASEntry[] entryList)
    {
      this.received.Add(entryList);
    }

    public void ConnectionStateReceived(CMIOB_Connection connection)
    {
      this.received.Add(connection);
    }

    /// <summary>
    /// The next callback of type T that matches, passing over others; null after 10 s.
    /// </summary>
    public T Next<T>(Func<T, bool> match = null) where T : class
    {
      return this.Next(TimeSpan.FromSeconds(10), match);
    }

    /// <summary>
    /// The timeout restarts for each item taken, so passing over many items can wait longer than
    /// the timeout in all. Items passed over are removed and lost to later calls.
    /// </summary>
    public T Next<T>(TimeSpan timeout, Func<T, bool> match = null) where T : class
    {
      object item;
      while (this.received.TryTake(out item, timeout))
      {
        if (item is T found && (match == null || match(found)))
        {
          return found;
        }
      }

      return null;
    }
  }

  /// <summary>
  /// Keeps the trace lines of the service.
  /// </summary>
  public sealed class Lines : TraceListener
  {
    private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

    /// <summary>
    /// Each fragment is its own entry, so a message written in pieces does not match as one line.
    /// </summary>
    public override void Write(string message)
    {
      this.lines.Enqueue(message);
    }

    public override void WriteLine(string message)
    {
      this.lines.Enqueue(message);
    }

    /// <summary>
    /// The first line that holds the text; null after 10 s.
    /// </summary>
    public string Find(string text)
    {
      string found = null;
      // Polls for up to 10000 ms. Lines are never removed, so a line written before the call also
      // matches.
      SpinWait.SpinUntil(() => (found = this.lines.FirstOrDefault(line => line.Contains(text))) != null, 10000);
      return found;
    }
  }
}
