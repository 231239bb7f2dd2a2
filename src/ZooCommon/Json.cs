/*
 * Wraps System.Text.Json so that a serialization failure gives null instead of an exception. Null
 * or empty input gives null without any parsing, so every caller has to check for null.
 */
#pragma warning disable
using System.Text.Json;

namespace ZooCommon
{
  public static class Json
  {
    public static string CreateString<T>(T obj)
    {
      try
      {
        return JsonSerializer.Serialize(obj);
      }
      catch
      {
        return null;
      }
    }

    public static T CreateObject<T>(string json) where T : class
    {
      if (string.IsNullOrEmpty(json))
        return null;
      try
      {
        return JsonSerializer.Deserialize<T>(json);
      }
      catch
      {
        return null;
      }
    }
  }
}
