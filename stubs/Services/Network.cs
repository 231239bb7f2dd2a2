#pragma warning disable
// Stand-in for the network helpers: web proxy, network time and the online validation service (which always refuses).
using System;
using System.Net.Http;

namespace McNeel.Network
{
  public static class Proxy
  {
    public static HttpClient CreateHttpClient()
    {
      return new HttpClient();
    }
  }

  public static class Time
  {
    public static DateTime NtpDateTimeNow()
    {
      return DateTime.UtcNow;
    }
  }

  public static class Http
  {
    public static bool ReturnValidation(string key, string code)
    {
      return false;
    }
  }
}
