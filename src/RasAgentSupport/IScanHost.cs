/*
 * Lets the event source read the host's scan state, abort, refresh and connection signals and
 * phonebook map.
 */
namespace RasAgentSupport
{
  using System.Collections.Generic;
  using System.Threading;

  /// <summary>
  /// Host of a RAS scan, providing its state, signals and phonebooks.
  /// </summary>
  internal interface IScanHost
  {
    int GetScanState();

    AutoResetEvent GetAbortSignal();

    AutoResetEvent GetRefreshSignal();

    AutoResetEvent GetConnectionSignal();

    Dictionary<string, string> GetPhonebookSnapshot();
  }
}
