/*
 * Builds a progress dialog that shows its message both as the title and in a label, with an
 * optional indeterminate bar. The read-only URL box and the two extra buttons start hidden, for
 * the caller to reveal and handle. Copy is wired here and copies the URL box text to the
 * clipboard, and Cancel closes the dialog.
 */
#pragma warning disable
using Eto.Forms;
using Rhino.UI;

namespace ValidationClient.UI
{
  public class ProgressModal : Dialog
  {
    public Label MessageLabel { get; } = new Label();
    public TextBox URLLabel { get; } = new TextBox { ReadOnly = true, Visible = false };
    public Button BrowserDidntOpenButton { get; } = new Button { Text = Localization.LocalizeString("The browser didn't open?", 330), Visible = false };
    public Button CopyButton { get; } = new Button { Text = Localization.LocalizeString("Copy", 331), Visible = false };

    // showProgress: show an indeterminate progress bar.
    public ProgressModal(string message, bool showProgress)
    {
      Title = message;
      MessageLabel.Text = message;
      CopyButton.Click += (sender, e) => Clipboard.Instance.Text = URLLabel.Text;
      var cancel = new Button { Text = Localization.LocalizeString("Cancel", 304) };
      cancel.Click += (sender, e) => Close();
      NegativeButtons.Add(cancel);
      AbortButton = cancel;
      Padding = 10;
      Width = 420;
      Content = new StackLayout(
        MessageLabel,
        showProgress ? new ProgressBar { Indeterminate = true } : null,
        URLLabel,
        new StackLayout(BrowserDidntOpenButton, CopyButton) { Orientation = Orientation.Horizontal, Spacing = 6 })
      { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
  }
}
