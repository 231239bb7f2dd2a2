/*
 * Provides message-box helpers and the modal licensing forms, each using RhinoEtoApp.MainWindow
 * when no parent is given. Form builds an OK/Cancel Dialog<bool> whose OK button runs a check; the
 * check returns false, usually through Refuse, to keep the dialog open. The forms write the user's
 * input into the shared LicenseUiModel only when OK passes the check. ShowModal then returns true
 * for OK and false for Cancel.
 */
#pragma warning disable
using System;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino.UI;
using ValidationClient.UI.Models;

namespace ValidationClient.UI
{
  public static class Dialogs
  {
    public static void MessageBoxWarning(string message)
    {
      Show(null, message, MessageBoxType.Warning);
    }

    public static void MessageBoxError(Control parent, string message)
    {
      Show(parent, message, MessageBoxType.Error);
    }

    public static void MessageBoxInformation(Control parent, string message)
    {
      Show(parent, message, MessageBoxType.Information);
    }

    static void Show(Control parent, string message, MessageBoxType type)
    {
      MessageBox.Show(parent ?? RhinoEtoApp.MainWindow, message, type);
    }

    /// <summary>
    /// Shows a warning and returns false, so a check can end with "return Refuse(...)" and keep its
    /// dialog open.
    /// </summary>
    static bool Refuse(Control parent, string message)
    {
      Show(parent, message, MessageBoxType.Warning);
      return false;
    }

    public static void ShowExpiringLicenseForm(LicenseUiModel model, Window parent)
    {
      // Requires DateToExpire to have a value, because reading Value on an empty nullable throws.
      // The date is compared with UtcNow to pick "expired" or "expires", then shown in local time
      // as a long date.
      var date = model.License.Data.DateToExpire.Value;
      var text = date < DateTime.UtcNow
        ? Localization.LocalizeString("Your {0} license expired on {1}.", 300)
        : Localization.LocalizeString("Your {0} license expires on {1}.", 301);
      Show(parent, string.Format(text, model.ZooClientParameters.ProductTitle, date.ToLocalTime().ToString("D")), MessageBoxType.Warning);
    }

    // An OK/Cancel dialog around content; ok() returns false to keep the dialog open.
    static Dialog<bool> Form(LicenseUiModel model, Control content, Func<bool> ok)
    {
      var dialog = new Dialog<bool>
      {
        Title = string.Format(Localization.LocalizeString("Licensing - {0}", 302), model.ZooClientParameters.ProductTitle),
        Padding = 10,
        Content = content
      };
      var okButton = new Button { Text = Localization.LocalizeString("OK", 303) };
      okButton.Click += (sender, e) =>
      {
        if (ok())
          dialog.Close(true);
      };
      var cancel = new Button { Text = Localization.LocalizeString("Cancel", 304) };
      cancel.Click += (sender, e) => dialog.Close(false);
      dialog.PositiveButtons.Add(okButton);
      dialog.NegativeButtons.Add(cancel);
      dialog.DefaultButton = okButton;
      dialog.AbortButton = cancel;
      return dialog;
    }

    static StackLayout Stack(params StackLayoutItem[] items)
    {
      return new StackLayout(items) { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    }

    public static bool ShowLicenseValidationForm(LicenseUiModel model)
    {
      var code = new TextBox();
      var layout = Stack(new Label { Text = Localization.LocalizeString("Enter the validation code for this license:", 305) }, code);
      // A blank entry is refused. Otherwise the trimmed code is stored together with the current
      // UTC time as its install date.
      var dialog = Form(model, layout, () =>
      {
        if (string.IsNullOrWhiteSpace(code.Text))
          return Refuse(layout, Localization.LocalizeString("Please enter a validation code.", 306));
        model.License.Data.ValidationCode = code.Text.Trim();
        model.License.Data.ValidationCodeInstallDate = DateTime.UtcNow;
        return true;
      });
      return dialog.ShowModal(model.ParentWindow ?? RhinoEtoApp.MainWindow);
    }

    /// <summary>
    /// Result Cancel (0) gives index -1, which Math.Max turns into 0. Result Zoo (2) selects index
    /// 1.
    /// </summary>
    public static bool ShowClientLicenseForm(LicenseUiModel model)
    {
      // Item order follows LicenseUiModelResult: item i is result i + 1.
      var choice = new RadioButtonList
      {
        Orientation = Orientation.Vertical,
        Items =
        {
          Localization.LocalizeString("Enter a license key", 307),
          Localization.LocalizeString("Use a Zoo server", 308),
          Localization.LocalizeString("Log in to an account", 309),
          Localization.LocalizeString("Evaluate (enter the evaluation key)", 310)
        },
        SelectedIndex = Math.Max(0, (int)model.Result - 1)
      };
      var key = new TextBox { Text = model.License.Data.ProductLicense };
      var email = new TextBox { Text = model.Registration.EmailAddress };
      // Pre-filled from the model, or from the saved server name when the model has none.
      var server = new TextBox { Text = model.ZooServerName ?? ZooClient.ZooClientSettings.ChannelHostName() };
      var layout = Stack(
        new Label { Text = string.Format(Localization.LocalizeString("How do you want to license {0}?", 311), model.ZooClientParameters.ProductTitle) },
        choice,
        new Label { Text = Localization.LocalizeString("License key:", 312) },
        key,
        new Label { Text = Localization.LocalizeString("E-mail address (optional):", 313) },
        email,
        new Label { Text = Localization.LocalizeString("Zoo server:", 314) },
        server);
      var dialog = Form(model, layout, () =>
      {
        var index = choice.SelectedIndex;
        // Index 1, the Zoo option, needs a server name that answers a ping. The name is saved to
        // the settings before it is copied to the model.
        if (index == 1)
        {
          var name = server.Text.Trim();
          if (name.Length == 0)
            return Refuse(layout, Localization.LocalizeString("Please enter the name of a Zoo server.", 315));
          if (!ZooClient.ClientManager.CanPingZooServer(name))
            return Refuse(layout, string.Format(Localization.LocalizeString("The Zoo server \"{0}\" is not running or cannot be reached.", 316), name));
          ZooClient.ZooClientSettings.SetChannelHostName(name);
          model.ZooServerName = name;
        }
        else if (index != 2)
        {
          if (string.IsNullOrWhiteSpace(key.Text))
            return Refuse(layout, Localization.LocalizeString("Please enter a license key.", 317));
          model.License.Data.ProductLicense = key.Text.Trim();
        }
        model.Registration.EmailAddress = email.Text.Trim();
        // Index plus one gives the result, so index 3 becomes EvaluateTrial.
        model.Result = (LicenseUiModelResult)(index + 1);
        return true;
      });
      // Remove closes the dialog with true but sets Result to Cancel, so the caller can tell a
      // removal apart from a plain Cancel, which returns false.
      if (model.ShowRemoveLicenseButton)
      {
        var remove = new Button { Text = Localization.LocalizeString("Remove license", 318) };
        remove.Click += (sender, e) =>
        {
          model.Result = LicenseUiModelResult.Cancel;
          dialog.Close(true);
        };
        dialog.NegativeButtons.Add(remove);
      }
      return dialog.ShowModal(model.ParentWindow ?? RhinoEtoApp.MainWindow);
    }

    /// <summary>
    /// Asks on the UI thread through InvokeAsync; the task completes true only when the user
    /// answers Yes.
    /// </summary>
    public static Task<bool> ShowLoginDialogBoxTask(CancellationToken cancellationToken)
    {
      return Application.Instance.InvokeAsync(() => MessageBox.Show(RhinoEtoApp.MainWindow,
        Localization.LocalizeString("Log in to your account to get a license?", 319),
        MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes);
    }
  }
}
