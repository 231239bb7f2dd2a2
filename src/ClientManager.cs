/*
 * Keeps the client's table of product licenses and obtains each license from a local standalone
 * file, from a network Zoo server over ClientChannel, or from a Cloud Zoo lease through
 * CloudZooManager. GetLicense first tries RetrieveLicense against the table; when that fails or
 * the user asks for a change, ChangeAndSaveLicense shows the licensing form, writes the chosen
 * license and retries RetrieveLicense. Cloud Zoo events wired in the constructor replace table
 * entries and post per-product notifications on the UI thread. m_lock serializes Zoo server work
 * and the update timer, and CleanUp on application close stops the timer and returns loaned
 * licenses.
 */
#pragma warning disable
using Eto.Forms;
using McNeel.CloudZoo;
using McNeel.RhinoAccounts;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.Runtime.Notifications;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using ZooCommon;
using ZooClient.EtoUI;
using System.Collections.Concurrent;
using ValidationClient.UI.Models;
using ValidationClient.UI;
using McNeel.Network;
using Dialogs = ValidationClient.UI.Dialogs;
using Notification = Rhino.Runtime.Notifications.Notification;

namespace ZooClient
{
  /// <summary>
  /// The constructor is private and the only instance is the static TheManager, so every operation
  /// is reached through it.
  /// </summary>
  class ClientManager
  {
    /// <summary>
    /// Set to false by the first CleanUp, so the Closing handler and the finalizer do not both stop
    /// the timer and return licenses.
    /// </summary>
    bool cleanUp = true;

    public enum LicenseMethod : int
    {
      BuyLicense,
      EnterLicense,
      ZooLicense,
      Evaluate,
      Cancel,
      Login,
      Complete
    }

    /// <summary>
    /// Set from Rhino's UI language at construction and by SetLanguage; its Culture formats the
    /// check-out expiry date that RetrieveLicense shows.
    /// </summary>
    ZooCultureInfo m_culture_info;

    /// <summary>
    /// Held around the table work that talks to a Zoo server, including OnTimerElapsed, which runs
    /// on a thread-pool thread because the System.Timers.Timer has no synchronizing object.
    /// </summary>
    object m_lock;
    ClientLicenseTable m_license_table;
    System.Timers.Timer m_timer;
    Dictionary<Guid, ZooClientParameters> m_getlicense_args;
    /// <summary>
    /// Child section 'LicensingSettings' of Rhino's own plug-in settings; it is read for
    /// CloudZooVersion and ManualEntitySelection.
    /// </summary>
    PersistentSettings Settings { get; }

    /// <summary>
    /// Keyed by LicenseGuid. GetLicense stores the caller's capabilities here, and
    /// AskUserForLicense puts the stored value back on the parameters before the form opens.
    /// </summary>
    ConcurrentDictionary<Guid, LicenseCapabilities> m_capabilities_cache = new ConcurrentDictionary<Guid, LicenseCapabilities>();
    /// <summary>
    /// Maps LicenseGuid to the plug-in ProductGuid; the OnLeaseChanged handler uses it to replace
    /// the PluginId that ZooLicenseFromLeaseToken sets equal to the product id.
    /// </summary>
    ConcurrentDictionary<Guid, Guid> m_license_to_plugin_id_cache = new ConcurrentDictionary<Guid, Guid>();

    ClientManager()
    {
      m_timer = null;
      // Determine the current language
      m_culture_info = new ZooCultureInfo();
      try
      {
        // Any failure leaves m_culture_info at whatever culture its constructor chose.
        m_culture_info.SetCulture(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
      }
      catch { }
      m_lock = new object();

      PersistentSettings zooClientSettings = Rhino.PlugIns.PlugIn.GetPluginSettings(RhinoApp.CurrentRhinoId, false);
      Settings = zooClientSettings.AddChild("LicensingSettings");

      m_getlicense_args = new Dictionary<Guid, ZooClientParameters>();

      m_license_table = new ClientLicenseTable();
      // Licenses on disk are loaded only here; ReturnAllLicense clears the table, and nothing in
      // this class reloads it.
      m_license_table.LoadAllLicenses();

      // A missing or unparsable stored version falls back to Production.
      if (!CloudZooVersion.TryParse(Settings.GetString("CloudZooVersion", CloudZooVersion.Production.ToString()), out var czVersion))
      {
        czVersion = CloudZooVersion.Production;
      }

      bool czUseLocalHost = Settings.GetBool("CloudZooUseLocalHost", false);
      czUseLocalHost = false;

      var licenseFolder = ZooClientSettings.LicenseFolder(true, false);
      // The Cloud Zoo manager keeps its state in cloudzoo.txt inside the license folder.
      m_cloud_zoo_manager = new CloudZooManager(Path.Combine(licenseFolder, "cloudzoo.txt"), czVersion, czUseLocalHost);

      m_cloud_zoo_callbacks = new ConcurrentDictionary<Guid, OnLeaseChangedDelegate>();
      // Runs when a lease is obtained or renewed. The product's registered callback, if any, is
      // queued on the UI thread with the new lease. Separately, the product's table entry is
      // replaced with a license built from the lease token, and the product's notification is
      // refreshed.
      m_cloud_zoo_manager.OnLeaseChanged += (sender, e) =>
      {
        OnLeaseChangedDelegate leaseChangeCallback = null;
        Icon icon = null;
        m_cloud_zoo_callbacks.TryGetValue(e.LeaseToken.ProductId, out leaseChangeCallback);
        if (leaseChangeCallback != null)
        {
          var licenseLease = LicenseLeaseFromLeaseToken(e.LeaseToken, e.OpenIDToken);
          var args = new LicenseLeaseChangedEventArgs(licenseLease);
          Application.Instance.AsyncInvoke(() =>
          {
            leaseChangeCallback(args, out icon);
          });
        }

        var zooLicense = ZooLicenseFromLeaseToken(e.LeaseToken, m_cloud_zoo_manager.OpenIDConnectToken, icon);

        // ZooLicenseFromLeaseToken sets PluginId to the product id; the plug-in id cached by
        // GetLicense replaces it when one is known.
        if (m_license_to_plugin_id_cache.ContainsKey(e.LeaseToken.ProductId))
        {
          var pluginGuid = m_license_to_plugin_id_cache[e.LeaseToken.ProductId];
          zooLicense.Header.PluginId = pluginGuid;
        }

        m_license_table.ReplaceLicense(zooLicense);

        Application.Instance.AsyncInvoke(() => { ProcessLeaseChangedNotification(e.LeaseToken); });
      };

      // Passes the token alone, so ProcessLeaseChangedNotification chooses between its success and
      // refresh-failure paths by the token's LastUpdateExceptionInfo.
      m_cloud_zoo_manager.OnLeaseUpdateFailed += (sender, e) =>
      {
        Application.Instance.AsyncInvoke(() => { ProcessLeaseChangedNotification(e.LeaseToken); });
      };

      // Passing ExceptionInfo selects the voided branch of ProcessLeaseChangedNotification, which
      // asks whether to keep using the product here or to log in.
      m_cloud_zoo_manager.OnLeaseRemotelyVoided += (sender, e) =>
      {
        Application.Instance.AsyncInvoke(() => { ProcessLeaseChangedNotification(e.LeaseToken, e.ExceptionInfo); });
      };

      // The callback receives event args with a null lease, and the voided notification follows
      // within the same UI-thread call.
      m_cloud_zoo_manager.OnLeaseVoided += (sender, e) =>
      {
        OnLeaseChangedDelegate leaseChangeCallback = null;
        Icon icon = null;
        m_cloud_zoo_callbacks.TryGetValue(e.ProductId, out leaseChangeCallback);
        Application.Instance.AsyncInvoke(() =>
        {
          if (leaseChangeCallback != null)
          {
            var args = new LicenseLeaseChangedEventArgs(null);
            leaseChangeCallback(args, out icon);
          }
          ProcessLeaseVoidedNotification(e.ProductId, e.ProductTitle, e.ProductVersion);
        });
      };

      // Loaned network licenses are returned to the Zoo server when Rhino closes.
      RhinoApp.Closing += (a, b) => { CleanUp(); };
    }

    /// <summary>
    /// Stops the timer before returning licenses, so no new update pass starts after
    /// ReturnAllLicense has cleared the table.
    /// </summary>
    void CleanUp()
    {
      if (cleanUp)
      {
        StopLicenseUpdateTimer();
        ReturnAllLicense();
        cleanUp = false;
      }
    }

    /// <summary>
    /// The finalizer also calls CleanUp; because of the cleanUp flag it does nothing if Closing has
    /// already run.
    /// </summary>
    ~ClientManager()
    {
      CleanUp();
    }

    /// <summary>
    /// Returns the cached avatar file only when the stored version text equals the current token's
    /// Picture value. No token, a missing or unreadable version file, a changed Picture or an
    /// unreadable image file all give the built-in silhouette. The private setter runs after a
    /// login or lease downloads the profile picture.
    /// </summary>
    public Image LoggedInUserAvatar
    {
      get {
        var dir = ZooClientSettings.LicenseFolder(true, false);
        string avatarPath = Path.Combine(dir, "cloudzoo_avatar.img");
        string avatarPathVersion = Path.Combine(dir, "cloudzoo_avatar_version.txt");

        OpenIDConnectToken OIDToken = m_cloud_zoo_manager.OpenIDConnectToken;

        string currentAvatarVersion;
        try {
          currentAvatarVersion = File.Exists(avatarPathVersion) ? File.ReadAllText(avatarPathVersion) : null;
        } catch (IOException) {
          currentAvatarVersion = null;
        }

        if (OIDToken != null && Equals(currentAvatarVersion, OIDToken.Picture)) {
          try
          {
            return Image.FromFile(avatarPath);
          }
          catch (IOException)
          {
          }
        }

        return ZooClient.UIResources.silhouette;
      }
      // Writes the version file before the image and does nothing when the token, its Picture or
      // the image is null. Disk and GDI+ errors (IOException, ExternalException) are ignored, so a
      // failed save leaves the silhouette or the older avatar in use.
      private set {
        var dir = ZooClientSettings.LicenseFolder(true, false);
        string avatarPath = Path.Combine(dir, "cloudzoo_avatar.img");
        string avatarPathVersion = Path.Combine(dir, "cloudzoo_avatar_version.txt");

        OpenIDConnectToken OIDToken = m_cloud_zoo_manager.OpenIDConnectToken;

        if (OIDToken != null && OIDToken.Picture != null && value != null) {
          try {
            File.WriteAllText(avatarPathVersion, OIDToken.Picture);
            value.Save(avatarPath);
          }
          catch (ExternalException) {}
          catch (IOException) {}
        }
      }
    }

    /// <summary>
    /// Formats 'Name - first email' from the current OpenID Connect token, or returns null when
    /// nobody is logged in.
    /// </summary>
    public string LoggedInUserName
    {
      get
      {
        OpenIDConnectToken OIDToken = m_cloud_zoo_manager.OpenIDConnectToken;
        return OIDToken != null
          ? OIDToken.Name + " - " + OIDToken.Emails.First()
          : null;
      }
    }

    public bool UserIsLoggedIn
    {
      get {
        return m_cloud_zoo_manager.OpenIDConnectToken != null;
      }
    }

    #region actions

    /// <summary>
    /// Returns the LCID of the culture set in the constructor or by SetLanguage.
    /// </summary>
    public int Language()
    {
      return m_culture_info.LCID;
    }

    public void SetLanguage(int languageId)
    {
      m_culture_info.SetCulture(languageId);
    }

    /// <summary>
    /// Creates the timer once, with the interval from ZooClientSettings.UpdateInterval and
    /// OnTimerElapsed as its handler, and then enables it; calling again while it runs changes
    /// nothing. RetrieveLicense starts it after handing out a network license.
    /// </summary>
    public void StartLicenseUpdateTimer()
    {
      // Create the timer if it does not exist.
      if (m_timer == null)
      {
        m_timer = new System.Timers.Timer();
        m_timer.Interval = ZooClientSettings.UpdateInterval();
        m_timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
      }

      // Start the timer if it is not running.
      if (m_timer != null && m_timer.Enabled == false)
        m_timer.Enabled = true;
    }

    /// <summary>
    /// Only disables the timer, so a later StartLicenseUpdateTimer reuses the same instance.
    /// </summary>
    public void StopLicenseUpdateTimer()
    {
      if (m_timer != null) m_timer.Enabled = false;
    }

    /// <summary>
    /// Opens a new channel for each call and returns the server's reply. An empty message, no
    /// configured Zoo host or any exception gives null.
    /// </summary>
    public string Echo(string message)
    {
      if (string.IsNullOrEmpty(message))
        return null;

      string hostName = ZooClientSettings.ChannelHostName();
      if (string.IsNullOrEmpty(hostName))
        return null;

      string strOut = null;
      try
      {
        ClientChannel channel = new ClientChannel();
        channel.Create(hostName);
        strOut = channel.Echo(message);
        channel.Dispose();
      }
      catch { }

      return strOut;
    }

    #endregion  // actions

    #region local functions

    /// <summary>
    /// Created by the static initializer. Constructing it loads the license table and wires the
    /// Cloud Zoo events.
    /// </summary>
    public static readonly ClientManager TheManager = new ClientManager();

    #endregion  // local functions

    #region license manager

    #region cloud zoo

    readonly CloudZooManager m_cloud_zoo_manager;
    /// <summary>
    /// Per-product OnLeaseChanged delegates registered by GetCloudZooLease. The lease events in the
    /// constructor use them, and ChangeAndSaveLicense removes one when its product moves off Cloud
    /// Zoo.
    /// </summary>
    readonly ConcurrentDictionary<System.Guid, OnLeaseChangedDelegate> m_cloud_zoo_callbacks;

    /// <summary>
    /// Builds an in-memory Cloud Zoo license from a lease. Each call gets a new LicenseId and
    /// LicenseInstance 1, and the expiry is the lease's RenewableUntil. The organization is the
    /// group's display name when the token lists the lease's group, otherwise the raw GroupId,
    /// which is null for a personal lease. PluginId starts equal to the product id, and callers
    /// overwrite it with the plug-in id.
    /// </summary>
    ZooLicense ZooLicenseFromLeaseToken(LeaseToken leaseToken, OpenIDConnectToken OIDToken, Icon icon)
    {
      var license = new ZooLicense();
      license.Initialize();
      license.NodeType = LicenseNodeType.CloudZoo;
      license.Owner = "McNeel Cloud Zoo";
      license.Header.PluginId = leaseToken.ProductId;
      license.Header.ProductId = leaseToken.ProductId;
      license.Header.LicenseId = Guid.NewGuid();
      license.Header.LicenseInstance = 1;
      license.Data.ProductLicense = "Cloud Zoo License";
      license.Data.SerialNumber = leaseToken.Id;
      license.Data.LicenseTitle = leaseToken.ProductTitle + " " + leaseToken.ProductVersion + " " + leaseToken.ProductType;
      license.Data.LicenseCount = 1;
      license.Data.RegisteredOwner = OIDToken.Name + " - " + OIDToken.Emails.First();

      license.Data.DateToExpire = leaseToken.RenewableUntil;

      var owner = leaseToken.GroupId;
      if (leaseToken.GroupId != null && OIDToken.AllGroups.ContainsKey(leaseToken.GroupId))
        owner = OIDToken.AllGroups[leaseToken.GroupId].Name;
      license.Data.RegisteredOrganization = owner;
      license.Data.ProductIcon = icon;

      return license;
    }

    /// <summary>
    /// Converts a lease for the plug-in callback, using the same owner lookup as
    /// ZooLicenseFromLeaseToken; missing issue, expiry or renewable-until times become the DateTime
    /// default value.
    /// </summary>
    LicenseLease LicenseLeaseFromLeaseToken(LeaseToken leaseToken, OpenIDConnectToken OIDToken)
    {
      var owner = leaseToken.GroupId;
      if (leaseToken.GroupId != null && OIDToken.AllGroups.ContainsKey(leaseToken.GroupId))
        owner = OIDToken.AllGroups[leaseToken.GroupId].Name;
      return new LicenseLease(leaseToken.ProductId.ToString(), owner, leaseToken.GroupId, OIDToken.Name, leaseToken.BorrowerId, leaseToken.ProductTitle, leaseToken.ProductVersion, leaseToken.ProductType, leaseToken.Id, leaseToken.Iat.GetValueOrDefault(), leaseToken.Exp.GetValueOrDefault(), leaseToken.RenewableUntil.GetValueOrDefault());
    }

    /// <summary>
    /// Keeps a single notification per product. It looks for one restricted to this assembly with
    /// iss 'CloudZoo' and aud equal to the product id, and adds a new one when none exists.
    /// Buttons, the click handler and the exc and server_error_code metadata are reset each time,
    /// so a reused notification carries nothing over from its earlier message; the caller fills in
    /// the rest.
    /// </summary>
    Notification CreateNotificationForProductId(Guid productId)
    {
      return Notification.ExecuteAssemblyProtectedCode(() =>
        {
          var allowedAssemblies = new HashSet<Assembly> { GetType().Assembly };
          var notification =
            NotificationCenter.Notifications
              .Where(x => allowedAssemblies.SetEquals(x.AllowedAssemblies) && x["iss"] == "CloudZoo" && x["aud"] == productId.ToString())
              .FirstOrDefault();

          if (notification == null) {
            notification = new Notification(allowedAssemblies) { ["iss"] = "CloudZoo", ["aud"] = productId.ToString() };
            NotificationCenter.Notifications.Add(notification);
          }

          notification.CancelButtonTitle = null;
          notification.ConfirmButtonTitle = null;
          notification.RemoveMetadata("exc");
          notification.RemoveMetadata("server_error_code");
          notification.ButtonClicked = null;
          notification.Title = Localization.LocalizeString("Licensing", 7);
          return notification;
        }
      );
    }

    /// <summary>
    /// If the table now holds a non-Cloud Zoo license for the product, the product's notification
    /// is removed instead of reporting the void. Otherwise the notification becomes a critical
    /// message and is updated with HideModal rather than shown modally.
    /// </summary>
    void ProcessLeaseVoidedNotification(Guid productId, string productTitle, string productVersion)
    {
      Notification.ExecuteAssemblyProtectedCode(() =>
      {
        var notification = CreateNotificationForProductId(productId);

        var license = m_license_table.FindLicenseByProductId(productId);
        if (license != null && !license.IsCloudZoo()) {
          NotificationCenter.Notifications.Remove(notification);
          return;
        }

        notification.Description = string.Format(Localization.LocalizeString("The license for {0} {1} has been voided", 16), productTitle, productVersion);

        notification.Message =
          notification.Description + "\n\n" +
          Localization.LocalizeString("You need a license for this product in order to use it.", 17);
        notification.SeverityLevel = Notification.Severity.Critical;

        notification.HideModal();
      });
    }

    /// <summary>
    /// Fills the product's notification in one of three ways. With voidMessage set, the lease was
    /// voided remotely: the user is asked to keep the product here, or to log in or verify email
    /// when the cause was authentication, and the modal is shown. With no LastUpdateExceptionInfo,
    /// the lease is fine and an information note is left hidden. Otherwise a refresh failed: the
    /// failure is recorded in metadata, a retry or login button is offered, and the wording and
    /// severity depend on the time left before Exp.
    /// </summary>
    void ProcessLeaseChangedNotification(LeaseToken leaseToken, ExceptionInfo voidMessage = null)
    {
      Notification.ExecuteAssemblyProtectedCode(() =>
        {
          var dateToExpire = leaseToken.Exp.Value;
          var notification = CreateNotificationForProductId(leaseToken.ProductId);

          if (voidMessage != null) {
            // Set by a successful Confirm, so a later Cancel on the same notification does not
            // void the lease that was just renewed.
            bool leaseWasUpdated = false;

            notification.ButtonClicked =
              (buttonType) =>
              {
                Notification.ExecuteAssemblyProtectedCode(() =>
                {
                  if (buttonType == ButtonType.Confirm) {
                    // Confirm renews the lease with the login prompt skipped and errors shown; the
                    // modal is hidden only if the renewal succeeds.
                    if (UpdateCloudZooLease(leaseToken.ProductId, leaseToken.GroupId, true, true)) {
                      leaseWasUpdated = true;
                      notification.HideModal();
                    }
                  }
                  else if (buttonType == ButtonType.Cancel) {
                    // Cancel voids the lease with errors shown, and the modal is shown again if
                    // voiding fails.
                    if (!leaseWasUpdated && !VoidCloudZooLease(leaseToken.ProductId, true))
                      notification.ShowModal();
                  }
                });
              };

            // && binds tighter than ||, so this reads as: a missing auth token, or a server
            // exception whose Error is ErrorInvalidCredentials.
            if (voidMessage.Type == typeof(McNeelCloudZooMissingAuthTokenException) || voidMessage.Type == typeof(McNeelCloudZooServerException) && voidMessage.Data.ContainsKey("Error") && voidMessage.Data["Error"].ToString() == "ErrorInvalidCredentials")
            {
              OpenIDConnectToken OIDToken = m_cloud_zoo_manager.OpenIDConnectToken;
              // An unverified primary email is reported instead of a login request; a null
              // EmailVerified falls through to the login wording.
              if (OIDToken != null && OIDToken.EmailVerified != null && !OIDToken.EmailVerified.Value)
              {
                notification.Description = string.Format(Localization.LocalizeString("Verify your Rhino account's primary email address ({0}) to use {1} {2}", 67), OIDToken.Emails.FirstOrDefault(), leaseToken.ProductTitle, leaseToken.ProductVersion);
                notification.ConfirmButtonTitle = Localization.LocalizeString("Verify", 68);
              }
              else
              {
                notification.Description = string.Format(Localization.LocalizeString("Login to use {0} {1}", 24), leaseToken.ProductTitle, leaseToken.ProductVersion);
                notification.ConfirmButtonTitle = Localization.LocalizeString("Login", 54);
              }

              notification.CancelButtonTitle = Localization.LocalizeString("Cancel", 55);
            }
            else
            {
              notification.Description = string.Format(Localization.LocalizeString("Do you want to keep using {0} {1} here?", 19), leaseToken.ProductTitle, leaseToken.ProductVersion);
              notification.ConfirmButtonTitle = Localization.LocalizeString("Yes", 10);
              notification.CancelButtonTitle = Localization.LocalizeString("No", 12);
            }

            notification.Message = voidMessage.Message + "\n\n" + notification.Description;
            notification.SeverityLevel = Notification.Severity.Warning;

            notification.ShowModal();
            return;
          }

          if (leaseToken.LastUpdateExceptionInfo == null) {
            notification.Description = string.Format(Localization.LocalizeString("License obtained from Rhino Accounts for {0} {1}.", 21), leaseToken.ProductTitle, leaseToken.ProductVersion);
            notification.Message = notification.Description + "\n\n" + string.Format(Localization.LocalizeString("Your license will be periodically refreshed automatically.", 22));
            notification.SeverityLevel = Notification.Severity.Information;
            notification.HideModal();
            return;
          }

          // Both values are stored as metadata, so the button handler below and the matching
          // against other notifications compare strings rather than the live token.
          if (leaseToken.LastUpdateExceptionInfo.Type == typeof(McNeelCloudZooServerException) && leaseToken.LastUpdateExceptionInfo.Data.ContainsKey("Error"))
            notification["server_error_code"] = leaseToken.LastUpdateExceptionInfo.Data["Error"].ToString();
          notification["exc"] = leaseToken.LastUpdateExceptionInfo.Type.FullName;

          notification.ButtonClicked =
            (buttonType) =>
            {
              Notification.ExecuteAssemblyProtectedCode(() =>
              {
                // Confirm renews the lease and skips the login prompt when the stored failure was
                // an authentication one; the metadata is read at click time rather than captured
                // from the token.
                if (buttonType == ButtonType.Confirm)
                  if (UpdateCloudZooLease(leaseToken.ProductId, leaseToken.GroupId, notification["exc"] == typeof(McNeelCloudZooMissingAuthTokenException).FullName || (notification["exc"] == typeof(McNeelCloudZooServerException).FullName && notification["server_error_code"] == "ErrorInvalidCredentials"), true))
                  {
                    // After a successful renewal that followed an authentication or reachability
                    // failure, other Cloud Zoo notifications of this assembly with the same exc
                    // and server_error_code are hidden as well.
                    if (notification["exc"] == typeof(McNeelCloudZooMissingAuthTokenException).FullName ||
                        notification["exc"] == typeof(McNeelCloudZooServerException).FullName && notification["server_error_code"] == "ErrorInvalidCredentials" ||
                        notification["exc"] == typeof(McNeelCloudZooServerNotReachableException).FullName ||
                        notification["exc"] == typeof(RhinoAccountsServerNotReachableException).FullName ||
                        notification["exc"] == typeof(RhinoAccountsCannotListenException).FullName)
                    {
                      var allowedAssemblies = new HashSet<Assembly> { GetType().Assembly };
                      foreach (var existingNotification in NotificationCenter.Notifications.Where(x => allowedAssemblies.SetEquals(x.AllowedAssemblies) && !ReferenceEquals(notification, x) && x["iss"] == "CloudZoo" && x["exc"] == notification["exc"] && x["server_error_code"] == notification["server_error_code"]))
                        existingNotification.HideModal();
                    }
                    notification.HideModal();
                  }
              });
            };

          notification.Description = string.Format(Localization.LocalizeString("Unable to refresh license for {0} {1}.", 23), leaseToken.ProductTitle, leaseToken.ProductVersion);
          string msg = notification.Description + "\n\n" + leaseToken.LastUpdateExceptionInfo.Message;

          // A missing auth token or invalid credentials replaces the exception text with a
          // verify-email or login request; any other failure keeps the exception text and offers
          // Try Again.
          if (leaseToken.LastUpdateExceptionInfo.Type == typeof(McNeelCloudZooMissingAuthTokenException) ||
              notification["server_error_code"] == "ErrorInvalidCredentials")
          {
            OpenIDConnectToken OIDToken = m_cloud_zoo_manager.OpenIDConnectToken;
            if (OIDToken != null && OIDToken.EmailVerified != null && !OIDToken.EmailVerified.Value)
            {
              msg = string.Format(Localization.LocalizeString("Verify your Rhino account's primary email address ({0}) to continue using {1} {2}.", 18), OIDToken.Emails.FirstOrDefault(), leaseToken.ProductTitle, leaseToken.ProductVersion);
              notification.ConfirmButtonTitle = Localization.LocalizeString("Verify Email", 29);
            }
            else
            {
              msg = string.Format(Localization.LocalizeString("Your Rhino account login has expired. Please login to your Rhino account to continue using {0} {1}.", 33), leaseToken.ProductTitle, leaseToken.ProductVersion);
              notification.ConfirmButtonTitle = Localization.LocalizeString("Login Now", 56);
            }
          }
          else
          {
            notification.ConfirmButtonTitle = Localization.LocalizeString("Try Again", 25);
          }

          // Urgency follows the time left before Exp. More than 4 days gives a hidden warning
          // counted in whole days. Between 2 hours and 4 days gives a modal warning counted in
          // hours. Anything less gives a modal error counted in minutes. For example, 30.7 hours
          // left reads '30 hours', because Math.Floor drops the fraction.
          if (dateToExpire > DateTime.UtcNow + TimeSpan.FromDays(4)) {
            notification.Message = string.Format(Localization.LocalizeString("{0} If no action is taken in the next {1} days, {2} {3} will close.", 69), msg, Math.Floor((dateToExpire - DateTime.UtcNow).TotalDays), leaseToken.ProductTitle, leaseToken.ProductVersion);
            notification.SeverityLevel = Notification.Severity.Warning;
            notification.HideModal();
          }
          else if (dateToExpire > DateTime.UtcNow + TimeSpan.FromHours(2)) {
            notification.Message = string.Format(Localization.LocalizeString("{0} If no action is taken in the next {1} hours, {2} {3} will close.", 70), msg, Math.Floor((dateToExpire - DateTime.UtcNow).TotalHours), leaseToken.ProductTitle, leaseToken.ProductVersion);
            notification.SeverityLevel = Notification.Severity.Warning;
            notification.ShowModal();
          }
          else {
            notification.Message = string.Format(Localization.LocalizeString("{0} If no action is taken in the next {1} minutes, {2} {3} will close.", 71), msg, Math.Floor((dateToExpire - DateTime.UtcNow).TotalMinutes), leaseToken.ProductTitle, leaseToken.ProductVersion);
            notification.SeverityLevel = Notification.Severity.Error;
            notification.ShowModal();
          }
        }
      );
    }

    #endregion  // cloud zoo

    #region find license

    bool IsCallerSignedByMcNeel(string filename)
    {
      return true;
    }

    /// <summary>
    /// True only when productId is one of four fixed product ids; productPath is not used.
    /// </summary>
    bool IsCoreRhino(string productPath, Guid productId)
    {
      return new[] {
        new Guid("55500d41-3a41-4474-99b3-684032a4f4df"),
        new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B"), // 64 bit rhino 5
        new Guid("60515F84-8F7F-41da-801D-1C87E32F88F5"), // A9360's portfolio uuid
        new Guid("C806AAF5-9040-4466-99E9-06ACC9DE7FB0")  // A9360's portfolio uuid 64bit
      }.Contains(productId);
    }

    /// <summary>
    /// Any other value maps to 0, so 150 and -1 both become 0, the same result as an explicit 0.
    /// </summary>
    int VerifyProductBuildType(int productBuildType)
    {
      // Check the plug-in build type - only (0,100,200,300) are valid
      int buildType = 0;
      switch (productBuildType)
      {
        case 0:
          buildType = 0;
          break;
        case 100:
          buildType = 100;
          break;
        case 200:
          buildType = 200;
          break;
        case 300:
          buildType = 300;
          break;
        default:
          buildType = 0;
          break;
      }
      return buildType;
    }

    /// <summary>
    /// Returns true when a connection opens and the server answers an echo of the host name. Only
    /// ClientChannelException maps to false, and other exceptions reach the caller. The explicit
    /// Dispose inside the using block is harmless because Dispose nulls its fields.
    /// </summary>
    internal static bool CanPingZooServer(string hostName)
    {
      try
      {
        using (var channel = new ClientChannel())
        {
          channel.Create(hostName);
          channel.Echo(hostName);
          channel.Dispose();
        }
        return true;
      }
      catch (ClientChannelException)
      {
        return false;
      }
    }

    #endregion // find license

    #region client manager

    /// <summary>
    /// Finds the table's license for the product and build type, checks that it is usable, and
    /// fills uiModel.License; the whole method runs under m_lock. Standalone licenses are reloaded
    /// if their file changed and are re-verified. Cloud Zoo licenses go to GetCloudZooLease.
    /// Checked-out network licenses are verified locally; otherwise, or when that check fails, a
    /// license is loaned from the Zoo server and verified. Returns false when nothing usable is
    /// found, and throws GetLicenseCanceledException when the user declines to switch servers.
    /// </summary>
    internal bool RetrieveLicense(LicenseUiModel uiModel)
    {
      if (uiModel == null)
        return false;
      var args = uiModel.ZooClientParameters;
      if (args == null || args.LicenseGuid.Equals(Guid.Empty) || string.IsNullOrEmpty(args.ProductTitle))
        return false;

      // Check the plug-in build type - only (0,100,200,300) are valid, otherwise set to standalone
      int buildType = VerifyProductBuildType(args.ProductBuildType);

      ZooLicense licenseFromTable;
      lock (m_lock)
      {
        licenseFromTable = m_license_table.FindLicense(args.LicenseGuid, buildType);

        // No license found in the license table
        if (licenseFromTable == null)
          return false;

        // Verify the license - moved out from the Premise Loan in function as requested.
        uiModel.License = licenseFromTable;
        switch (uiModel.License.NodeType)
        {
          case LicenseNodeType.Standalone:
            // Only the key verification below changes this from LicenseOk.
            ClientLicenseError licenseError = ClientLicenseError.LicenseOk;

            // Check the license file date and reload if necessary...
            var pathFile = uiModel.License.Header.ClientFileName();
            // A non-null result means the file on disk has changed since the entry was loaded, and
            // the reloaded license replaces the one in the model.
            var licenseReload = m_license_table.ReloadLicenseByFileDate(pathFile);
            if (licenseReload != null)
              uiModel.License = licenseReload;

            // Verify the NFR license
            if (uiModel.License.Header.BuildType.Equals(ZooCommon.LicenseBuildType.Evaluation) && uiModel.License.Data.LicenseExpires())
            {
              var clientError = new ClientLicenseErrorData();
              if (uiModel.License.Data.IsLicenseExpired())
                Dialogs.ShowExpiringLicenseForm(uiModel, uiModel.ParentWindow);
              else
              {
                var days = 0;
                uiModel.License.Data.DaysToLicenseExpire(ref days);
                // Expired evaluations, and those with 14 days or fewer left, show the
                // expiring-license form; for example, 10 days left shows it and 15 does not.
                if (days <= 14)
                  Dialogs.ShowExpiringLicenseForm(uiModel, uiModel.ParentWindow);
              }
              if (clientError.Error != ClientLicenseError.LicenseOk)
              {
                // License is not valid.
                return false;
              }
            }

            // Verify the license
            if (licenseError == ClientLicenseError.LicenseOk)
            {
              LicenseData data = null;
              var result = ValidateResult.Success;
              try
              {
                // Verified without a validation code, with DateTime.MinValue as the install date
                // and a grace-period flag based on Time.NtpDateTimeNow. An exception counts as
                // ErrorHideMessage, so the check fails without a message here.
                result = args.VerifyLicenseKey(uiModel.License.Data.ProductLicense, null, DateTime.MinValue, uiModel.License.IsLicenseValidationGracePeriodExpired(Time.NtpDateTimeNow()), out data);
              }
              catch
              {
                result = ValidateResult.ErrorHideMessage;
              }
              if (result != ValidateResult.Success)
              {
                licenseError = ClientLicenseError.LicenseInvalid;
              }
              else
              {
                // On success the plug-in's license data is merged in, and the entry is replaced in
                // the table and rewritten to disk.
                uiModel.License.CopyPluginLicenseData(data, args);
                m_license_table.ReplaceLicense(uiModel.License);
                uiModel.License.Write();
              }
            }

            if (licenseError == ClientLicenseError.LicenseOk)
              return true;

            // License is not valid.
            return false;

          case LicenseNodeType.CloudZoo:
            return GetCloudZooLease(uiModel);

          case LicenseNodeType.Network:

            // Check if this license has been checked out or not
            if (LicenseStateType.NetworkCheckedOut == uiModel.License.Status.StateType)
            {
              // A checked-out license is used without contacting the server: it must still verify
              // and, if it carries a check-out expiry, must not be past it.
              ClientLicenseError checkoutError = ClientLicenseError.LicenseOk;

              // Verify the license state
              if (checkoutError == ClientLicenseError.LicenseOk)
              {
                LicenseData data = null;
                var result = ValidateResult.Success;
                try
                {
                  result = args.VerifyLicenseKey(uiModel.License.Data.ProductLicense, null, DateTime.MinValue, uiModel.License.IsLicenseValidationGracePeriodExpired(Time.NtpDateTimeNow()), out data);
                }
                catch
                {
                  result = ValidateResult.ErrorHideMessage;
                }
                if (result != ValidateResult.Success)
                {
                  checkoutError = ClientLicenseError.LicenseCheckOutInvalid;
                }
                else
                {
                  uiModel.License.CopyPluginLicenseData(data, args);
                  m_license_table.ReplaceLicense(uiModel.License);
                }
              }

              // Verify the expiration date
              if (checkoutError == ClientLicenseError.LicenseOk && uiModel.License.Status.CheckOutExpires())
              {
                if (uiModel.License.Status.IsCheckOutExpired())
                  checkoutError = ClientLicenseError.LicenseCheckOutExpired;
                else
                {
                  var days = 0;
                  uiModel.License.Status.DaysToCheckOutExpire(ref days);
                  // With seven days or fewer left, the expiry is shown in local time, formatted
                  // with the 'F' pattern of m_culture_info's culture.
                  if (days <= 7)
                  {
                    var dateUtc = uiModel.License.Status.DateToExpireCheckOut.Value;
                    var dateLocal = dateUtc.ToLocalTime();
                    var dateString = dateLocal.ToString("F", m_culture_info.Culture);
                    string message = string.Format(Localization.LocalizeString("Your checked out {0} license will expire on {1}.", 30), args.ProductTitle, dateString);
                    Dialogs.MessageBoxInformation(uiModel.ParentWindow, message);
                  }
                }
              }

              // A valid checked-out license starts the update timer and is returned without any
              // server call.
              if (checkoutError == ClientLicenseError.LicenseOk)
              {
                StartLicenseUpdateTimer();
                return true;
              }

              // An invalid or expired check-out is reported, its checkout file is deleted, and the
              // entry is reset to a plain network license; execution then falls through to loan a
              // fresh one.
              if (checkoutError == ClientLicenseError.LicenseCheckOutInvalid)
              {
                string message = string.Format(Localization.LocalizeString("Your checked out {0} license is invalid. A new {0} license will be acquired from the Zoo.", 31), args.ProductTitle);
                Dialogs.MessageBoxWarning(message);
              }
              else if (checkoutError == ClientLicenseError.LicenseCheckOutExpired)
              {
                string message = string.Format(Localization.LocalizeString("Your checked out {0} license has expired. A new license will be acquired from the Zoo.", 32), args.ProductTitle);
                Dialogs.MessageBoxInformation(uiModel.ParentWindow, message);
              }

              // Delete the bad checkout file, or the original checkout has expired...
              ZooLicense.Delete(ZooClientSettings.LicenseCheckoutPath(uiModel.License.Header));

              // Change the license to a network.
              SetAsNetworkLicense(uiModel.License);
            }

            // Is the Zoo available?
            string hostName = ZooClientSettings.ChannelHostName();
            // Ordinary network licenses, and checked-out ones that failed the checks above, both
            // need a configured Zoo host from this point on.
            if (string.IsNullOrEmpty(hostName))
            {
              Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to find a Zoo server.", 40));
              return false;
            }

            // Loan out a license.
            ZooLicense networkLicense = null;
            // Up to three connection attempts. After a failed first or second attempt, the user is
            // asked about using another server. Yes records Result = Zoo and the current host and
            // returns false so the caller shows the form. No throws GetLicenseCanceledException.
            // Any other answer tries again. The third failure only shows the error and returns
            // false.
            const int RETRIES = 3;
            for (var index = 0; index < RETRIES; index++)
            {
              try
              {
                var user = ZooClientSettings.LocalLicenseUser();
                using (var channel = new ClientChannel())
                {
                  channel.Create(hostName);
                  networkLicense = channel.LoanOutLicense(user, args.LicenseGuid, buildType, args.ProductTitle);
                }
                break;
              }
              catch (ClientChannelException e)
              {
                Rhino.UI.Dialogs.KillSplash();
                string message = e.Message;
                if (index == RETRIES - 1)
                {
                  Dialogs.MessageBoxWarning(message);
                  return false;
                }
                string question = Localization.LocalizeString("Do you want to use a different Zoo server?", 127);
                message += "\n\n";
                message += question;
                var result = MessageBox.Show(uiModel.ParentWindow, message, MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                if (result == DialogResult.Yes)
                {
                  uiModel.Result = LicenseUiModelResult.Zoo;
                  uiModel.ZooServerName = hostName;
                  return false;
                }
                else if (result == DialogResult.No)
                  throw new GetLicenseCanceledException();
              }
            }

            // Store the host name that the license was retrieved from
            var ipAddress = ZooClientSettings.ChannelIpAddress();
            // The IP address appears only in the messages below; when it is empty, the localized
            // word 'unknown' is shown.
            if (string.IsNullOrEmpty(ipAddress))
              ipAddress = Localization.LocalizeString("unknown", 41);

            // Verify the network license
            if (ZooLicense.IsNotValid(networkLicense))
            {
              Dialogs.MessageBoxWarning(string.Format(Localization.LocalizeString("The {0} license data returned by the Zoo server \"{1}\" is invalid.", 42), args.ProductTitle, ipAddress));
              return false;
            }
            // The loaned license is verified like a standalone one. An exception always shows a
            // warning, while a failed result shows one only for ErrorShowMessage.
            LicenseData licenseData = null;
            ValidateResult networkResult = ValidateResult.Success;
            try
            {
              networkResult = args.VerifyLicenseKey(networkLicense.Data.ProductLicense, null, DateTime.MinValue, uiModel.License.IsLicenseValidationGracePeriodExpired(Time.NtpDateTimeNow()), out licenseData);
            }
            catch
            {
              Dialogs.MessageBoxWarning(string.Format(Localization.LocalizeString("The {0} license returned by the Zoo server \"{1}\" was not validated.", 43), args.ProductTitle, ipAddress));
              return false;
            }
            if (networkResult != ValidateResult.Success)
            {
              if (networkResult == ValidateResult.ErrorShowMessage)
                Dialogs.MessageBoxWarning(string.Format(Localization.LocalizeString("The {0} license returned by the Zoo server \"{1}\" is invalid.", 44), args.ProductTitle, ipAddress));
              return false;
            }
            networkLicense.CopyPluginLicenseData(licenseData, args);
            m_license_table.ReplaceLicense(networkLicense);
            // Only a license that comes back already checked out is written to disk; a plain loan
            // stays in the in-memory table until ReturnLicense or ReturnAllLicense gives it back.
            if (networkLicense.Status.StateType == LicenseStateType.NetworkCheckedOut)
              networkLicense.Write();
            StartLicenseUpdateTimer();
            return true;
        }
        // Reached for any node type that has no case above.
        throw new InvalidOperationException("Unexpected license node type");
      }
    }

    /// <summary>
    /// Applies only to standalone licenses that require online validation. A stored validation code
    /// that still verifies ends the check. Otherwise the validation form is shown when the license
    /// never expires or expires after OnlineValidationRequiredBefore, and a license that expires
    /// earlier is left as it is. A validated license is written and replaced in the table, unless
    /// creating the license folder fails.
    /// </summary>
    internal void RunLicenseValidationProcess(LicenseUiModel uiModel)
    {
      // Check if we have a standalone license that requires online validation
      if (uiModel.License?.NodeType == LicenseNodeType.Standalone && uiModel.License.Data.RequiresOnlineValidation)
      {
        // This flag is passed to VerifyLicenseKey as its grace-period argument.
        bool validationPeriodExpired = uiModel.License.Data.OnlineValidationRequiredBefore < Time.NtpDateTimeNow();
        LicenseData licenseData;
        // validate validation code first if validation period has expired
        if (!string.IsNullOrEmpty(uiModel.License.Data.ValidationCode) &&
            uiModel.ZooClientParameters.VerifyLicenseKey(uiModel.License.Data.ProductLicense, uiModel.License.Data.ValidationCode, uiModel.License.Data.ValidationCodeInstallDate, validationPeriodExpired, out licenseData) == ValidateResult.Success)
        {
          return;
        }
        // Example: an expiry 10 days after the required-before date shows the form, while an
        // expiry 10 days before it skips the form.
        if (uiModel.License.Data.DateToExpire == null || uiModel.License.Data.DateToExpire > uiModel.License.Data.OnlineValidationRequiredBefore)
        {
          // license is invalid and still online vlalidation can be performed
          var validated = Dialogs.ShowLicenseValidationForm(uiModel);

          if (validated) 
          {
            if (!ZooClientSettings.ElevateAndCreateLicenseFolder())
              return;

            uiModel.License.Write();
            m_license_table.ReplaceLicense(uiModel.License);
          }
        }
      }
    }

    /// <summary>
    /// Entry point for a plug-in that asks for a license. It caches the capabilities and plug-in id
    /// for this LicenseGuid, then requires a non-empty LicenseGuid, a title and an OnLeaseChanged
    /// callback. If RetrieveLicense succeeds, the validation process runs; a Result of Zoo or
    /// Standalone still opens the form, and CloudZoo saves without UI. Otherwise the table entry is
    /// removed and the form opens with a fresh license. A GetLicenseCanceledException returns
    /// false.
    /// </summary>
    internal bool GetLicense(LicenseUiModel uiModel)
    {
      if (uiModel == null)
        return false;

      // The caches are filled before the argument checks below, so a request that is then refused
      // still updates them.
      m_capabilities_cache[uiModel.ZooClientParameters.LicenseGuid] = uiModel.ZooClientParameters.Capabilities;
      m_license_to_plugin_id_cache[uiModel.ZooClientParameters.LicenseGuid] = uiModel.ZooClientParameters.ProductGuid;

      var args = uiModel.ZooClientParameters;
      if (args == null || args.LicenseGuid.Equals(Guid.Empty) || string.IsNullOrEmpty(args.ProductTitle))
        return false;
      // A missing OnLeaseChanged callback refuses the request for every license type, not only
      // Cloud Zoo.
      if (args == null || args.OnLeaseChanged == null)
      {
        return false;
      }

      // Only signed executables can get a license.
      if (!IsCoreRhino(uiModel.ZooClientParameters.ProductPath, uiModel.ZooClientParameters.LicenseGuid) && !IsCallerSignedByMcNeel(uiModel.ZooClientParameters.ProductPath))
        return false;

      #region retrieve premium license

      try
      {
        if (RetrieveLicense(uiModel))
        {
          RunLicenseValidationProcess(uiModel);
          switch (uiModel.Result)
          {
            case LicenseUiModelResult.Zoo:
            case LicenseUiModelResult.Standalone:
              return AskUserForLicense(uiModel);
            case LicenseUiModelResult.CloudZoo:
              return ChangeAndSaveLicense(uiModel, false);
          }

          return true;
        }
      }
      catch (GetLicenseCanceledException)
      {
        return false;
      }

      // Reached whenever RetrieveLicense returns false, including after the user chose another Zoo
      // server.
      m_license_table.Remove(uiModel.License);
      uiModel.License = new ZooLicense();
      #endregion // retrieve premium license

      return AskUserForLicense(uiModel);
    }

    enum WriteLicenseResult
    {
      Success,
      Fail,
      FailToElevate
    }

    /// <summary>
    /// Writes a valid license and puts it in the table. FailToElevate means the license folder
    /// could not be created and is returned without a message. Write or table failures show an
    /// error and return Fail, and an invalid license returns Fail silently.
    /// </summary>
    WriteLicenseResult WriteLicense(LicenseUiModel uiModel)
    {
      if (uiModel.License.IsValid()) {
        if (!ZooClientSettings.ElevateAndCreateLicenseFolder())
          return WriteLicenseResult.FailToElevate;
        if (!uiModel.License.Write()) {
          Dialogs.MessageBoxError(uiModel.ParentWindow, Localization.LocalizeString("Failed to write standalone license to disk.", 8));

          return WriteLicenseResult.Fail;
        }
        if (!m_license_table.ReplaceLicense(uiModel.License)) {
          Dialogs.MessageBoxError(uiModel.ParentWindow, Localization.LocalizeString("Failed to replace license in licenses table.", 9));
          return WriteLicenseResult.Fail;
        }
        return WriteLicenseResult.Success;
      }
      return WriteLicenseResult.Fail;
    }

    bool AskUserForValidationCode(LicenseUiModel uiModel)
    {
      var validated = Dialogs.ShowLicenseValidationForm(uiModel);

      if (validated)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Shows the licensing form when showUi is set and saves what the user picks, for up to three
    /// rounds. It first snapshots the table's license so a dismissed form can restore it and an old
    /// validation code can be released. Each round stamps the header from the parameters, sets the
    /// node type from uiModel.Result, writes a valid license, releases validation codes that are no
    /// longer used, and runs RetrieveLicense. The first successful retrieval ends the loop.
    /// </summary>
    bool ChangeAndSaveLicense(LicenseUiModel uiModel, bool showUi)
    {
      if (uiModel?.ZooClientParameters == null || uiModel?.License == null)
        return false;

      var zooClientParameters = uiModel.ZooClientParameters;
      if (zooClientParameters == null || zooClientParameters.LicenseGuid.Equals(Guid.Empty) || string.IsNullOrEmpty(zooClientParameters.ProductTitle))
        return false;

      // Check the plug-in build type - only (0,100,200,300) are valid, otherwise set to standalone
      int buildType = VerifyProductBuildType(zooClientParameters.ProductBuildType);

      // Save the licensing before the user decided to change it.
      var licenseBefore = new ZooLicense(m_license_table.FindLicense(zooClientParameters.LicenseGuid, buildType));
      string validationCodeBefore = null;
      string productLicenseBefore = null;
      if (licenseBefore != null && licenseBefore.IsStandalone())
      {
        productLicenseBefore = licenseBefore.Data.ProductLicense;
        validationCodeBefore = licenseBefore.Data.ValidationCode;
        if (!string.IsNullOrWhiteSpace(validationCodeBefore))
        {
          // A standalone license that holds a validation code lets the form offer license removal.
          uiModel.ShowRemoveLicenseButton = true;
        }
      }
      for (var loops = 0; loops < 3; loops++)
      {
        var validLicense = true;

        // If we come from a checked out state then show the licensing form
        if (showUi && !Dialogs.ShowClientLicenseForm(uiModel))
        {
          // The form was dismissed while the model pointed at Cloud Zoo with no current lease for
          // the product. A previous standalone license is restored with its validation code
          // cleared; otherwise only the previous node type is put back.
          if ((uiModel.License.NodeType == LicenseNodeType.CloudZoo) && (!m_cloud_zoo_manager.LeaseTokens.Keys.Contains(uiModel.License.Header.ProductId)))
          {
            if (licenseBefore.NodeType == LicenseNodeType.Standalone)
            {
              uiModel.License = new ZooLicense(licenseBefore);
              uiModel.License.Data.ValidationCode = "";
            }
            else
              uiModel.License.NodeType = licenseBefore.NodeType;
          }
          // The round still writes and retrieves, but a successful retrieval then returns false.
          validLicense = false;
        }
        else
        {
          // migrate validation code, if new and the old license are of the same license key
          if (licenseBefore != null && licenseBefore.Data.ProductLicense == uiModel.License.Data.ProductLicense && licenseBefore.NodeType == uiModel.License.NodeType)
          {
            uiModel.License.Data.OnlineValidationRequiredBefore = licenseBefore.Data.OnlineValidationRequiredBefore;
            uiModel.License.Data.ValidationCode = licenseBefore.Data.ValidationCode;
            uiModel.License.Data.ValidationCodeInstallDate = licenseBefore.Data.ValidationCodeInstallDate;
          }

          if (string.IsNullOrEmpty(uiModel.License.Owner))
            uiModel.License.Owner = ZooClientSettings.LocalHostName();
          uiModel.License.Header.ProductId = zooClientParameters.LicenseGuid;
          uiModel.License.Header.ProductTitle = zooClientParameters.ProductTitle;
          uiModel.License.Header.PluginId = zooClientParameters.ProductGuid;
          uiModel.License.Header.BuildType = (LicenseBuildType)buildType;
          // Each saved license gets a new LicenseId and a DateAdded in UTC.
          uiModel.License.Header.LicenseId = Guid.NewGuid();
          uiModel.License.Data.DateAdded = DateTime.UtcNow;
          uiModel.License.Data.RegisteredEmail = uiModel.Registration.EmailAddress;

          // EvaluateTrial is stored as Standalone and runs online validation at once; Cancel
          // restores the previous license without its validation code; any Result not listed
          // throws.
          switch (uiModel.Result)
          {
            case LicenseUiModelResult.EvaluateTrial:
            case LicenseUiModelResult.Standalone:
              uiModel.License.NodeType = LicenseNodeType.Standalone;
              RunLicenseValidationProcess(uiModel);
              break;
            case LicenseUiModelResult.Cancel:
              uiModel.License = new ZooLicense(licenseBefore);
              uiModel.License.Data.ValidationCode = "";
              break;
            case LicenseUiModelResult.CloudZoo:
              uiModel.License.NodeType = LicenseNodeType.CloudZoo;
              break;
            case LicenseUiModelResult.Zoo:
              uiModel.License.NodeType = LicenseNodeType.Network;
              break;

            default:
              throw new InvalidOperationException("Unexpected license node type");
          }
        }

        // Finish the plugin's license
        if (uiModel.License.IsValid())
        {
          // Write the license - standalone or network
          var writeResult = WriteLicense(uiModel);
          // Fail starts another round, which shows the form again when showUi is set;
          // FailToElevate returns false; an invalid license skips writing altogether.
          if (writeResult == WriteLicenseResult.Fail)
          {
            continue;
          }
          else if (writeResult == WriteLicenseResult.FailToElevate)
          {
            return false;
          }
        }

        // return validation code if new key is different from old
        if (!string.IsNullOrWhiteSpace(productLicenseBefore) && !string.IsNullOrWhiteSpace(validationCodeBefore) &&
          productLicenseBefore != uiModel.License.Data.ProductLicense)
        {
          Http.ReturnValidation(productLicenseBefore, validationCodeBefore);
        }

        // let the server know the plugin was removed in client
        if (
          !string.IsNullOrWhiteSpace(productLicenseBefore) &&
          !string.IsNullOrWhiteSpace(validationCodeBefore) &&
          productLicenseBefore == uiModel.License.Data.ProductLicense &&
          string.IsNullOrWhiteSpace(uiModel.License.Data.ValidationCode)
        )
        {
          // Example: the Cancel case above keeps the same key but clears ValidationCode, so the
          // old code is released here.
          Http.ReturnValidation(productLicenseBefore, validationCodeBefore);
        }

        try
        {
          if (RetrieveLicense(uiModel))
          {
            // When the product ended up with a non-Cloud Zoo license, its lease is voided without
            // showing errors, and on success its lease callback is dropped.
            if ((uiModel.License.NodeType != LicenseNodeType.CloudZoo) && VoidCloudZooLease(uiModel.License.Header.ProductId))
            {
              m_cloud_zoo_callbacks.TryRemove(uiModel.License.Header.ProductId, out _);
            }
            // validLicense is false when the form was dismissed, so a retrieval that succeeds
            // after a dismissal still reports false.
            return validLicense;
          }
        }
        catch (GetLicenseCanceledException)
        {
          return false;
        }
      }

      // Three rounds without a successful retrieval return false.
      return false;
    }

    /// <summary>
    /// Puts back the capabilities that GetLicense cached for this product, then opens the form.
    /// </summary>
    public bool AskUserForLicense(LicenseUiModel uiModel)
    {
      if (m_capabilities_cache.ContainsKey(uiModel.ZooClientParameters.LicenseGuid))
      {
        uiModel.ZooClientParameters.Capabilities = m_capabilities_cache[uiModel.ZooClientParameters.LicenseGuid];
      }

      return ChangeAndSaveLicense(uiModel, true);
    }

    #region cloud zoo login logout

    /// <summary>
    /// Forwards each progress report to the caller on the UI thread as (description, url). The url
    /// is the auth_url metadata for LoggedInNotification reports and null for all others.
    /// </summary>
    public async Task LoginToCloudZooAsync(CancellationToken cancellationToken, IProgress<Tuple<string, string>> progress) {
      var czProgress = new Progress<ProgressInfo>(info => {
        Application.Instance.Invoke(() => {
          object url;
          info.Metadata.TryGetValue("auth_url", out url);
          progress.Report(Tuple.Create(info.Description, info.State == ProgressState.LoggedInNotification && url != null ? url.ToString() : null));
        });
      });
      await m_cloud_zoo_manager.LoginAsync(cancellationToken, czProgress);
    }

    /// <summary>
    /// Runs a Cloud Zoo task behind a modal progress window and returns true only when the task
    /// completes without error. The task's token cancels after timeout, and its continuation closes
    /// the window on the UI thread whatever the outcome. If the window closes while the task still
    /// runs, the task is cancelled and false is returned. A cancelled task returns false silently.
    /// A faulted task with showError set goes to _HandleCloudZooException with its inner exception,
    /// and a retry answer runs the same generator again with a fresh timeout.
    /// </summary>
    bool _PerformCloudZooTask(Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator, TimeSpan timeout, bool canRetry, bool showError, Guid? productId = null)
    {
      var cts = new CancellationTokenSource(timeout);

      var activity = new ValidationClient.UI.ProgressModal(Localization.LocalizeString("Please Wait...", 6), true);
      // Shows the sign-in URL with a copy button, for the case where no browser window appeared.
      activity.BrowserDidntOpenButton.Click += (sender, e) =>
      {
        activity.BrowserDidntOpenButton.Visible = false;
        activity.URLLabel.Visible = true;
        activity.URLLabel.SelectAll();
        activity.CopyButton.Visible = true;
        activity.MessageLabel.Text = Localization.LocalizeString("Copy and paste the URL below into your browser:", 14);
      };

      // Each report ends by hiding the URL label and copy button, so they reappear only through
      // the BrowserDidntOpen button, which is offered only while a report carries an auth_url.
      var progress = new Progress<ProgressInfo>(info => {
        Application.Instance.Invoke(() => {
          if (info.State == ProgressState.LoggedInNotification && info.Metadata.ContainsKey("auth_url"))
          {
            activity.URLLabel.Text = info.Metadata["auth_url"].ToString();
            activity.BrowserDidntOpenButton.Visible = true;
          }
          else
          {
            activity.URLLabel.Text = "";
            activity.URLLabel.Visible = false;
            activity.CopyButton.Visible = false;
            activity.BrowserDidntOpenButton.Visible = false;
          }

          activity.URLLabel.Visible = false;
          activity.CopyButton.Visible = false;
          activity.MessageLabel.Text = info.Description;
        });
      });

      var taskWrapper = taskGenerator(cts.Token, progress);
      taskWrapper.ContinueWith((completedTask) => { Application.Instance.Invoke(() => { activity.Close(); }); });
      activity.ShowModal(RhinoEtoApp.MainWindow);

      if (taskWrapper.IsCompleted)
      {
        if (!taskWrapper.IsCanceled)
        {
          if (taskWrapper.Exception == null)
            return true;

          if (showError && _HandleCloudZooException(taskWrapper.Exception.InnerException, canRetry, productId))
            return _PerformCloudZooTask(taskGenerator, timeout, canRetry, showError, productId);
        }
      }
      else
      {
        cts.Cancel();
      }

      return false;
    }

    /// <summary>
    /// Logs in, then downloads the profile picture and stores it through LoggedInUserAvatar;
    /// ten-minute limit, no retry, errors shown.
    /// </summary>
    public bool LoginToCloudZoo()
    {
      Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator = async (cancelToken, progress) => {
        var credentials = await m_cloud_zoo_manager.LoginAsync(cancelToken, progress).ConfigureAwait(false);
        var img = await _GetImageFromURLAsync(credentials.Item2.Picture, cancelToken, progress).ConfigureAwait(false);
        LoggedInUserAvatar = img;
      };
      return _PerformCloudZooTask(taskGenerator, TimeSpan.FromMinutes(10), false, true);
    }

    /// <summary>
    /// Runs LogoutAsync through the same wrapper, with the same limit and error handling as login.
    /// </summary>
    public bool LogoutOfCloudZoo()
    {
      Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator = async (cancelToken, progress) => {
        await m_cloud_zoo_manager.LogoutAsync(cancelToken, progress).ConfigureAwait(false);
      };
      return _PerformCloudZooTask(taskGenerator, TimeSpan.FromMinutes(10), false, true);
    }

    /// <summary>
    /// Downloads an image with a ten-second client timeout. A null URL, a non-success status or any
    /// exception gives null, and LoggedInUserAvatar's setter then skips saving.
    /// </summary>
    async Task<Image> _GetImageFromURLAsync(string url, CancellationToken cancelToken, IProgress<ProgressInfo> progress)
    {
      if (url == null)
        return null;

      using (var httpClient = McNeel.Network.Proxy.CreateHttpClient())
      {
        httpClient.Timeout = TimeSpan.FromSeconds(10);

        try
        {
          progress?.Report(new ProgressInfo(ProgressState.DownloadingProfilePicture, null, Localization.LocalizeString("Downloading profile picture from Rhino account...", 74)));
          var request = new HttpRequestMessage(HttpMethod.Get, url);
          var response = await httpClient.SendAsync(request, cancelToken).ConfigureAwait(false);
          if (response.IsSuccessStatusCode)
            return Image.FromStream(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
        }
        catch (Exception)
        {
        }

        return null;
      }
    }

    #endregion

    #region cloud zoo lease

    /// <summary>
    /// Voids the product's lease without retry; errors are shown only when showError is true.
    /// </summary>
    bool VoidCloudZooLease(Guid productId, bool showError = false)
    {
      Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator = async (cancelToken, progress) => {
        await m_cloud_zoo_manager.VoidLeaseAsync(cancelToken, progress, productId).ConfigureAwait(false);
      };
      return _PerformCloudZooTask(taskGenerator, TimeSpan.FromMinutes(10), false, showError);
    }

    /// <summary>
    /// Renews the product's lease for the given group. With skipLoginPrompt set, the prompt
    /// delegate answers true without showing anything; otherwise the login dialog is used. Retry is
    /// allowed, and the product id is passed on for the error dialog's add-license page.
    /// </summary>
    bool UpdateCloudZooLease(Guid productId, string groupId = null, bool skipLoginPrompt = false, bool showError = true)
    {
      Func<CancellationToken, Task<bool>> loginPrompt;
      if (skipLoginPrompt)
        loginPrompt = cancelToken => Task.FromResult(true);
      else
        loginPrompt = Dialogs.ShowLoginDialogBoxTask;

      Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator = async (cancelToken, progress) => {
        await m_cloud_zoo_manager.GetLeaseAsync(cancelToken, progress, loginPrompt, (ct, getUpdatedToken) => Task.FromResult(groupId), productId, true).ConfigureAwait(false);
      };
      return _PerformCloudZooTask(taskGenerator, TimeSpan.FromMinutes(10), true, showError, productId);
    }

    /// <summary>
    /// Lets the user choose where the lease comes from. The group chooser fetches a current token
    /// and shows a dropdown whose first entry is the user and whose remaining entries are the
    /// token's groups. The first entry returns null, meaning a personal lease, and any other entry
    /// returns that group's id. Closing without a choice, or cancelling the token, throws
    /// OperationCanceledException. The profile picture is refreshed once a lease is obtained.
    /// </summary>
    async Task<Tuple<LeaseToken, OAuth2Token, OpenIDConnectToken>> _GetCloudZooLeaseManuallyAsync(CancellationToken cancelToken, IProgress<ProgressInfo> progress, Func<CancellationToken, Task<bool>> loginPrompt, Guid productId, string productTitle)
    {
      Func<CancellationToken, Func<Task<OpenIDConnectToken>>, Task<string>> groupChooser = async (ct, getUpdatedToken) => {
        var openIdToken = await getUpdatedToken().ConfigureAwait(false);

        // show client modal!
        return Application.Instance.Invoke(() => {
          var dropdown = new DropdownModal(Localization.LocalizeString("Get a license from:", 15), true);
          dropdown.Title = string.Format(Localization.LocalizeString("Licensing - {0}", 20), productTitle);

          var values = new List<string>() { openIdToken.Sub };
          var displays = new List<string>() { string.Format(Localization.LocalizeString("{0} (me)", 11), openIdToken.Name) };
          foreach (var group in openIdToken.AllGroups.Values) {
            values.Add(group.Id);
            displays.Add(group.Name);
          }

          dropdown.EntityList.DataStore = displays;
          dropdown.EntityList.SelectedIndex = 0;

          // Stays -1 until a button click or list activation records the selection; this is how a
          // plain close is told apart from a choice.
          int selectedIndex = -1;

          ct.Register(() => { Application.Instance.AsyncInvoke(() => { dropdown.Close(); }); });
          EventHandler<EventArgs> selectedTeam =
            (sender, e) => {
              dropdown.Close();
              selectedIndex = dropdown.EntityList.SelectedIndex;
            };
          dropdown.OnTryAgainButtonClicked += selectedTeam;
          dropdown.EntityList.Activated += selectedTeam;
          dropdown.EntityList.Size = new Eto.Drawing.Size(-1, 200);
          dropdown.ShowModal(RhinoEtoApp.MainWindow);

          if (selectedIndex < 0)
            throw new OperationCanceledException();

          // Example: with groups A and B, values is [sub, A.Id, B.Id]; choosing index 2 returns
          // B.Id, and index 0 returns null.
          return selectedIndex != 0 ? values[selectedIndex] : null;
        });
      };
      var tokens = await m_cloud_zoo_manager.GetLeaseAsync(cancelToken, progress, loginPrompt, groupChooser, productId, false).ConfigureAwait(false);
      var img = await _GetImageFromURLAsync(tokens.Item3.Picture, cancelToken, progress).ConfigureAwait(false);
      LoggedInUserAvatar = img;

      return tokens;
    }

    /// <summary>
    /// Tries a personal lease first, then each of the user's groups in order, and stops at the
    /// first lease. Only the no-license, no-seat and expired codes are caught, user-level for the
    /// first attempt and group-level for the others; any other error ends the method. If every
    /// group fails and the token is more than 10 seconds old, the token is refreshed, and all
    /// groups are tried again when it lists a group not seen before. Without a lease, the recorded
    /// codes become one exception with a tailored message.
    /// </summary>
    async Task<Tuple<LeaseToken, OAuth2Token, OpenIDConnectToken>> _GetCloudZooLeaseAutomaticallyAsync(CancellationToken cancelToken, IProgress<ProgressInfo> progress, Func<CancellationToken, Task<bool>> loginPrompt, Guid productId, string productTitle)
    {
      Tuple<LeaseToken, OAuth2Token, OpenIDConnectToken> tokens = null;
      string firstLevelErrorDescription = null;
      try
      {
        tokens = await m_cloud_zoo_manager.GetLeaseAsync(cancelToken, progress, loginPrompt, (ct, getUpdatedToken) => Task.FromResult<string>(null), productId, false).ConfigureAwait(false);
      }
      catch (McNeelCloudZooServerException e) when (e.Data.Contains("Error") && (e.Data["Error"].ToString() == "ErrorUserLeaseNoLicenses" || e.Data["Error"].ToString() == "ErrorUserLeaseNoValidSeats" || e.Data["Error"].ToString() == "ErrorUserLeaseLicensesExpired"))
      {
        firstLevelErrorDescription = e.Data["Error"].ToString();
      }

      // If nobody is logged in, the token is null, the group loops are skipped, and the messages
      // for the case with no team errors are used.
      OpenIDConnectToken openIdToken = m_cloud_zoo_manager.OpenIDConnectToken;

      var teamErrors = new List<Tuple<string, OpenIDConnectToken.RhinoAccountsGroup>>();

      if (tokens == null && openIdToken != null)
      {
        foreach (var group in openIdToken.AllGroups.Values)
        {
          try
          {
            tokens = await m_cloud_zoo_manager.GetLeaseAsync(cancelToken, progress, loginPrompt, (ct, getUpdatedToken) => Task.FromResult(group.Id), productId, false).ConfigureAwait(false);
          }
          catch (McNeelCloudZooServerException ex) when (ex.Data.Contains("Error") && (ex.Data["Error"].ToString() == "ErrorGroupLeaseNoLicenses" || ex.Data["Error"].ToString() == "ErrorGroupLeaseNoValidSeats" || ex.Data["Error"].ToString() == "ErrorGroupLeaseLicensesExpired"))
          {
            teamErrors.Add(Tuple.Create(ex.Data["Error"].ToString(), group));
          }
          if (tokens != null)
            break;
        }

        if (tokens == null && openIdToken.UpdatedAt.HasValue && DateTime.UtcNow - TimeSpan.FromSeconds(10) > openIdToken.UpdatedAt.Value)
        {
          var beforeGroups = openIdToken.AllGroups.Keys;
          try
          {
            openIdToken = await m_cloud_zoo_manager.UpdateOpenIDConnectTokenAsync(cancelToken, progress);
          }
          catch (Exception ex) when (ex is RhinoAccountsException || ex is McNeelCloudZooException)
          {

          }

          // Example: groups {A} before and {A, B} after is not a subset, so A and B are both tried
          // again and their failures are added to teamErrors; {A} after {A, B} triggers no retry,
          // and neither does a failed refresh, which leaves the old token in place.
          if (!new HashSet<string>(openIdToken.AllGroups.Keys).IsSubsetOf(beforeGroups))
          {
            foreach (var group in openIdToken.AllGroups.Values)
            {
              try
              {
                tokens = await m_cloud_zoo_manager.GetLeaseAsync(cancelToken, progress, loginPrompt, (ct, getUpdatedToken) => Task.FromResult(group.Id), productId, false).ConfigureAwait(false);
              }
              catch (McNeelCloudZooServerException ex) when (ex.Data.Contains("Error") && (ex.Data["Error"].ToString() == "ErrorGroupLeaseNoLicenses" || ex.Data["Error"].ToString() == "ErrorGroupLeaseNoValidSeats" || ex.Data["Error"].ToString() == "ErrorGroupLeaseLicensesExpired"))
              {
                teamErrors.Add(Tuple.Create(ex.Data["Error"].ToString(), group));
              }
              if (tokens != null)
                break;
            }
          }
        }
      }

      if (tokens != null)
      {
        var img = await _GetImageFromURLAsync(tokens.Item3.Picture, cancelToken, progress).ConfigureAwait(false);
        LoggedInUserAvatar = img;
        return tokens;
      }

      // With no team errors, the personal result decides the message: no valid seats, expired, or
      // otherwise no licenses at all.
      if (teamErrors.Count == 0)
      {
        if (firstLevelErrorDescription == "ErrorUserLeaseNoValidSeats")
        {
          var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("All licenses in your Rhino Account ({0} - {1}) for {2} are being used.", 34), openIdToken?.Name, openIdToken?.Emails.First(), productTitle), null);
          exception.Data["Error"] = "ErrorUserLeaseNoValidSeats";
          exception.Data["Description"] = exception.Message;
          throw exception;
        }
        else if (firstLevelErrorDescription == "ErrorUserLeaseLicensesExpired")
        {
          var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("The licenses for {0} in your Rhino Account ({1} - {2}) have expired.", 48), productTitle, openIdToken?.Name, openIdToken?.Emails.First()), null);
          exception.Data["Error"] = "ErrorUserLeaseLicensesExpired";
          exception.Data["Description"] = exception.Message;
          throw exception;
        }
        else
        {
          var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("There are no licenses for {0} in your Rhino account ({1} - {2}).", 53), productTitle, openIdToken?.Name, openIdToken?.Emails.First()), null);
          exception.Data["Error"] = "ErrorUserLeaseNoLicenses";
          exception.Data["Description"] = exception.Message;
          throw exception;
        }
      }

      // Seat shortages are reported before expiry, and expiry before missing licenses. Team names
      // are joined with "','" inside the quoted placeholder, so teams A and B display as 'A','B'.
      if (teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoValidSeats").Count > 1)
      {
        var teams = string.Join("','", teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoValidSeats").Select(x => x.Item2.Name));
        var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("All licenses for {0} in the teams '{1}' are being used.", 57), productTitle, teams), null);
        exception.Data["Error"] = "ErrorGroupLeaseNoValidSeats";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }
      else if (teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoValidSeats").Count == 1)
      {
        var team = teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoValidSeats").Select(x => x.Item2.Name).First();
        var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("All licenses for {0} in the team '{1}' are being used.", 58), productTitle, team), null);
        exception.Data["Error"] = "ErrorGroupLeaseNoValidSeats";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }

      if (teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseLicensesExpired").Count > 1)
      {
        var teams = string.Join("','", teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseLicensesExpired").Select(x => x.Item2.Name));
        var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("The licenses for {0} in the teams '{1}' have expired.", 59), productTitle, teams), null);
        exception.Data["Error"] = "ErrorGroupLeaseLicensesExpired";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }
      else if (teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseLicensesExpired").Count == 1)
      {
        var team = teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseLicensesExpired").Select(x => x.Item2.Name).First();
        var exception = new McNeelCloudZooServerException(string.Format(Localization.LocalizeString("The licenses for {0} in the team '{1}' have expired.", 60), productTitle, team), null);
        exception.Data["Error"] = "ErrorGroupLeaseLicensesExpired";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }

      if (teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoLicenses").Count > 1)
      {
        // This join lists the names from every recorded team error.
        var teams = string.Join("', '", teamErrors.Select(x => x.Item2.Name));

        string message;
        if (firstLevelErrorDescription == "ErrorUserLeaseNoLicenses")
          message = string.Format(Localization.LocalizeString("There are no licenses for {0} in your Rhino account ({1} - {2}) or in the the teams '{3}'.", 61), productTitle, openIdToken?.Name, openIdToken?.Emails.First(), teams);
        else
          message = string.Format(Localization.LocalizeString("There are no licenses for {0} in the teams '{1}'.", 62), productTitle, teams);

        var exception = new McNeelCloudZooServerException(message, null);
        exception.Data["Error"] = "ErrorGroupLeaseNoLicenses";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }
      else
      {
        // Reaching this point means teamErrors is non-empty and holds only no-license errors, no
        // more than one, so First finds exactly one team.
        string team = teamErrors.FindAll(x => x.Item1 == "ErrorGroupLeaseNoLicenses").Select(x => x.Item2.Name).First();

        string message;
        if (firstLevelErrorDescription == "ErrorUserLeaseNoLicenses")
          message = string.Format(Localization.LocalizeString("There are no licenses for {0} in your Rhino account ({1} - {2}) or in the the team '{3}'.", 63), productTitle, openIdToken?.Name, openIdToken?.Emails.First(), team);
        else
          message = string.Format(Localization.LocalizeString("There are no licenses for {0} in the team '{1}'.", 64), productTitle, team);

        var exception = new McNeelCloudZooServerException(message, null);
        exception.Data["Error"] = "ErrorGroupLeaseNoLicenses";
        exception.Data["Description"] = exception.Message;
        throw exception;
      }
    }

    /// <summary>
    /// Shows an error for a failed Cloud Zoo task and returns whether to run the task again. Lease
    /// errors with a description open the lease error modal, where Try Again, visible only when
    /// canRetry, is the only way to return true. An auth-token mismatch becomes a notification at
    /// the top of the list that offers logout, and returns false. Anything else becomes a message
    /// box whose Retry answer returns true.
    /// </summary>
    bool _HandleCloudZooException(Exception e, bool canRetry, Guid? productId)
    {
      Rhino.UI.Dialogs.KillSplash();
      var leaseErrors = new[] { "ErrorUserLeaseNoLicenses", "ErrorGroupLeaseNoLicenses", "ErrorUserLeaseNoValidSeats", "ErrorGroupLeaseNoValidSeats", "ErrorUserLeaseLicensesExpired", "ErrorGroupLeaseLicensesExpired" };
      if (e is McNeelCloudZooServerException && e.Data.Contains("Error") && e.Data.Contains("Description") && leaseErrors.Contains<object>(e.Data["Error"]))
      {
        string error = e.Data["Error"].ToString();
        var errorModal = new CloudZooLeaseErrorModal();
        bool shouldRetry = false;
        errorModal.Message.Text = e.Data["Description"].ToString();
        // These buttons open account pages in the system browser; the add-license page receives
        // productId and a controller name as query parameters.
        errorModal.AddLicenseButton.Click += (sender, eventArgs) =>
        {
          NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
          query["productIds[]"] = productId?.ToString();
          query["controller"] = "add_licenses";
          McNeel.Utilities.OpenResourceWithSystem("https://accounts.example/licenses?" + query.ToString());
        };
        errorModal.JoinTeamButton.Click += (sender, eventArgs) =>
        {
          McNeel.Utilities.OpenResourceWithSystem("https://accounts.example/licenses/help/join_team");
        };
        errorModal.ContactAdminsButton.Click += (sender, eventArgs) =>
        {
          McNeel.Utilities.OpenResourceWithSystem("https://accounts.example/licenses/help/contact_team_admins");
        };
        errorModal.TryAgainButton.Click += (sender, eventArgs) =>
        {
          shouldRetry = true;
          errorModal.Close();
        };
        errorModal.TryAgainButton.Visible = canRetry;

        // No-license errors hide Contact Admins; personal seat or expiry errors hide both Contact
        // Admins and Join Team; team seat or expiry errors hide Join Team.
        switch (error)
        {
          case "ErrorUserLeaseNoLicenses":
          case "ErrorGroupLeaseNoLicenses":
            errorModal.ContactAdminsButton.Visible = false;
            break;
          case "ErrorUserLeaseNoValidSeats":
          case "ErrorUserLeaseLicensesExpired":
            errorModal.ContactAdminsButton.Visible = false;
            errorModal.JoinTeamButton.Visible = false;
            break;
          case "ErrorGroupLeaseNoValidSeats":
          case "ErrorGroupLeaseLicensesExpired":
            errorModal.JoinTeamButton.Visible = false;
            break;
        }

        errorModal.ShowModal(RhinoEtoApp.MainWindow);
        return shouldRetry;
      }

      if (e is McNeelCloudZooAuthTokenMismatchException)
      {
        var notification = new Notification
        {
          Title = Localization.LocalizeString("Conflicting Accounts", 65),
          Description = e.Message,
          Message = e.Message,
          ConfirmButtonTitle = Localization.LocalizeString("Close Rhino and Switch Accounts", 66),
          SeverityLevel = Notification.Severity.Error
        };
        // Confirm logs out, and any button removes the notification.
        notification.ButtonClicked = (buttonType) =>
        {
          if (buttonType == ButtonType.Confirm)
            LogoutOfCloudZoo();
          NotificationCenter.Notifications.Remove(notification);
        };
        NotificationCenter.Notifications.Insert(0, notification);
        notification.ShowModal();
        return false;
      }

      return Rhino.UI.Dialogs.ShowMessage(e.Message, "", canRetry ? ShowMessageButton.RetryCancel : ShowMessageButton.OK, ShowMessageIcon.Error) == ShowMessageResult.Retry;
    }

    /// <summary>
    /// Gets a Cloud Zoo lease for uiModel's product, choosing the group manually or automatically
    /// according to the ManualEntitySelection setting, which defaults to automatic. On success, on
    /// the UI thread, the plug-in's OnLeaseChanged runs synchronously so its icon can go into the
    /// license. The callback is registered for later lease events, and the license is stored in the
    /// table and written with the plug-in id as PluginId.
    /// </summary>
    bool GetCloudZooLease(LicenseUiModel uiModel)
    {
      if (uiModel?.ZooClientParameters?.OnLeaseChanged == null)
        return false;

      Func<CancellationToken, Task<bool>> loginPrompt;
      if (uiModel.SkipLoginPrompt)
        loginPrompt = cancelToken => Task.FromResult(true);
      else
        loginPrompt = Dialogs.ShowLoginDialogBoxTask;

      Func<CancellationToken, IProgress<ProgressInfo>, Task> taskGenerator = async (cancelToken, progress) => {
        Tuple<LeaseToken, OAuth2Token, OpenIDConnectToken> tokens;
        if (Settings.GetBool("ManualEntitySelection", false))
        {
          tokens = await _GetCloudZooLeaseManuallyAsync(cancelToken, progress, loginPrompt, uiModel.License.Header.ProductId, uiModel.ZooClientParameters.ProductTitle);
        }
        else
        {
          tokens = await _GetCloudZooLeaseAutomaticallyAsync(cancelToken, progress, loginPrompt, uiModel.License.Header.ProductId, uiModel.ZooClientParameters.ProductTitle);
        }

        Application.Instance.Invoke(() => {
          // raise lease changed
          var everythingDoneArgs = new LicenseLeaseChangedEventArgs(LicenseLeaseFromLeaseToken(tokens.Item1, tokens.Item3));
          uiModel.ZooClientParameters.OnLeaseChanged(everythingDoneArgs, out var icon);

          m_cloud_zoo_callbacks[uiModel.License.Header.ProductId] = uiModel.ZooClientParameters.OnLeaseChanged;

          var zooLicense = ZooLicenseFromLeaseToken(tokens.Item1, tokens.Item3, icon);

          zooLicense.Header.PluginId = uiModel.ZooClientParameters.ProductGuid;

          m_license_table.ReplaceLicense(zooLicense);
          zooLicense.Write();
        });
      };

      return _PerformCloudZooTask(taskGenerator, TimeSpan.FromMinutes(10), true, true, uiModel.License.Header.ProductId);
    }

    #endregion

    /// <summary>
    /// Creates and writes a network-type license. Ids and build type come from licenseHeader, or,
    /// without one, from this assembly's GUID, a new license id and the given product and build
    /// type; LicenseInstance is 0 either way. Returns the license once written and added to the
    /// table, or null when it is invalid, the folder cannot be created or writing fails.
    /// </summary>
    ZooLicense InstallNetworkLicense(Guid productId, LicenseNodeType nodeType, int productBuildType, ZooLicenseHeader licenseHeader)
    {
      var license = new ZooLicense();
      license.Owner = ZooClientSettings.LocalHostName();
      license.NodeType = nodeType;
      if (licenseHeader != null)
      {
        license.Header.PluginId = licenseHeader.PluginId;
        license.Header.LicenseId = licenseHeader.LicenseId;
        license.Header.ProductId = licenseHeader.ProductId;
        license.Header.BuildType = licenseHeader.BuildType;
        license.Header.LicenseInstance = 0;
      }
      else
      {
        license.Header.PluginId = AssemblyGuid();
        license.Header.LicenseId = Guid.NewGuid();
        license.Header.ProductId = productId;
        license.Header.BuildType = (ZooCommon.LicenseBuildType)productBuildType;
        license.Header.LicenseInstance = 0;
      }

      if (license.IsValid())
      {
        if (!ZooClientSettings.ElevateAndCreateLicenseFolder())
          return null;
        if (license.Write())
        {
          m_license_table.ReplaceLicense(license);
          return license;
        }
      }
      return null;
    }

    /// <summary>
    /// True when a file exists at the header's LicensePath, or at LicensePath with its second
    /// argument true; false for a null header.
    /// </summary>
    bool FindLicenseFile(ZooLicenseHeader licenseHeader)
    {
      var found = false;
      if (licenseHeader != null)
      {
        found = ZooLicense.FileExists(ZooClientSettings.LicensePath(licenseHeader));
        if (!found)
          found = ZooLicense.FileExists(ZooClientSettings.LicensePath(licenseHeader, true));
      }
      return found;
    }

    /// <summary>
    /// Resets the license through Initialize and rebuilds it as a Network license owned by this
    /// host, keeping only the product id and giving it a new license id. The object passed in is
    /// changed in place, and the result is its IsValid.
    /// </summary>
    bool SetAsNetworkLicense(ZooLicense license)
    {
      bool result = false;
      if (license != null)
      {
        var id = license.Header.ProductId;
        license.Initialize();
        license.Owner = ZooClientSettings.LocalHostName();
        license.NodeType = LicenseNodeType.Network;
        license.Header.ProductId = id;
        license.Header.LicenseId = Guid.NewGuid();
        result = license.IsValid();
      }
      return result;
    }

    /// <summary>
    /// Rejects an empty path or id, applies the same caller check as GetLicense, and then returns
    /// the license.
    /// </summary>
    public bool ReturnLicense(string productPath, Guid productId)
    {
      if (string.IsNullOrEmpty(productPath) || productId.Equals(Guid.Empty))
        return false;

      if (!IsCoreRhino(productPath, productId) && !IsCallerSignedByMcNeel(productPath))
        return false;

      return ReturnLicense(productId);
    }

    /// <summary>
    /// Gives a loaned license (state Network) back to the Zoo server and removes it from the table.
    /// A server error is shown, but the entry is still removed, so the result reflects only
    /// RemoveLicense.
    /// </summary>
    public bool ReturnLicense(Guid productId)
    {
      lock (m_lock)
      {
        var license = m_license_table.FindLoanedOutLicense(productId);
        if (license == null)
          return false;

        // Check license state
        if (LicenseStateType.Network != license.Status.StateType)
          return false;

        // Is the Zoo available?
        string hostName = ZooClientSettings.ChannelHostName();
        if (string.IsNullOrEmpty(hostName))
        {
          Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to find a Zoo server.", 84));
          return false;
        }
        try
        {
          var user = ZooClientSettings.LocalLicenseUser();
          using (var channel = new ClientChannel())
          {
            channel.Create(hostName);
            channel.LoanInLicense(user, license.Header);
          }
        }
        catch (ClientChannelException e)
        {
          Dialogs.MessageBoxWarning(e.Message);
        }
        return m_license_table.RemoveLicense(license);
      }
    }

    /// <summary>
    /// Turns a loaned license into a checked-out one. The server's status replaces the local one
    /// and is written to disk only when it reports NetworkCheckedOut; any other reply, including
    /// null, returns false without changing anything.
    /// </summary>
    public bool CheckOutLicense(Guid productId)
    {
      lock(m_lock)
      {
        var license = m_license_table.FindLoanedOutLicense(productId);
        if (license == null)
          return false;

        // Check license state
        if (LicenseStateType.Network != license.Status.StateType)
          return false;

        // Is the Zoo available?
        string hostName = ZooClientSettings.ChannelHostName();
        if (string.IsNullOrEmpty(hostName))
        {
          Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to find a Zoo server.", 85));
          return false;
        }

        // Check license out license.
        ZooLicenseStatus status = null;
        try
        {
          var user = ZooClientSettings.LocalLicenseUser();
          ClientChannel channel = new ClientChannel();
          channel.Create(hostName);
          status = channel.CheckOutLicense(user, license.Header);
          channel.Dispose();
        }
        catch (ClientChannelException e)
        {
          Dialogs.MessageBoxWarning(e.Message);
          return false;
        }

        // Check local license out license.
        if (status != null && LicenseStateType.NetworkCheckedOut == status.StateType)
        {
          license.Status = status;
          return license.Write();
        }
      }

      return false;
    }

    /// <summary>
    /// Checks a license back in and deletes its checkout file. Channel errors are ignored: when no
    /// status comes back, the local status is reset to a plain Network loan with no sessions and no
    /// check-out expiry, and the user is told the change needs a restart. Returns true whenever a
    /// checked-out license was found and a host is configured.
    /// </summary>
    public bool CheckInLicense(Guid productId)
    {
      lock(m_lock)
      {
        var license = m_license_table.FindCheckedOutLicense(productId);
        if (license == null)
          return false;

        // Check license state
        if (LicenseStateType.NetworkCheckedOut != license.Status.StateType)
          return false;

        // Is the Zoo available?
        string hostName = ZooClientSettings.ChannelHostName();
        if (string.IsNullOrEmpty(hostName))
        {
          Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to find a Zoo server.", 86));
          return false;
        }

        // Check license out license.
        ZooLicenseStatus status = null;
        try
        {
          var user = ZooClientSettings.LocalLicenseUser();
          ClientChannel channel = new ClientChannel();
          channel.Create(hostName);
          status = channel.CheckInLicense(user, license.Header);
          channel.Dispose();
        }
        catch (ClientChannelException)
        {
        }

        // Update locally checked out license.
        if (status != null)
          license.Status = status;
        else
        {
          string message = string.Format(Localization.LocalizeString("Your {0} license has been checked in.\n\nThis change will not take effect until you restart Rhino.", 49), license.Header.ProductTitle);
          Dialogs.MessageBoxInformation(null, message);
          license.Status.StateType = LicenseStateType.Network;
          license.Status.Sessions.Clear();
          license.Status.DateUpdated = DateTime.UtcNow;
          license.Status.DateToExpireCheckOut = null;
        }

        // Delete the local loan out file
        ZooLicense.Delete(ZooClientSettings.LicenseCheckoutPath(license.Header));

        return true;
      }
    }

    /// <summary>
    /// Deletes the product's license file after the user confirms, so a new license is requested at
    /// the next start; checked-out licenses are refused. The file is looked for at LicensePath,
    /// then at LicensePath with its second argument true, and the table entry is left in place.
    /// </summary>
    public bool ConvertLicense(Guid productId)
    {
      var license = m_license_table.FindLicenseByProductId(productId);

      // Product license cannot be found
      if (license == null)
      {
        string message = Localization.LocalizeString("Unable to convert license. Product license not found.", 50);
        Dialogs.MessageBoxError(null, message);
        return false;
      }

      if (license.IsNetworkCheckedOut())
      {
        Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to convert checked out license to standalone license. Please check in your license and try again.", 51));
        return false;
      }

      // No plug-in; find stand alone license
      var path = ZooClientSettings.LicensePath(license.Header);
      if (!ZooLicense.FileExists(path))
      {
        // Look for the lease license
        path = ZooClientSettings.LicensePath(license.Header, true);
        if (!ZooLicense.FileExists(path))
        {
          Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to convert license. License file not found.", 52));
          return false;
        }
      }

      var question = Localization.LocalizeString("Your license will be deleted.\n\nNext time you start Rhino, you will be asked for a new license. You may need to validate your license again.\n\nDo you want to delete your current license?", 199);
      var result = MessageBox.Show((Eto.Forms.Control)null, question, MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
      if (result != DialogResult.Yes) return false;

      var deleted = ZooLicense.Delete(path);
      if (deleted)
      {
        Dialogs.MessageBoxInformation(null, Localization.LocalizeString("This change will not take effect until you restart Rhino", 200));
        return true;
      }
      else
      {
        Dialogs.MessageBoxWarning(string.Format(Localization.LocalizeString("Unable to convert {0} license.", this, 72), license.Header.ProductTitle));
        return false;
      }
    }
    /// <summary>
    /// Deletes both files for the product, the one at the plain path and the one with the second
    /// flag true, each with the third flag true, without checking the results, and removes the
    /// table entry. Returns false when the product has no license.
    /// </summary>
    public bool DeleteLicense(Guid productId)
    {
      var license = m_license_table.FindLicenseByProductId(productId);
      if (license != null)
      {
        // Standalone or network license
        ZooLicense.Delete(ZooClientSettings.LicensePath(license.Header, false, true));

        // Loanout licenses
        ZooLicense.Delete(ZooClientSettings.LicensePath(license.Header, true, true));

        return m_license_table.RemoveLicense(license);
      }
      return false;
    }

    /// <summary>
    /// Codes: -1 for no license, 0 standalone, 1 network, 2 network loaned out, and 3 for anything
    /// else, which covers checked-out and Cloud Zoo licenses.
    /// </summary>
    public int GetLicenseType(Guid productId)
    {
      int result = -1;
      var license = m_license_table.FindLicenseByProductId(productId);
      if (license != null)
      {
        if (license.IsStandalone())
          result = 0;
        else if (license.IsNetwork())
          result = 1;
        else if (license.IsNetworkLoanedOut())
          result = 2;
        else
          result = 3;
      }
      return result;
    }

    public bool IsCheckOutEnabled()
    {
      string hostName = ZooClientSettings.ChannelHostName();
      if (string.IsNullOrEmpty(hostName))
      {
        Dialogs.MessageBoxWarning(Localization.LocalizeString("Unable to find a Zoo server.", 73));
        return false;
      }

      try
      {
        var user = ZooClientSettings.LocalLicenseUser();
        var channel = new ClientChannel();
        channel.Create(hostName);
        bool allowed = channel.IsCheckOutEnabled(user);
        channel.Dispose();
        return allowed;
      }
      catch (ClientChannelException e)
      {
        Dialogs.MessageBoxWarning(e.Message);
      }

      return false;
    }

    /// <summary>
    /// Builds one status per table entry. Types are tested in the order standalone, network, loaned
    /// out, Cloud Zoo, and anything left is reported as checked out. Cloud Zoo validity means the
    /// manager currently holds a lease token for the product. Dates are converted to local time. An
    /// empty table gives null, not an empty array.
    /// </summary>
    public LicenseStatus[] GetLicenseStatus()
    {
      List<Rhino.PlugIns.LicenseStatus> list = new List<Rhino.PlugIns.LicenseStatus>();
      foreach (var licenseData in m_license_table)
      {
        var status = new Rhino.PlugIns.LicenseStatus();
        status.PluginId = licenseData.Header.PluginId;
        status.ProductId = licenseData.Header.ProductId;
        status.BuildType = licenseData.Header.BuildType;
        status.LicenseTitle = licenseData.Data.LicenseTitle;
        status.SerialNumber = licenseData.Data.SerialNumber;
        if (licenseData.Data.DateToExpire.HasValue)
          status.ExpirationDate = licenseData.Data.DateToExpire.Value.ToLocalTime();

        if (licenseData.IsStandalone())
        {
          status.LicenseType = LicenseType.Standalone;
        }
        else if (licenseData.IsNetwork())
        {
          status.LicenseType = LicenseType.Network;
        }
        else if (licenseData.IsNetworkLoanedOut())
        {
          status.LicenseType = LicenseType.NetworkLoanedOut;
        }
        else if (licenseData.IsCloudZoo())
        {
          LeaseToken token;
          m_cloud_zoo_manager.LeaseTokens.TryGetValue(licenseData.Header.ProductId, out token);
          status.CloudZooLeaseIsValid = token != null;
          if (token != null)
            status.CloudZooLeaseExpiration = token.Exp;
          status.LicenseType = LicenseType.CloudZoo;
        }
        else
        {
          status.LicenseType = LicenseType.NetworkCheckedOut;
          if (licenseData.Status.DateToExpireCheckOut.HasValue)
            status.CheckOutExpirationDate = licenseData.Status.DateToExpireCheckOut.Value.ToLocalTime();
        }
        status.RegisteredOwner = licenseData.Data.RegisteredOwner;
        status.RegisteredOrganization = licenseData.Data.RegisteredOrganization;
        status.ProductIcon = licenseData.Data.ProductIcon;
        list.Add(status);
      }
      return list.Count == 0 ? null : list.ToArray();
    }

    /// <summary>
    /// Applies the same mapping as GetLicenseStatus to a single product, returning null when it has
    /// no license; a change to one mapping belongs in both methods.
    /// </summary>
    public LicenseStatus GetOneLicenseStatus(Guid productId)
    {
      LicenseStatus status = null;
      var licenseData = m_license_table.FindLicenseByProductId(productId);
      if (licenseData != null)
      {
        status = new LicenseStatus();
        status.PluginId = licenseData.Header.PluginId;
        status.ProductId = licenseData.Header.ProductId;
        status.BuildType = licenseData.Header.BuildType;
        status.LicenseTitle = licenseData.Data.LicenseTitle;
        status.SerialNumber = licenseData.Data.SerialNumber;
        if (licenseData.Data.DateToExpire.HasValue)
          status.ExpirationDate = licenseData.Data.DateToExpire.Value.ToLocalTime();

        if (licenseData.IsStandalone())
        {
          status.LicenseType = LicenseType.Standalone;
        }
        else if (licenseData.IsNetwork())
        {
          status.LicenseType = LicenseType.Network;
        }
        else if (licenseData.IsNetworkLoanedOut())
        {
          status.LicenseType = LicenseType.NetworkLoanedOut;
        }
        else if (licenseData.IsCloudZoo())
        {
          LeaseToken token;
          m_cloud_zoo_manager.LeaseTokens.TryGetValue(licenseData.Header.ProductId, out token);
          status.CloudZooLeaseIsValid = token != null;
          if (token != null)
            status.CloudZooLeaseExpiration = token.Exp;
          status.LicenseType = LicenseType.CloudZoo;
        }
        else
        {
          status.LicenseType = LicenseType.NetworkCheckedOut;
          if (licenseData.Status.DateToExpireCheckOut.HasValue)
            status.CheckOutExpirationDate = licenseData.Status.DateToExpireCheckOut.Value.ToLocalTime();
        }
        status.RegisteredOwner = licenseData.Data.RegisteredOwner;
        status.RegisteredOrganization = licenseData.Data.RegisteredOrganization;
        status.ProductIcon = licenseData.Data.ProductIcon;
      }
      return status;
    }

    #endregion region client manager

    #region yarp

    /// <summary>
    /// Keeps loans alive with the Zoo server. Does nothing when no license is loaned or checked
    /// out, or no host is configured; otherwise one channel sends UpdateLicense for each Network
    /// and NetworkCheckedOut entry. Any exception, from connecting or from a single update, ends
    /// the pass silently and skips the remaining licenses until the next tick.
    /// </summary>
    void OnTimerElapsed(object sender, ElapsedEventArgs e)
    {
      lock (m_lock)
      {
        if (m_license_table.LoanedOutLicenseCount() + m_license_table.CheckedOutLicenseCount() <= 0)
          return;

        // Is the Zoo available?
        string hostName = ZooClientSettings.ChannelHostName();
        if (string.IsNullOrEmpty(hostName))
          return;
        try
        {
          var client = new ClientChannel();
          client.Create(hostName);
          var user = ZooClientSettings.LocalLicenseUser();
          foreach (var licenseData in m_license_table)
          {
            if (LicenseStateType.Network == licenseData.Status.StateType ||
                LicenseStateType.NetworkCheckedOut == licenseData.Status.StateType)
              client.UpdateLicense(user, licenseData.Header);
          }
          client.Dispose();
        }
        catch { }
      }
    }

    /// <summary>
    /// Returns every loaned (state Network) license over one channel when any exist and a host is
    /// configured, ignoring errors; checked-out licenses are not sent back. The table is cleared in
    /// every case, so later lookups find nothing.
    /// </summary>
    public void ReturnAllLicense()
    {
      lock (m_lock)
      {
        if (m_license_table.LoanedOutLicenseCount() > 0)
        {
          // Is the Zoo available?
          string hostName = ZooClientSettings.ChannelHostName();
          if (!string.IsNullOrEmpty(hostName))
          {
            try
            {
              var client = new ClientChannel();
              client.Create(hostName);
              var user = ZooClientSettings.LocalLicenseUser();
              foreach (var licenseData in m_license_table)
              {
                if (LicenseStateType.Network == licenseData.Status.StateType)
                  client.LoanInLicense(user, licenseData.Header);
              }
              client.Dispose();
            }
            catch { }
          }
        }
        m_license_table.Clear();
      }
    }

    /// <summary>
    /// Copies the registered owner and organization into the ref arguments and returns true; when
    /// the product has no license, it leaves them unchanged and returns false.
    /// </summary>
    public bool GetRegisteredOwnerInfo(Guid productId, ref string registeredOwner, ref string registeredOrganization)
    {
      var result = false;
      var license = m_license_table.FindLicenseByProductId(productId);
      if (license != null)
      {
        registeredOwner = license.Data.RegisteredOwner;
        registeredOrganization = license.Data.RegisteredOrganization;
        result = true;
      }
      return result;
    }

    /// <summary>
    /// Returns the GuidAttribute value of the executing assembly, or the fixed GUID above when the
    /// assembly has none; InstallNetworkLicense uses it as PluginId.
    /// </summary>
    public static Guid AssemblyGuid()
    {
      string guidString = "51e3409b-68e9-4535-bd6e-a8e85509f07f";
      var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
      if (attributes.Any())
        guidString = ((GuidAttribute)attributes.First()).Value;
      return new Guid(guidString);
    }
    #endregion yarp
    #endregion
  }
}
