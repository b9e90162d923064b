/*
 * Stand-in for the maker's agent framework: the return codes of agent operations.
 */
namespace Fendavel.MInfraIS2.Error
{
  public enum AgentReturn
  {
    PASS,
    XXX_EBUSY,
    XXX_EFATAL,
    CO_E_NORMAL
  }
}
