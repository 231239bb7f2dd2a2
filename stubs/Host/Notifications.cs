/*
 * In this stub ShowModal opens an Eto message box, Yes/No when both button titles are set, and
 * reports Yes or OK as Confirm and anything else as Cancel; HideModal adds the notification to
 * NotificationCenter once.
 */
#pragma warning disable
// Stand-in for the host application's API (plain stand-in so the licence client can run).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Eto.Forms;

namespace Rhino.Runtime.Notifications
{
  public enum ButtonType { Confirm, Cancel, Alternate }

  public static class NotificationCenter
  {
    public static IList<Notification> Notifications { get; } = new ObservableCollection<Notification>();
  }

  public class Notification
  {
    public enum Severity { Information, Warning, Error, Critical }

    Dictionary<string, string> m_metadata = new Dictionary<string, string>();

    public Notification() : this(new Assembly[0])
    {
    }

    public Notification(IEnumerable<Assembly> allowedAssemblies)
    {
      AllowedAssemblies = allowedAssemblies;
    }

    public IEnumerable<Assembly> AllowedAssemblies { get; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Message { get; set; }
    public string ConfirmButtonTitle { get; set; }
    public string CancelButtonTitle { get; set; }
    public Severity SeverityLevel { get; set; }
    public Action<ButtonType> ButtonClicked { get; set; }

    public string this[string key]
    {
      get { return m_metadata.TryGetValue(key, out var value) ? value : null; }
      set { m_metadata[key] = value; }
    }

    public void RemoveMetadata(string key)
    {
      m_metadata.Remove(key);
    }

    public void ShowModal()
    {
      var buttons = ConfirmButtonTitle != null && CancelButtonTitle != null ? MessageBoxButtons.YesNo
        : ConfirmButtonTitle != null || CancelButtonTitle != null ? MessageBoxButtons.OKCancel
        : MessageBoxButtons.OK;
      var result = MessageBox.Show(Message, Title, buttons);
      ButtonClicked?.Invoke(result == DialogResult.Yes || result == DialogResult.Ok ? ButtonType.Confirm : ButtonType.Cancel);
    }

    public void HideModal()
    {
      if (!NotificationCenter.Notifications.Contains(this))
        NotificationCenter.Notifications.Add(this);
    }

    public static T ExecuteAssemblyProtectedCode<T>(Func<T> func)
    {
      return func();
    }

    public static void ExecuteAssemblyProtectedCode(Action action)
    {
      action();
    }
  }
}
