/*
 * Stand-in for the maker's helper libraries: trace output through System.Diagnostics.Trace and
 * the generic event delegate.
 */
namespace Fendavel.MInfraIS2
{
  public static class MTraceBase
  {
    public static void Trace(string str)
    {
      System.Diagnostics.Trace.WriteLine(str);
    }
  }
}

namespace Fendavel.MSystemHlp
{
  public delegate void GenericEventHandler<T>(object sender, T args);

  public static class OutputHelper
  {
    public static void WriteLine(string str)
    {
      System.Diagnostics.Trace.WriteLine(str);
    }
  }
}

namespace Fendavel.MInfraIS2.Resources
{
  /// <summary>
  /// Texts that the RAS scan worker writes.
  /// </summary>
  public static class AgentTexts
  {
    public const string RasError = "RAS error {0}: {1}";

    public const string CallbackFailed = "client callback failed: {0}";

    public const string ForceRefresh = "refresh forced for {0}";

    public const string CallerThreadEnded = "caller thread ended: {0}";
  }
}
