/*
 * Holds the per-session scan state for the RAS agent: the client callback, the wake-up, refresh
 * and abort signals, the phonebook map, the custom dial library paths, the event source and the
 * caller thread. It implements IScanHost so that RasEventSource can query this state. Separate
 * lock objects guard the phonebook map and the state. Dispose takes the state lock, closes the
 * scanner, cleans up the caller thread and only then sets disposedToBe.
 */
namespace RasAgentSupport
{
  using System;
  using System.Collections.Generic;
  using System.Threading;

  using Fendavel.MInfraIS2;
  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;
  using Fendavel.MInfraIS2.Info;
  using Fendavel.MInfraIS2.Resources;
  using Fendavel.MSystemHlp;
  using Fendavel.MSystemHlp.Ras;

  using MInfraIS2Agents;

  internal sealed partial class RasScanWorker : IScanHost, IDisposable
  {
    private const string DialDll32 = "NMCuDial32.dll";

    private const string DialDll64 = "NMCuDial64.dll";

    private IAgentRasCallback sessionCallback;

    private System.Timers.Timer refreshMonitorTimer;

    /// <summary>
    /// Marked volatile so that an event object replaced on one thread is seen by the others; each
    /// AutoResetEvent releases one waiter and then resets itself.
    /// </summary>
    private volatile AutoResetEvent wakeUpEvent;

    private volatile AutoResetEvent refreshSignal;
    private volatile AutoResetEvent abortEvent;
    /// <summary>
    /// Read and written only through Phonebooks, which takes StartPhonebookSynchTag.
    /// </summary>
    private Dictionary<string, string> phonebooks;
    private string[] customDllPathsToSw;
    private string customDllPathToSwAD;
    private RasEventSource rasScanner;

    /// <summary>
    /// Starts at priority 1 until ChangePrio replaces it.
    /// </summary>
    private volatile AgentPrio queuePrio = new AgentPrio(1);
    private Thread rasCallerThread;

    private MInfraIS2Agents.IAgentBaseMainProtected<IAgentRasCallback> callingAgent;

    private DBCMIOBWorker worker = new DBCMIOBWorker();
    /// <summary>
    /// Refers to the same object as worker, assigned in the constructor.
    /// </summary>
    private IManagMIOBDatabase databaseWorker;

    /// <summary>
    /// Set last in Dispose, while StateSynchTag is held.
    /// </summary>
    private volatile bool disposedToBe;
    private string logFragment = string.Empty;

    private object QueueArrivalSynchTag = new object();
    private object StateSynchTag = new object();

    private object StartPhonebookSynchTag = new object();
    private object LastStartedPhonebooksSynchTag = new object();

    /// <summary>
    /// Private pair of an entry id and the entry name.
    /// </summary>
    private struct EntryIdentity
    {
      public Guid EntryId;
      public string EntryName;

      public EntryIdentity(Guid guid, string name)
      {
        this.EntryId = guid;
        this.EntryName = name;
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RasScanWorker"/> class.
    /// </summary>
    /// <param name="agent">
    /// The calling agent.  
    /// </param>
    internal RasScanWorker(MInfraIS2Agents.IAgentBaseMainProtected<IAgentRasCallback> agent)
    {
      // callingAgent must be assigned first because the next lines read the session ID and
      // callback instance from it.
      callingAgent = agent;
      logFragment = callingAgent.GetShortSessionID();
      sessionCallback = callingAgent.GetCallbackInstance();

      this.databaseWorker = worker;
      // The capability flag and abort timeout are set on the agent once, when the worker is
      // created.
      callingAgent.SetCapabilities(CapabilitiesFlags.XXXV1_AGENT_DOES_NOT_SUPPORT_SUSPEND);
      callingAgent.SetAbortTimeout(500);
    }

    private AgentPrio QueuePrio
    {
      get
      {
        return this.queuePrio;
      }

      set
      {
        this.queuePrio = value;
      }
    }

    private AutoResetEvent WakeUpEvent
    {
      get
      {
        return this.wakeUpEvent;
      }

      set
      {
        this.wakeUpEvent = value;
      }
    }

    internal AutoResetEvent RefreshSignal
    {
      get
      {
        return this.refreshSignal;
      }

      set
      {
        this.refreshSignal = value;
      }
    }

    private AutoResetEvent AbortEvent
    {
      get
      {
        return this.abortEvent;
      }

      set
      {
        this.abortEvent = value;
      }
    }

    private Dictionary<string, string> Phonebooks
    {
      get
      {
        lock (StartPhonebookSynchTag)
        {
          if (phonebooks != null)
          {
            // Returns a copy so callers can iterate without the lock, and changes to the snapshot
            // never reach the stored map; the strings are shared, which is harmless since they are
            // immutable.
            return new Dictionary<string, string>(phonebooks);
          }

          return null;
        }
      }

      set
      {
        lock (StartPhonebookSynchTag)
        {
          // Stores the caller's dictionary itself, not a copy, so later changes the caller makes
          // to it are seen here.
          phonebooks = value;
        }
      }
    }

    /// <summary>
    /// Dispose the scanner and stop processing.
    /// </summary>
    public void Dispose()
    {
      lock (this.StateSynchTag)
      {
        // The scanner closes before the caller thread is cleaned up, and both happen before the
        // disposed flag is set.
        this.CloseRasScanner();
        this.RasCallerHandlerCleanup();

        this.disposedToBe = true;
      }
    }
  }
}
