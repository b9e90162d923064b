/*
 * Stand-in for the maker's agent framework (not served by any registry): the agent data types
 * and the WCF service and callback contracts that the RAS agent implements.
 */
namespace Fendavel.MInfraIS2.Agents
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  using System.ServiceModel;

  using Fendavel.MInfraIS2.Error;
  using Fendavel.MInfraIS2.Info;

  public enum AgentType
  {
    AgentRas
  }

  public enum AgentState
  {
    AS_NOT_RUNNING,
    AS_INITIALIZED,
    AS_RUNNING,
    AS_PAUSED,
    AS_ABORTED
  }

  [Flags]
  public enum CapabilitiesFlags
  {
    XXXV1_AGENT_DOES_NOT_SUPPORT_SUSPEND = 1
  }

  [DataContract]
  public sealed class AgentPrio
  {
    [DataMember]
    public int prio;

    public AgentPrio(int prio)
    {
      this.prio = prio;
    }
  }

  [DataContract]
  public sealed class StateChange
  {
    [DataMember]
    public AgentState actState;
  }

  [DataContract]
  public sealed class PrioChange
  {
    [DataMember]
    public AgentPrio actPrio;
  }

  [ServiceContract(CallbackContract = typeof(IAgentBaseCallback))]
  public interface IAgentBase
  {
    [OperationContract]
    StateChange GetAlive(bool WithCallback);

    [OperationContract]
    void EnableTracing();

    [OperationContract]
    CapabilitiesFlags GetCapabilities();
  }

  [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IAgentRasCallback))]
  public interface IAgentRas : IAgentBase
  {
    [OperationContract]
    AgentReturn Init();

    [OperationContract]
    AgentReturn Cleanup();

    [OperationContract]
    AgentReturn Pause();

    [OperationContract]
    AgentReturn Resume();

    [OperationContract]
    AgentReturn Abort();

    [OperationContract]
    void ChangePrio(AgentPrio prio);

    [OperationContract]
    Footprint GetFootprintTable(int label);

    [OperationContract]
    AgentReturn SetPhonebookList(Dictionary<string, string> phonebookList);

    [OperationContract]
    AgentReturn AddPhonebook(string user, string phonebook);

    [OperationContract]
    AgentReturn RemovePhonebook(string user, string phonebook);

    [OperationContract]
    AgentReturn StartRasScan(
      AgentPrio prio,
      Dictionary<string, string> phonebookList,
      string[] customDllPathsTOSw,
      string customDllPathTOSwAD);

    [OperationContract]
    void ForceRefresh(string RasEntryName);
  }

  public interface IAgentBaseCallback
  {
    [OperationContract(IsOneWay = true)]
    void StateChanged(StateChange data);

    [OperationContract(IsOneWay = true)]
    void PrioChanged(PrioChange data);

    [OperationContract(IsOneWay = true)]
    void IsAlive();

    [OperationContract(IsOneWay = true)]
    void SignalDebugOut(string str);
  }

  public interface IAgentRasCallback : IAgentBaseCallback
  {
    [OperationContract(IsOneWay = true)]
    void EntryListReceived(CMIOB_RASEntry[] entryList);

    [OperationContract(IsOneWay = true)]
    void ConnectionStateReceived(CMIOB_Connection connection);
  }
}
