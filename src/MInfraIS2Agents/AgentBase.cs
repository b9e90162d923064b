/*
 * Base of a per-session agent service: it holds the agent state and applies the lifecycle rules
 * through the Check* methods, keeps the capabilities and abort timeout that the worker sets,
 * registers the client's callback channel with the callback handler, and turns on tracing.
 * WCF disposes the instance when its session ends; Dispose hands on to OnDispose.
 */
namespace MInfraIS2Agents
{
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.ServiceModel;

  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Error;

  public abstract class AgentBase<TIf, TCallback> : IDisposable
    where TCallback : class, IAgentBaseCallback
  {
    private readonly ICallbackHandler<TCallback> callbackHandler;
    private readonly string sessionID;
    private readonly object stateSynchTag = new object();
    private AgentState state = AgentState.AS_NOT_RUNNING;
    private CapabilitiesFlags capabilities;
    private int abortTimeout;
    private bool callbackAdded;

    protected AgentBase(AgentType type, bool tracing)
    {
      this.sessionID = OperationContext.Current?.SessionId ?? string.Empty;
      this.callbackHandler = this.CreateCallbackInstance();

      if (tracing)
      {
        this.EnableTracing();
      }
    }

    public string GetShortSessionID()
    {
      // The session id ends in "uuid:<guid>"; the guid's first group tells sessions apart.
      string id = this.sessionID.Substring(this.sessionID.LastIndexOf(':') + 1);
      return id.Length > 8 ? id.Substring(0, 8) : id;
    }

    public TCallback GetCallbackInstance()
    {
      return this.callbackHandler as TCallback;
    }

    public void SetCapabilities(CapabilitiesFlags flags)
    {
      this.capabilities = flags;
    }

    public CapabilitiesFlags GetCapabilities()
    {
      return this.capabilities;
    }

    public void SetAbortTimeout(int milliseconds)
    {
      this.abortTimeout = milliseconds;
    }

    public int GetAbortTimeout()
    {
      return this.abortTimeout;
    }

    /// <summary>
    /// Sends the traces to the console, once per process.
    /// </summary>
    public void EnableTracing()
    {
      lock (Trace.Listeners)
      {
        if (!Trace.Listeners.OfType<ConsoleTraceListener>().Any())
        {
          Trace.Listeners.Add(new ConsoleTraceListener());
          Trace.AutoFlush = true;
        }
      }
    }

    public StateChange GetState()
    {
      lock (this.stateSynchTag)
      {
        return new StateChange { actState = this.state };
      }
    }

    public virtual StateChange GetAlive(bool WithCallback)
    {
      StateChange data = this.GetState();

      if (WithCallback)
      {
        this.GetCallbackInstance().StateChanged(data);
      }

      return data;
    }

    public void Dispose()
    {
      this.OnDispose();
    }

    protected abstract ICallbackHandler<TCallback> CreateCallbackInstance();

    protected virtual void OnDispose()
    {
    }

    /// <summary>
    /// Registers the calling client's callback channel with the handler, once a session.
    /// </summary>
    protected void AddCallback()
    {
      if (!this.callbackAdded)
      {
        this.callbackAdded = true;
        this.callbackHandler.AddCallback(OperationContext.Current.GetCallbackChannel<TCallback>());
      }
    }

    protected AgentReturn CheckInit()
    {
      return this.Check(AgentState.AS_INITIALIZED, AgentState.AS_NOT_RUNNING);
    }

    protected AgentReturn CheckStartXXX()
    {
      return this.Check(AgentState.AS_RUNNING, AgentState.AS_INITIALIZED);
    }

    protected AgentReturn CheckPause()
    {
      if ((this.capabilities & CapabilitiesFlags.XXXV1_AGENT_DOES_NOT_SUPPORT_SUSPEND) != 0)
      {
        return AgentReturn.CO_E_NORMAL;
      }

      return this.Check(AgentState.AS_PAUSED, AgentState.AS_RUNNING);
    }

    protected AgentReturn CheckResume()
    {
      return this.Check(AgentState.AS_RUNNING, AgentState.AS_PAUSED);
    }

    protected AgentReturn CheckAbort()
    {
      return this.Check(AgentState.AS_ABORTED, AgentState.AS_RUNNING, AgentState.AS_PAUSED);
    }

    protected AgentReturn CheckCleanup()
    {
      lock (this.stateSynchTag)
      {
        if (this.state == AgentState.AS_RUNNING)
        {
          return AgentReturn.XXX_EBUSY;
        }

        return this.Check(AgentState.AS_NOT_RUNNING, AgentState.AS_INITIALIZED, AgentState.AS_ABORTED);
      }
    }

    /// <summary>
    /// Moves to the next state when the current one is among those allowed.
    /// </summary>
    private AgentReturn Check(AgentState next, params AgentState[] allowed)
    {
      lock (this.stateSynchTag)
      {
        if (!allowed.Contains(this.state))
        {
          return AgentReturn.CO_E_NORMAL;
        }

        this.state = next;
        return AgentReturn.PASS;
      }
    }
  }
}
