/*
 * Gives the host application a static entry point to licensing, where each member forwards to
 * ClientManager.TheManager. GetLicense and AskUserForLicense first wrap the caller's parameters in
 * a new LicenseUiModel that the manager and the licence dialogs then share. The other calls pass
 * product ids or paths straight through.
 */
#pragma warning disable
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;
using ValidationClient.UI.Models;
using ZooCommon;

namespace ZooClient
{
  /// <summary>
  /// The start of the licence client: the host application calls these to reach the licence manager.
  /// </summary>
  public static class LicenseClient
  {
    /// <summary>
    /// Each call starts with an empty ZooLicense. The parent window falls back to
    /// RhinoEtoApp.MainWindow when ParentWindow is null or is not an Eto Window.
    /// </summary>
    static LicenseUiModel CreateUiModel(ZooClientParameters parameters)
    {
      var model = new LicenseUiModel();
      model.ZooClientParameters = parameters;
      model.License = new ZooLicense();
      model.ParentWindow = parameters.ParentWindow as Eto.Forms.Window ?? RhinoEtoApp.MainWindow;
      return model;
    }

    public static bool GetLicense(ZooClientParameters parameters) => ClientManager.TheManager.GetLicense(CreateUiModel(parameters));

    public static bool AskUserForLicense(ZooClientParameters parameters) => ClientManager.TheManager.AskUserForLicense(CreateUiModel(parameters));

    public static bool ReturnLicense(string productPath, Guid productId) => ClientManager.TheManager.ReturnLicense(productPath, productId);

    public static bool CheckOutLicense(Guid productId) => ClientManager.TheManager.CheckOutLicense(productId);

    public static bool CheckInLicense(Guid productId) => ClientManager.TheManager.CheckInLicense(productId);

    public static bool ConvertLicense(Guid productId) => ClientManager.TheManager.ConvertLicense(productId);

    public static bool DeleteLicense(Guid productId) => ClientManager.TheManager.DeleteLicense(productId);

    public static int GetLicenseType(Guid productId) => ClientManager.TheManager.GetLicenseType(productId);

    public static bool IsCheckOutEnabled() => ClientManager.TheManager.IsCheckOutEnabled();

    public static LicenseStatus[] GetLicenseStatus() => ClientManager.TheManager.GetLicenseStatus();

    public static LicenseStatus GetOneLicenseStatus(Guid productId) => ClientManager.TheManager.GetOneLicenseStatus(productId);

    /// <summary>
    /// The two ref strings go to the manager unchanged, and whatever it writes into them reaches
    /// the caller.
    /// </summary>
    public static bool GetRegisteredOwnerInfo(Guid productId, ref string registeredOwner, ref string registeredOrganization) => ClientManager.TheManager.GetRegisteredOwnerInfo(productId, ref registeredOwner, ref registeredOrganization);

    public static string Echo(string message) => ClientManager.TheManager.Echo(message);

    public static bool LoginToCloudZoo() => ClientManager.TheManager.LoginToCloudZoo();

    /// <summary>
    /// Returns the manager's task directly, so cancellation and progress reports belong to the
    /// manager's implementation.
    /// </summary>
    public static Task LoginToCloudZooAsync(CancellationToken cancellationToken, IProgress<Tuple<string, string>> progress) => ClientManager.TheManager.LoginToCloudZooAsync(cancellationToken, progress);

    public static bool LogoutOfCloudZoo() => ClientManager.TheManager.LogoutOfCloudZoo();

    public static string LoggedInUserName => ClientManager.TheManager.LoggedInUserName;

    public static bool UserIsLoggedIn => ClientManager.TheManager.UserIsLoggedIn;

    public static Image LoggedInUserAvatar => ClientManager.TheManager.LoggedInUserAvatar;

    public static int Language() => ClientManager.TheManager.Language();

    public static void SetLanguage(int languageId) => ClientManager.TheManager.SetLanguage(languageId);
  }
}
