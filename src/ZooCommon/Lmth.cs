/*
 * Standalone HTML-encodes the string it is given in place, and Network reverses that with HTML
 * decoding; for example, "<" becomes "&lt;" and then "<" again.
 */
#pragma warning disable
using System.Net;

namespace ZooCommon
{
  public static class Lmth
  {
    public static void Standalone(ref string key)
    {
      key = WebUtility.HtmlEncode(key);
    }

    public static void Network(ref string key)
    {
      key = WebUtility.HtmlDecode(key);
    }
  }
}
