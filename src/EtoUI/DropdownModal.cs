/*
 * Builds a dialog that shows a message above a ListBox. OK does not close the dialog but raises
 * OnTryAgainButtonClicked, so the subscriber decides what happens next. When showCancel is true, a
 * Cancel button closes the dialog and also acts as the abort button.
 */
#pragma warning disable
using System;
using Eto.Forms;
using Rhino.UI;

namespace ZooClient.EtoUI
{
  public class DropdownModal : Dialog
  {
    public ListBox EntityList { get; } = new ListBox();
    public event EventHandler<EventArgs> OnTryAgainButtonClicked;

    // showCancel: offer a Cancel button that closes the dialog.
    public DropdownModal(string message, bool showCancel)
    {
      var ok = new Button { Text = Localization.LocalizeString("OK", 303) };
      ok.Click += (sender, e) => OnTryAgainButtonClicked?.Invoke(this, e);
      PositiveButtons.Add(ok);
      DefaultButton = ok;
      if (showCancel)
      {
        var cancel = new Button { Text = Localization.LocalizeString("Cancel", 304) };
        cancel.Click += (sender, e) => Close();
        NegativeButtons.Add(cancel);
        AbortButton = cancel;
      }
      Padding = 10;
      Content = new StackLayout(new Label { Text = message }, EntityList) { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
  }
}
