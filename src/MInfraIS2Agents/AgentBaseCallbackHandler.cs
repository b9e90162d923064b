/*
 * Holds the client callbacks of an agent and relays the base callback operations to each of
 * them. The list is replaced, never changed, when a callback is added, so a relay running on
 * another thread iterates a list that stays as it was.
 */
namespace MInfraIS2Agents
{
  using System.Collections.Generic;

  using Fendavel.MInfraIS2.Agents;

  public abstract class AgentBaseCallbackHandler<T> : ICallbackHandler<T>
    where T : IAgentBaseCallback
  {
    protected AgentBaseCallbackHandler(IAgentBaseMainProtected<T> callingAgent)
    {
      this.MyCallbacks = new List<T>();
    }

    protected List<T> MyCallbacks { get; private set; }

    public void AddCallback(T callback)
    {
      this.MyCallbacks = new List<T>(this.MyCallbacks) { callback };
    }

    public abstract void SignalDebugOut(string str);

    public void StateChanged(StateChange data)
    {
      this.MyCallbacks.ForEach(callback => callback.StateChanged(data));
    }

    public void PrioChanged(PrioChange data)
    {
      this.MyCallbacks.ForEach(callback => callback.PrioChanged(data));
    }

    public void IsAlive()
    {
      this.MyCallbacks.ForEach(callback => callback.IsAlive());
    }
  }
}
