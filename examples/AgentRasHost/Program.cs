/*
 * Example host: serves AgentRasIF per session on a net.tcp address (the first argument), prints
 * the address, and closes when Enter is pressed or standard input ends.
 */
namespace AgentRasHost
{
  using System;
  using System.ServiceModel;

  using Fendavel.MInfraIS2.Agents;

  using MInfraIS2Agents;

  internal static class Program
  {
    private static void Main(string[] args)
    {
      string address = args.Length > 0 ? args[0] : "net.tcp://localhost:8731/AgentRas";

      using (var host = new ServiceHost(typeof(AgentRasIF)))
      {
        host.AddServiceEndpoint(typeof(IAgentRas), new NetTcpBinding(SecurityMode.None), address);
        host.Open();
        Console.WriteLine(address);
        Console.ReadLine();
      }
    }
  }
}
