/*
 * Localization returns the English text unchanged here rather than translating it, and KillSplash
 * does nothing. ShowMessage shows an Eto box where RetryCancel appears as OKCancel and OK reads as
 * Retry.
 */
#pragma warning disable
// Stand-in for the host application's API (plain stand-in so the licence client can run).
using System;
using Eto.Forms;

namespace Rhino.UI
{
  public static class Localization
  {
    public static string LocalizeString(string english, int contextId)
    {
      return english;
    }

    public static string LocalizeString(string english, object assemblyOrObject, int contextId)
    {
      return english;
    }
  }

  public static class RhinoEtoApp
  {
    public static Window MainWindow => Application.Instance?.MainForm;
  }

  public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel, RetryCancel }

  public enum ShowMessageIcon { None, Error, Warning, Information, Question }

  public enum ShowMessageResult { None, OK, Cancel, Yes, No, Retry }

  public static class Dialogs
  {
    public static void KillSplash()
    {
    }

    public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
    {
      var etoButtons = buttons == ShowMessageButton.OK ? MessageBoxButtons.OK
        : buttons == ShowMessageButton.YesNo ? MessageBoxButtons.YesNo
        : buttons == ShowMessageButton.YesNoCancel ? MessageBoxButtons.YesNoCancel
        : MessageBoxButtons.OKCancel;
      var type = icon == ShowMessageIcon.Error ? MessageBoxType.Error
        : icon == ShowMessageIcon.Warning ? MessageBoxType.Warning
        : icon == ShowMessageIcon.Question ? MessageBoxType.Question
        : MessageBoxType.Information;
      switch (MessageBox.Show(message, title, etoButtons, type))
      {
        case DialogResult.Ok:
          return buttons == ShowMessageButton.RetryCancel ? ShowMessageResult.Retry : ShowMessageResult.OK;
        case DialogResult.Cancel:
          return ShowMessageResult.Cancel;
        case DialogResult.Yes:
          return ShowMessageResult.Yes;
        case DialogResult.No:
          return ShowMessageResult.No;
      }
      return ShowMessageResult.None;
    }
  }
}
