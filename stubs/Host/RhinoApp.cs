/*
 * Gives a fixed host id, a Closing event that RaiseClosing fires on demand, and in-memory settings
 * whose children are made on first request.
 */
#pragma warning disable
// Stand-in for the host application's API (plain stand-in so the licence client can run).
using System;
using System.Collections.Concurrent;

namespace Rhino
{
  public static class RhinoApp
  {
    public static Guid CurrentRhinoId { get; } = new Guid("e38ad5e1-513e-4197-aa24-f56a6cb1adc2");

    public static event EventHandler Closing;

    public static void RaiseClosing()
    {
      Closing?.Invoke(null, EventArgs.Empty);
    }
  }

  public class PersistentSettings
  {
    ConcurrentDictionary<string, object> m_values = new ConcurrentDictionary<string, object>();
    ConcurrentDictionary<string, PersistentSettings> m_children = new ConcurrentDictionary<string, PersistentSettings>();

    public PersistentSettings AddChild(string key)
    {
      return m_children.GetOrAdd(key, k => new PersistentSettings());
    }

    public string GetString(string key, string defaultValue)
    {
      return m_values.TryGetValue(key, out var value) ? (string)value : defaultValue;
    }

    public bool GetBool(string key, bool defaultValue)
    {
      return m_values.TryGetValue(key, out var value) ? (bool)value : defaultValue;
    }

    public void SetString(string key, string value)
    {
      m_values[key] = value;
    }

    public void SetBool(string key, bool value)
    {
      m_values[key] = value;
    }
  }
}

namespace Rhino.ApplicationSettings
{
  public static class AppearanceSettings
  {
    public static int LanguageIdentifier { get; set; } = 1033;
  }
}
