/*
 * Builds a licensing dialog with a word-wrapped message and three action buttons stacked full
 * width. Try again is the positive button and Close is both the negative and the abort button.
 * Only Close is wired here, so the caller sets the message and attaches click handlers to the
 * public buttons.
 */
#pragma warning disable
using Eto.Forms;
using Rhino.UI;

namespace ZooClient.EtoUI
{
  public class CloudZooLeaseErrorModal : Dialog
  {
    public Label Message { get; } = new Label { Wrap = WrapMode.Word };
    public Button AddLicenseButton { get; } = new Button { Text = Localization.LocalizeString("Add a license", 350) };
    public Button JoinTeamButton { get; } = new Button { Text = Localization.LocalizeString("Join a team", 351) };
    public Button ContactAdminsButton { get; } = new Button { Text = Localization.LocalizeString("Contact the team admins", 352) };
    public Button TryAgainButton { get; } = new Button { Text = Localization.LocalizeString("Try again", 353) };

    public CloudZooLeaseErrorModal()
    {
      Title = Localization.LocalizeString("Licensing", 354);
      var close = new Button { Text = Localization.LocalizeString("Close", 355) };
      close.Click += (sender, e) => Close();
      PositiveButtons.Add(TryAgainButton);
      NegativeButtons.Add(close);
      AbortButton = close;
      Padding = 10;
      Width = 420;
      Content = new StackLayout(Message, AddLicenseButton, JoinTeamButton, ContactAdminsButton) { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }
  }
}
