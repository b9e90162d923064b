/*
 * Relays scan results from the worker to every client callback the handler holds, and answers
 * debug output by tracing it. Each event goes to every element of MyCallbacks in turn, with the
 * same argument object. The base-callback members are implemented explicitly and forward to the
 * base class.
 */
namespace MInfraIS2Agents
{
  using System.Diagnostics;
  using System.ServiceModel;

  using Fendavel.MInfraIS2;
  using Fendavel.MInfraIS2.Agents;
  using Fendavel.MInfraIS2.Info;

  /// <summary>
  /// Callback handling class for the <see cref="AgentRasIF"/> service.
  /// </summary>
  public sealed class AgentRasCallbackHandler
    : AgentBaseCallbackHandler<IAgentRasCallback>, IAgentBaseCallback, IAgentRasCallback
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AgentRasCallbackHandler"/> class.
    /// </summary>
    /// <param name="callingAgent">
    /// The calling agent.  
    /// </param>
    public AgentRasCallbackHandler(
      IAgentBaseMainProtected<IAgentRasCallback> callingAgent)
      : base(callingAgent)
    {
    }

    /// <summary>
    /// Output a trace string.  
    /// </summary>
    /// <param name="str">
    /// The string to output.  
    /// </param>
    public override void SignalDebugOut(string str)
    {
      // Debug text from the service is only traced, and only in DEBUGOUT builds.
      this.TraceOut(str);
    }

    public void EntryListReceived(CMIOB_RASEntry[] entryList)
    {
      // Every callback receives the same array reference; it is not copied per client.
      this.MyCallbacks.ForEach(callback => callback.EntryListReceived(entryList));
    }

    public void ConnectionStateReceived(CMIOB_Connection connection)
    {
      this.MyCallbacks.ForEach(callback => callback.ConnectionStateReceived(connection));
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
      // Every message is tagged ERROR, whatever its content.
      MTraceBase.Trace("AgentCLBCBH/v3.0: ERROR: " + str);
    }

    //// seems like C# wants IAgentBaseCallback explicitly defined

    void IAgentBaseCallback.StateChanged(StateChange data)
    {
      // These explicit members forward to the base class so calls made through IAgentBaseCallback
      // reach the inherited behaviour.
      base.StateChanged(data);
    }
    void IAgentBaseCallback.PrioChanged(PrioChange data)
    {
      base.PrioChanged(data);
    }

    void IAgentBaseCallback.IsAlive()
    {
      base.IsAlive();
    }
  }
}
