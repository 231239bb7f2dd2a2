#pragma warning disable
// Stand-in for the shared utilities library: opens an address with the system's opener.
using System;
using System.Diagnostics;

namespace McNeel
{
  public static class Utilities
  {
    public static void OpenResourceWithSystem(string address)
    {
      try
      {
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
      }
      catch (Exception)
      {
      }
    }
  }
}
