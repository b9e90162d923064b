/*
 * What an agent offers its worker and callback handler, and what the agent base needs of a
 * callback handler.
 */
namespace MInfraIS2Agents
{
  using Fendavel.MInfraIS2.Agents;

  public interface IAgentBaseMainProtected
  {
    string GetShortSessionID();

    void SetCapabilities(CapabilitiesFlags flags);

    void SetAbortTimeout(int milliseconds);

    int GetAbortTimeout();
  }

  public interface IAgentBaseMainProtected<T> : IAgentBaseMainProtected
  {
    T GetCallbackInstance();
  }

  public interface ICallbackHandler<T>
  {
    void AddCallback(T callback);
  }
}
