/*
 * Exposes the RAS agent as a per-session WCF service, so each client session gets its own
 * AgentRasIF and its own RasScanWorker. Lifecycle operations first ask the base class, through a
 * Check* method, whether the current state allows them. Only on PASS do they reach the worker;
 * otherwise the check's code is traced and returned to the client. Init, ChangePrio,
 * GetFootprintTable and StartRasScan also call AddCallback before the worker runs, while the
 * phonebook and refresh operations forward straight to the worker. Every worker exception is
 * traced and rethrown unchanged. OnDispose releases the worker and clears the field.
 */
namespace MInfraIS2Agents
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.ServiceModel;

  using Fendavel.MInfraIS2;
  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;
  using Fendavel.MInfraIS2.Info;

  using RasAgentSupport;

  /// <summary>
  /// The AgentRas implements the AgentRas WCF service.
  /// </summary>
  [ServiceBehavior(
    Namespace = "MInfraIS2AgentsBH",
    InstanceContextMode = InstanceContextMode.PerSession)]
  public sealed class AgentRasIF
    : AgentBase<IAgentRas, IAgentRasCallback>,
      IAgentBaseMainProtected<IAgentRasCallback>,
      IAgentBase,
      IAgentRas,
      IAgentBaseMainProtected
  {
    /// <summary>
    /// Created in the constructor and set to null by OnDispose; only GetAlive and OnDispose check
    /// it for null, so the other operations expect to run before disposal.
    /// </summary>
    private RasScanWorker scanWorker;
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentRasIF"/> class.
    /// </summary>
    public AgentRasIF()
      : base(AgentType.AgentRas, false)
    {
      // Passing this lets the worker's constructor read the session ID and callback instance and
      // set capabilities and abort timeout on this agent, so the base constructor must already
      // have run.
      this.scanWorker = new RasScanWorker(this);
    }

    /// <summary>
    /// Instatiates the object representing the callback
    /// capabilities of this agent.  
    /// </summary>
    /// <returns> 
    /// The instance of the object encapsulating agent callbacks
    /// on the client.  
    /// </returns>
    protected override ICallbackHandler<IAgentRasCallback> CreateCallbackInstance()
    {
      // The base class calls this factory; the handler gets this agent through
      // IAgentBaseMainProtected<IAgentRasCallback> to reach its registered callbacks.
      return new AgentRasCallbackHandler(this);
    }

    /// <summary>
    /// Override for a cleanup of local objects that needs to happen
    /// directly before the destructor call.
    /// </summary>
    protected override void OnDispose()
    {
      // A state other than AS_NOT_RUNNING only produces a warning; disposal of the worker still
      // goes ahead.
      var state = this.GetState().actState;

      if (state != AgentState.AS_NOT_RUNNING)
      {
        this.TraceOut("CLB: WARNING: Agent still in state " +
          state.ToString() + " during destructor call!");
      }

      // Because the field is cleared right after, a second OnDispose finds null and does nothing.
      if (this.scanWorker != null)
      {
        this.scanWorker.Dispose();
      }

      this.scanWorker = null;
    }

    /// <summary>
    /// Request the current state without changing it.
    /// </summary>
    /// <param name="WithCallback">
    /// False: purely request data without callback
    /// True: let the service also call us with the state change 
    /// </param>
    /// <returns> 
    /// The MInfraIS&#178; StateData record.  
    /// </returns>
    public override StateChange GetAlive(bool WithCallback)
    {
      // The base builds the StateChange first; the worker may then return a replacement, and after
      // disposal the base record is returned unchanged.
      StateChange data = base.GetAlive(WithCallback);

      if (this.scanWorker != null)
      {
        data = this.scanWorker.GetAlive(data);
      }

      return data;
    }

    /// <summary>
    /// Changes the priority of the queue
    /// </summary>
    /// <param name="prio">Which priority the queue is to assume now.</param>
    public void ChangePrio(AgentPrio prio)
    {
      // AddCallback runs before the worker call, so it takes effect even when ChangePrio then
      // throws.
      this.AddCallback();

      try
      {
        this.scanWorker.ChangePrio(prio);
      }
      catch (Exception ex)
      {
        // TraceException is conditional on DEBUGOUT, so in other builds only the rethrow remains;
        // a bare throw keeps the original stack trace for WCF.
        this.TraceException(ex, "ChangePrio()");
        throw;
      }
    }

    public Footprint GetFootprintTable(int label)
    {
      this.AddCallback();

      try
      {
        return this.scanWorker.GetFootprintTable(label);
      }
      catch (Exception ex)
      {
        // Exceptions here are traced under the label GetRawDataOfTable rather than the method
        // name.
        this.TraceException(ex, "GetRawDataOfTable");
        throw;
      }
    }

    /// <summary>
    /// InitForIO() prepares the agent.
    /// </summary>
    /// <returns> 
    /// PASS, *_EBUSY, *_EFATAL, CO_E_NORMAL if either successful or an error occured.  
    /// </returns>
    public AgentReturn Init()
    {
      // A non-PASS result returns before AddCallback, so a rejected Init neither registers a
      // callback nor touches the worker.
      AgentReturn ret = this.CheckInit();

      if (ret != AgentReturn.PASS)
      {
        this.TraceOut("INI: WARNING: Init() called, err = " + ret.ToString());
        return ret;
      }

      this.AddCallback();

      try
      {
        return this.scanWorker.Init();
      }
      catch (Exception ex)
      {
        this.TraceException(ex, "Init()");
        throw;
      }
    }

    /// <summary>
    /// Cleanup() cleans up after the current process phase.
    /// </summary>
    /// <returns>
    /// PASS, *_EBUSY, *_EFATAL, CO_E_NORMAL if either successful or an error occured.  
    /// </returns>
    public AgentReturn Cleanup()
    {
      // Cleanup, Pause, Resume and Abort follow one pattern: check, delegate only on PASS, else
      // trace and return the check's code; none of them calls AddCallback.
      AgentReturn ret = this.CheckCleanup();

      if (ret == AgentReturn.PASS)
      {
        try
        {
          return this.scanWorker.Cleanup();
        }
        catch (Exception ex)
        {
          this.TraceException(ex, "Cleanup()");
          throw;
        }
      }
      else
      {
        this.TraceOut("PSC: WARNING: Cleanup() called, err = " + ret.ToString());
      }

      return ret;
    }

    /// <summary>
    /// Pause() interrupts a process.
    /// </summary>
    /// <returns> 
    /// PASS, *_EBUSY, *_EFATAL, CO_E_NORMAL if either successful or an error occured.  
    /// </returns>
    public AgentReturn Pause()
    {
      AgentReturn ret = this.CheckPause();

      if (ret == AgentReturn.PASS)
      {
        try
        {
          return this.scanWorker.Pause();
        }
        catch (Exception ex)
        {
          this.TraceException(ex, "Pause()");
          throw;
        }
      }
      else
      {
        this.TraceOut("PAU: WARNING: Pause() called, err = " + ret.ToString());
      }

      return ret;
    }

    /// <summary>
    /// Resume() continues the process from where it was interrupted.
    /// </summary>
    /// <returns> 
    /// PASS, *_EBUSY, *_EFATAL, CO_E_NORMAL if either successful or an error occured
    /// </returns>
    public AgentReturn Resume()
    {
      AgentReturn ret = this.CheckResume();

      if (ret == AgentReturn.PASS)
      {
        try
        {
          return this.scanWorker.Resume();
        }
        catch (Exception ex)
        {
          this.TraceException(ex, "Resume()");
          throw;
        }
      }
      else
      {
        this.TraceOut("RES: WARNING: Resume() called, err = " + ret.ToString());
      }

      return ret;
    }

    /// <summary>
    /// Abort() terminates a process. 
    /// </summary>
    /// <returns> 
    /// PASS, *_EBUSY, *_EFATAL, CO_E_NORMAL if either successful or an error occured
    /// </returns>
    public AgentReturn Abort()
    {
      AgentReturn ret = this.CheckAbort();

      if (ret == AgentReturn.PASS)
      {
        try
        {
          return this.scanWorker.Abort();
        }
        catch (Exception ex)
        {
          this.TraceException(ex, "Abort()");
          throw;
        }
      }
      else
      {
        this.TraceOut("ABT: WARNING: Abort() called, err = " + ret.ToString());
      }

      return ret;
    }

    public AgentReturn SetPhonebookList(Dictionary<string, string> phonebookList)
    {
      try
      {
        return this.scanWorker.SetPhonebookList(phonebookList);
      }
      catch (Exception ex)
      {
        this.TraceException(ex, "SetPhonebookList()");
        throw;
      }
    }

    public AgentReturn AddPhonebook(string user, string phonebook)
    {
      try
      {
        return this.scanWorker.AddPhonebook(user, phonebook);
      }
      catch (Exception ex)
      {
        this.TraceException(ex, "AddPhonebook()");
        throw;
      }
    }

    public AgentReturn RemovePhonebook(string user, string phonebook)
    {
      try
      {
        return this.scanWorker.RemovePhonebook(user, phonebook);
      }
      catch (Exception ex)
      {
        this.TraceException(ex, "RemovePhonebook()");
        throw;
      }
    }

    public AgentReturn StartRasScan(
      AgentPrio prio,
      Dictionary<string, string> phonebookList,
      string[] customDllPathsTOSw,
      string customDllPathTOSwAD)
    {
      // On PASS the callback is registered and all four arguments pass to the worker unchanged;
      // any other code is traced and returned without starting a scan.
      AgentReturn ret = this.CheckStartXXX();

      if (ret == AgentReturn.PASS)
      {
        this.AddCallback();

        try
        {
          return this.scanWorker.StartRasScan(prio, phonebookList, customDllPathsTOSw, customDllPathTOSwAD);
        }
        catch (Exception ex)
        {
          this.TraceException(ex, "StartRasScan");
          throw;
        }
      }
      else
      {
        this.TraceOut("STH: WARNING: StartRasScan() called, err = " + ret.ToString());
      }

      return ret;
    }

    public void ForceRefresh(string RasEntryName)
    {
      try
      {
        // No state check or AddCallback runs here; the entry name goes to the worker as given.
        this.scanWorker.ForceRefresh(RasEntryName);
      }
      catch (Exception ex)
      {
        this.TraceException(ex, "ForceRefresh");
        throw;
      }
    }

    /// <summary>
    /// Dump an exception.
    /// </summary>
    /// <param name="ex">
    /// Exception to dump. 
    /// </param>
    /// <param name="meth">
    /// Name of the method that caught the exception.  
    /// </param>
    [Conditional("DEBUGOUT")]
    private void TraceException(Exception ex, string meth)
    {
      // The trace names the method label, then the full exception text on a new line.
      this.TraceOut("EXCEPTION in method " + meth + ":" +
        Environment.NewLine +
        ex.ToString());
    }

    /// <summary>
    /// Trace output.  
    /// </summary>
    /// <param name="str">
    /// The string to print out.  
    /// </param>
    [Conditional("DEBUGOUT")]
    private void TraceOut(string str)
    {
      // Prefixing the short session ID keeps trace lines from concurrent per-session instances
      // apart.
      Fendavel.MSystemHlp.OutputHelper.WriteLine(
        "IFa: [" + this.GetShortSessionID() + "]: " + str);
    }

    void IAgentBase.EnableTracing()
    {
      // The explicit IAgentBase members forward to the base class so calls made through that
      // interface reach its implementations.
      base.EnableTracing();
    }

    CapabilitiesFlags IAgentBase.GetCapabilities()
    {
      return base.GetCapabilities();
    }
  }
}
