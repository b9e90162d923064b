/*
 * Publishes RAS error, entry-list and connection-state notifications for a scan host, each carried
 * in its own EventArgs class. Subscribers attach through three custom event accessors. These
 * update the backing delegates with a lock-free compare-and-swap loop, so adds and removes from
 * several threads never lose a handler. The scan host passed to the constructor is the source it
 * queries for scan state, signals and phonebooks.
 */
namespace RasAgentSupport
{
  using System;
  using System.Collections.Generic;
  using System.Threading;

  using Fendavel.MInfraIS2;
  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;
  using Fendavel.MSystemHlp;
  using Fendavel.MSystemHlp.Ras;
  using Fendavel.MInfraIS2.Resources;

  /// <summary>
  /// Raises RAS error, entry and connection events for a scan host.
  /// </summary>
  internal sealed class RasEventSource
  {
    #region private data

    /// <summary>
    /// Event handle to take up the updates quickly.
    /// </summary>
    private AutoResetEvent updateHandle;

    /// <summary>
    /// All event handles to be reset after receiving a message
    /// to allow for one call per event package.
    /// </summary>
    private AutoResetEvent[] wantNewData;

    /// <summary>
    /// Failure handler.
    /// </summary>
    private GenericEventHandler<RasErrorEventArgs> fail;

    /// <summary>
    /// Entry handler.
    /// </summary>
    private GenericEventHandler<RasEntryEventArgs> entry;

    /// <summary>
    /// Connection handler.
    /// </summary>
    private GenericEventHandler<RasConnectionEventArgs> connection;

    /// <summary>
    /// Table of monitor wake up phases.
    /// </summary>
    private int[] delay = new int[] { 0, 10000, 14000, 20000, 26000, 400000 };

    /// <summary>
    /// Set once in the constructor; no handlers are attached at that point.
    /// </summary>
    private IScanHost agentSession;

    #endregion private data

    internal RasEventSource(IScanHost parent) 
    {
      this.agentSession = parent;
    }

    /// <summary>
    /// The monitor, run by the caller thread: raises the entries of every phonebook at the start
    /// and on a refresh, and the connections after every wake-up, until abort or the scan stops.
    /// </summary>
    internal void MonitorRas()
    {
      // In RasScannerMsg order, so the index that WaitAny returns is the message.
      this.wantNewData = new AutoResetEvent[]
      {
        this.agentSession.GetAbortSignal(),
        this.agentSession.GetConnectionSignal(),
        this.agentSession.GetRefreshSignal()
      };

      this.ReadEntries();
      int phase = 0;

      while (true)
      {
        int index = WaitHandle.WaitAny(this.wantNewData, this.delay[phase]);
        RasScannerMsg msg = index == WaitHandle.WaitTimeout ? RasScannerMsg.NoMsg : (RasScannerMsg)index;

        if (msg == RasScannerMsg.Abort ||
          this.agentSession.GetScanState() != (int)AgentState.AS_RUNNING)
        {
          return;
        }

        // Each time-out steps to a longer delay; a message goes back to the first.
        phase = msg == RasScannerMsg.NoMsg ? Math.Min(phase + 1, this.delay.Length - 1) : 0;

        if (msg == RasScannerMsg.ForceRefresh)
        {
          this.ReadEntries();
        }

        this.connection?.Invoke(this, new RasConnectionEventArgs(RasConnEx.GetConnections()));
      }
    }

    /// <summary>
    /// Raises one entry list of all phonebooks; an unreadable one raises an error instead.
    /// </summary>
    private void ReadEntries()
    {
      var entries = new List<RasEntryEx>();
      Dictionary<string, string> phonebooks = this.agentSession.GetPhonebookSnapshot();

      foreach (string phonebook in (IEnumerable<string>)phonebooks?.Values ?? new string[0])
      {
        RasError error = RasEntryEx.GetEntries(phonebook, entries);
        if (error != null)
        {
          this.fail?.Invoke(this, new RasErrorEventArgs(error));
        }
      }

      this.entry?.Invoke(this, new RasEntryEventArgs(entries.ToArray()));
    }

    #region helpers

    /// <summary>
    /// Raised when a RAS error occurs.
    /// </summary>
    internal event GenericEventHandler<RasErrorEventArgs> ErrorOccurred
    {
      add
      {
        // Reads the current delegate, builds the combined list, and swaps it in only if the field
        // still holds the value read; if another thread changed it meanwhile, the loop retries
        // with the newer value.
        GenericEventHandler<RasErrorEventArgs> handler = this.fail;
        GenericEventHandler<RasErrorEventArgs> assumedValue;
        do
        {
          assumedValue = handler;
          // Delegate.Combine with a null first argument returns the new handler alone, so the
          // first subscriber needs no special case.
          GenericEventHandler<RasErrorEventArgs> newHandler = (GenericEventHandler<RasErrorEventArgs>)Delegate.Combine(assumedValue, value);
          handler = Interlocked.CompareExchange(ref this.fail, newHandler, assumedValue);
        } while ((object)handler != assumedValue);
      }

      remove
      {
        GenericEventHandler<RasErrorEventArgs> handler = this.fail;

        while (true)
        {
          GenericEventHandler<RasErrorEventArgs> assumedValue = handler;
          // Delegate.Remove yields null once the last handler is removed, and returns the list
          // unchanged when the handler was never added.
          GenericEventHandler<RasErrorEventArgs> newHandler = (GenericEventHandler<RasErrorEventArgs>)Delegate.Remove(
            assumedValue,
            value);

          // CompareExchange returns the field's previous value; identity with the assumed value
          // means the swap happened and the loop can end.
          handler = Interlocked.CompareExchange(ref this.fail, newHandler, assumedValue);

          if ((object)handler == assumedValue)
          {
            break;
          }
        }
      }
    }

    /// <summary>
    /// Raised when a list of RAS entries is received.
    /// </summary>
    internal event GenericEventHandler<RasEntryEventArgs> EntriesReceived
    {
      add
      {
        GenericEventHandler<RasEntryEventArgs> handler = this.entry;
        
        while (true)
        {
          GenericEventHandler<RasEntryEventArgs> assumedValue = handler;
          GenericEventHandler<RasEntryEventArgs> newHandler = (GenericEventHandler<RasEntryEventArgs>)Delegate.Combine(assumedValue, value);
          handler = Interlocked.CompareExchange(ref this.entry, newHandler, assumedValue);
        
          // The object cast makes this a reference comparison, the identity test CompareExchange
          // itself uses, rather than the delegate equality operator.
          if ((object)handler == assumedValue)
          {
            break;
          }
        }
      }

      remove
      {
        GenericEventHandler<RasEntryEventArgs> handler = this.entry;
        GenericEventHandler<RasEntryEventArgs> assumedValue;
        do
        {
          assumedValue = handler;
          GenericEventHandler<RasEntryEventArgs> newHandler = (GenericEventHandler<RasEntryEventArgs>)Delegate.Remove(
            assumedValue,
            value);

          handler = Interlocked.CompareExchange(ref this.entry, newHandler, assumedValue);
        } while ((object)handler != assumedValue);
      }
    }

    /// <summary>
    /// Raised when RAS connection states are received.
    /// </summary>
    internal event GenericEventHandler<RasConnectionEventArgs> ConnectionsReceived
    {
      add
      {
        GenericEventHandler<RasConnectionEventArgs> handler = this.connection;
        
        while (true)
        {
          GenericEventHandler<RasConnectionEventArgs> assumedValue = handler;
          GenericEventHandler<RasConnectionEventArgs> newHandler = (GenericEventHandler<RasConnectionEventArgs>)Delegate.Combine(assumedValue, value);
          // Same compare-and-swap pattern as the other accessors, applied to the connection
          // delegate.
          handler = Interlocked.CompareExchange(ref this.connection, newHandler, assumedValue);

          if ((object)handler == assumedValue)
          {
            break;
          }
        }
      }

      remove
      {
        GenericEventHandler<RasConnectionEventArgs> handler = this.connection;
        GenericEventHandler<RasConnectionEventArgs> assumedValue;
        do
        {
          assumedValue = handler;
          GenericEventHandler<RasConnectionEventArgs> newHandler = (GenericEventHandler<RasConnectionEventArgs>)Delegate.Remove(
            assumedValue,
            value);

          handler = Interlocked.CompareExchange(ref this.connection, newHandler, assumedValue);
        } while ((object)handler != assumedValue);
      }
    }

    /// <summary>
    /// Internal status argument: for use by the agent session.
    /// </summary>
    private enum RasScannerMsg
    {
      /// <summary>
      /// Abort is fixed at 0 and the rest follow in order, so Connection is 1, ForceRefresh 2 and
      /// NoMsg 3.
      /// </summary>
      Abort = 0,
      Connection,
      ForceRefresh,
      NoMsg
    };

    /// <summary>
    /// Carries a RAS error.
    /// </summary>
    internal sealed class RasErrorEventArgs : EventArgs
    {
      /// <summary>
      /// Readonly, so each argument object carries exactly the value given at construction.
      /// </summary>
      internal readonly RasError Error;

      internal RasErrorEventArgs(RasError error)
      {
        this.Error = error;
      }
    }

    /// <summary>
    /// Return the list of known entries.
    /// </summary>
    internal sealed class RasEntryEventArgs : EventArgs
    {
      /// <summary>
      /// Holds the array passed in, not a copy.
      /// </summary>
      internal readonly RasEntryEx[] Entries;

      internal RasEntryEventArgs(RasEntryEx[] entryList)
      {
        this.Entries = entryList;
      }
    }

    /// <summary>
    /// Return most current connection state.
    /// </summary>
    internal sealed class RasConnectionEventArgs : EventArgs
    {
      /// <summary>
      /// Holds the connection array as given; null passes through unchanged.
      /// </summary>
      internal readonly RasConnEx[] Connections;

      internal RasConnectionEventArgs(RasConnEx[] connEx)
      {
        this.Connections = connEx;
      }
    }

    #endregion helpers
  }
}
