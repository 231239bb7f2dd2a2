/*
 * Process-wide, settable channel defaults: port 80 and a timeout of 5000.
 */
#pragma warning disable

namespace ZooCommon
{
  public static class ChannelSettings
  {
    public static int HostPort { get; set; } = 80;
    public static int Timeout { get; set; } = 5000;
  }
}
