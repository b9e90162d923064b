/*
 * The scan operations of RasScanWorker: its signals, the start of the monitor on the caller
 * thread, the phonebook map, the handlers that turn the monitor's events into client callbacks
 * and the entry table, and the stop of a scan.
 */
namespace RasAgentSupport
{
  using System;
  using System.Collections.Generic;
  using System.Threading;

  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;
  using Fendavel.MInfraIS2.Info;
  using Fendavel.MInfraIS2.Resources;
  using Fendavel.MSystemHlp;
  using Fendavel.MSystemHlp.Ras;

  internal sealed partial class RasScanWorker
  {
    /// <summary>
    /// An AgentState as int, read and written under StateSynchTag.
    /// </summary>
    private int scanState = (int)AgentState.AS_NOT_RUNNING;

    /// <summary>
    /// Handle returned by RasConnEx.ConnectionNotification for WakeUpEvent. It can be null, so
    /// CloseRasScanner disposes it through ?. and then clears it, which makes a second stop do
    /// nothing.
    /// </summary>
    private IDisposable connectionNotification;

    /// <summary>
    /// Reads under the same StateSynchTag as SetScanState, so a thread calling this sees the value
    /// that the last StartRasScan, Abort or Cleanup wrote.
    /// </summary>
    public int GetScanState()
    {
      lock (this.StateSynchTag)
      {
        return this.scanState;
      }
    }

    /// <summary>
    /// This and the two getters below return null until Init has created the events.
    /// </summary>
    public AutoResetEvent GetAbortSignal()
    {
      return this.AbortEvent;
    }

    public AutoResetEvent GetRefreshSignal()
    {
      return this.RefreshSignal;
    }

    /// <summary>
    /// The connection signal is WakeUpEvent, the same event that StartRasScan hands to the
    /// connection notification.
    /// </summary>
    public AutoResetEvent GetConnectionSignal()
    {
      return this.WakeUpEvent;
    }

    public Dictionary<string, string> GetPhonebookSnapshot()
    {
      return this.Phonebooks;
    }

    /// <summary>
    /// Creates the three events unsignalled. Init must run before StartRasScan, which passes
    /// WakeUpEvent on. SignalRefresh and CloseRasScanner use ?. on these events, so calling them
    /// before Init sets nothing.
    /// </summary>
    internal AgentReturn Init()
    {
      this.WakeUpEvent = new AutoResetEvent(false);
      this.RefreshSignal = new AutoResetEvent(false);
      this.AbortEvent = new AutoResetEvent(false);
      return AgentReturn.PASS;
    }

    internal AgentReturn StartRasScan(
      AgentPrio prio,
      Dictionary<string, string> phonebookList,
      string[] customDllPathsTOSw,
      string customDllPathTOSwAD)
    {
      this.QueuePrio = prio;
      this.Phonebooks = phonebookList;
      this.customDllPathsToSw = customDllPathsTOSw;
      this.customDllPathToSwAD = customDllPathTOSwAD;
      // The state is set before the monitor thread exists, so GetScanState already reads
      // AS_RUNNING when MonitorRas starts.
      this.SetScanState(AgentState.AS_RUNNING);

      // The handlers are attached before the thread starts, so events from the first pass already
      // reach them.
      this.rasScanner = new RasEventSource(this);
      this.rasScanner.ErrorOccurred += this.OnRasError;
      this.rasScanner.EntriesReceived += this.OnEntriesReceived;
      this.rasScanner.ConnectionsReceived += this.OnConnectionsReceived;
      this.connectionNotification = RasConnEx.ConnectionNotification(this.WakeUpEvent);

      // Background thread, so a monitor that outlives the Join in RasCallerHandlerCleanup does not
      // keep the process alive.
      this.rasCallerThread = new Thread(this.rasScanner.MonitorRas) { IsBackground = true };
      this.rasCallerThread.Start();
      return AgentReturn.PASS;
    }

    /// <summary>
    /// Replaces the whole map without taking StartPhonebookSynchTag, then wakes the monitor.
    /// </summary>
    internal AgentReturn SetPhonebookList(Dictionary<string, string> phonebookList)
    {
      this.Phonebooks = phonebookList;
      return this.SignalRefresh();
    }

    internal AgentReturn AddPhonebook(string user, string phonebook)
    {
      lock (this.StartPhonebookSynchTag)
      {
        // A user is a key, so a second phonebook for the same user replaces the first. Example:
        // AddPhonebook("u2", p2) on {u1:p1} gives {u1:p1, u2:p2}. Starting from null gives
        // {u2:p2}.
        Dictionary<string, string> map = this.Phonebooks ?? new Dictionary<string, string>();
        map[user] = phonebook;
        this.Phonebooks = map;
      }

      // The signal is sent outside the lock, and the method returns PASS in every case.
      return this.SignalRefresh();
    }

    /// <summary>
    /// Removes the pair of user and phonebook; CO_E_NORMAL when the map does not hold it.
    /// </summary>
    internal AgentReturn RemovePhonebook(string user, string phonebook)
    {
      lock (this.StartPhonebookSynchTag)
      {
        Dictionary<string, string> map = this.Phonebooks;
        string known;
        // Both parts must match. On {u1:p1}, ("u1", p2) and ("u3", p1) are both refused. A refusal
        // signals no refresh.
        if (map == null || !map.TryGetValue(user, out known) || known != phonebook)
        {
          return AgentReturn.CO_E_NORMAL;
        }

        map.Remove(user);
        this.Phonebooks = map;
      }

      return this.SignalRefresh();
    }

    internal void ForceRefresh(string rasEntryName)
    {
      // The entry name only goes into the trace. The refresh itself covers every phonebook.
      this.TraceOut(string.Format(AgentTexts.ForceRefresh, rasEntryName));
      this.SignalRefresh();
    }

    internal void ChangePrio(AgentPrio prio)
    {
      this.QueuePrio = prio;
      // Reported at once and not through Report, so an exception from the client callback reaches
      // the caller of ChangePrio.
      this.sessionCallback.PrioChanged(new PrioChange { actPrio = prio });
    }

    internal Footprint GetFootprintTable(int label)
    {
      // Gives the keys of whatever OnEntriesReceived last stored under that label.
      return this.databaseWorker.GetFootprintTable(label);
    }

    internal AgentReturn Pause()
    {
      // This agent does not suspend; its capabilities say so.
      return AgentReturn.CO_E_NORMAL;
    }

    /// <summary>
    /// Always refused, since Pause never leaves a paused state to resume from.
    /// </summary>
    internal AgentReturn Resume()
    {
      return AgentReturn.CO_E_NORMAL;
    }

    internal AgentReturn Abort()
    {
      return this.StopScan(AgentState.AS_ABORTED);
    }

    /// <summary>
    /// The map is cleared first. StopScan tolerates an earlier Abort because every step in it
    /// checks for null.
    /// </summary>
    internal AgentReturn Cleanup()
    {
      this.Phonebooks = null;
      return this.StopScan(AgentState.AS_NOT_RUNNING);
    }

    internal StateChange GetAlive(StateChange data)
    {
      // Returns the state passed in, unchanged.
      return data;
    }

    private AgentReturn SignalRefresh()
    {
      this.RefreshSignal?.Set();
      return AgentReturn.PASS;
    }

    private void SetScanState(AgentState state)
    {
      lock (this.StateSynchTag)
      {
        this.scanState = (int)state;
      }
    }

    /// <summary>
    /// The order matters. The state is set first, then the monitor is signalled and its handlers
    /// detached, then the thread is joined. Because detaching comes before the wait, events the
    /// monitor raises while it ends no longer reach the client.
    /// </summary>
    private AgentReturn StopScan(AgentState state)
    {
      this.SetScanState(state);
      this.CloseRasScanner();
      this.RasCallerHandlerCleanup();
      return AgentReturn.PASS;
    }

    /// <summary>
    /// Signals the monitor to end and detaches from it and from the connection notification.
    /// </summary>
    private void CloseRasScanner()
    {
      // AbortEvent is auto-reset, so it stays set until one waiter takes it, even if the monitor
      // is not waiting yet.
      this.AbortEvent?.Set();
      this.connectionNotification?.Dispose();
      this.connectionNotification = null;

      if (this.rasScanner != null)
      {
        this.rasScanner.ErrorOccurred -= this.OnRasError;
        this.rasScanner.EntriesReceived -= this.OnEntriesReceived;
        this.rasScanner.ConnectionsReceived -= this.OnConnectionsReceived;
        this.rasScanner = null;
      }
    }

    /// <summary>
    /// Waits for the caller thread at most the agent's abort timeout.
    /// </summary>
    private void RasCallerHandlerCleanup()
    {
      // The field is taken and cleared first, so a second StopScan finds null and does not join
      // again.
      Thread thread = this.rasCallerThread;
      this.rasCallerThread = null;

      if (thread != null)
      {
        // The timeout is whatever SetAbortTimeout stored. With 0, Join returns at once. With -1
        // (Timeout.Infinite), it waits until the thread ends. The traced bool is false when the
        // thread still runs.
        bool ended = thread.Join(this.callingAgent.GetAbortTimeout());
        this.TraceOut(string.Format(AgentTexts.CallerThreadEnded, ended));
      }
    }

    private void OnEntriesReceived(object sender, RasEventSource.RasEntryEventArgs args)
    {
      // Copies each RasEntryEx field by field, keeping the order of args.Entries.
      CMIOB_RASEntry[] entryList = Array.ConvertAll(args.Entries, entry => new CMIOB_RASEntry
      {
        id = entry.EntryId,
        name = entry.Name,
        phonebook = entry.Phonebook,
        phoneNumber = entry.PhoneNumber,
        device = entry.Device,
        customDialDll = entry.CustomDialDll
      });

      var rows = new Dictionary<string, object>();
      foreach (CMIOB_RASEntry entry in entryList)
      {
        // Rows are keyed by the id's string. Two entries with the same Guid (for example
        // Guid.Empty when no Guid line parsed) collapse into one row, while the list sent to the
        // client keeps both.
        rows[entry.id.ToString()] = entry;
      }

      // The table is stored before the client hears of it, so a GetFootprintTable made after the
      // list arrives already sees these keys.
      this.databaseWorker.StoreTable(CMIOB_RASEntry.TableLabel, rows);
      this.Report(() => this.sessionCallback.EntryListReceived(entryList));
    }

    private void OnConnectionsReceived(object sender, RasEventSource.RasConnectionEventArgs args)
    {
      foreach (RasConnEx conn in args.Connections)
      {
        var connection = new CMIOB_Connection { entryName = conn.EntryName, state = conn.State };
        // Each connection is reported on its own, so one failing callback does not stop the
        // others.
        this.Report(() => this.sessionCallback.ConnectionStateReceived(connection));
      }
    }

    private void OnRasError(object sender, RasEventSource.RasErrorEventArgs args)
    {
      this.Report(() => this.sessionCallback.SignalDebugOut(
        string.Format(AgentTexts.RasError, args.Error.Code, args.Error.Message)));
    }

    /// <summary>
    /// Calls the client callbacks; a failing client is traced and does not end the caller thread.
    /// </summary>
    private void Report(Action call)
    {
      try
      {
        call();
      }
      catch (Exception ex)
      {
        // Only the message is traced; the call is not retried.
        this.TraceOut(string.Format(AgentTexts.CallbackFailed, ex.Message));
      }
    }

    /// <summary>
    /// Without the DEBUGOUT symbol, every call to TraceOut is removed, including the string.Format
    /// that builds its argument.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGOUT")]
    private void TraceOut(string str)
    {
      // The bracketed logFragment tells sessions apart. The tests cut a line up to its ']' to find
      // later lines of the same session.
      OutputHelper.WriteLine("RSW: [" + this.logFragment + "]: " + str);
    }
  }
}
