/*
 * Holds the state that LicenseClient, the manager and the licence dialogs pass between them:
 * parameters, licence, parent window, chosen Result, server name and registration e-mail. The
 * order of the LicenseUiModelResult values matters, because ShowClientLicenseForm maps radio item
 * i to result i + 1. Registration starts non-null, so the dialogs can read and write its e-mail
 * address directly.
 */
#pragma warning disable
using Eto.Forms;
using Rhino.Runtime;
using ZooCommon;

namespace ValidationClient.UI.Models
{
  public enum LicenseUiModelResult
  {
    Cancel = 0,
    Standalone,
    Zoo,
    CloudZoo,
    EvaluateTrial
  }

  public class Registration
  {
    public string EmailAddress { get; set; }
  }

  public class LicenseUiModel
  {
    public ZooClientParameters ZooClientParameters { get; set; }
    public ZooLicense License { get; set; }
    public Window ParentWindow { get; set; }
    public LicenseUiModelResult Result { get; set; }
    public string ZooServerName { get; set; }
    public bool ShowRemoveLicenseButton { get; set; }
    public Registration Registration { get; set; } = new Registration();
    public bool SkipLoginPrompt { get; set; }
  }
}
