/*
 * Declares the host's licensing types as plain data, and keeps per-plug-in settings in a static
 * concurrent map keyed by plug-in id.
 */
#pragma warning disable
// Stand-in for the host application's API (plain stand-in so the licence client can run).
using System;
using System.Collections.Concurrent;
using System.Drawing;

namespace Rhino.PlugIns
{
  public abstract class PlugIn
  {
    static ConcurrentDictionary<Guid, PersistentSettings> m_settings = new ConcurrentDictionary<Guid, PersistentSettings>();

    /// <summary>
    /// The load argument is ignored here and settings stay in memory, one shared object per id,
    /// whereas Rhino keeps plug-in settings on disk.
    /// </summary>
    public static PersistentSettings GetPluginSettings(Guid pluginId, bool load)
    {
      return m_settings.GetOrAdd(pluginId, id => new PersistentSettings());
    }
  }

  public enum ValidateResult { Success, ErrorShowMessage, ErrorHideMessage }

  [Flags]
  public enum LicenseCapabilities
  {
    NoCapabilities = 0,
    SupportsRhinoAccounts = 16,
    SupportsStandalone = 32,
    SupportsZooPerUser = 64
  }

  public class LicenseData
  {
    public string ProductLicense { get; set; }
    public string SerialNumber { get; set; }
    public string LicenseDescription { get; set; }
    public DateTime? DateToExpire { get; set; }
    public int LicenseCount { get; set; }
    public Icon ProductIcon { get; set; }
    public bool RequiresOnlineValidation { get; set; }
  }

  public enum LicenseType { Standalone, Network, NetworkLoanedOut, NetworkCheckedOut, CloudZoo }

  public class LicenseStatus
  {
    public Guid PluginId { get; set; }
    public Guid ProductId { get; set; }
    public ZooCommon.LicenseBuildType BuildType { get; set; }
    public string LicenseTitle { get; set; }
    public string SerialNumber { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public LicenseType LicenseType { get; set; }
    public bool CloudZooLeaseIsValid { get; set; }
    public DateTime? CloudZooLeaseExpiration { get; set; }
    public DateTime? CheckOutExpirationDate { get; set; }
    public string RegisteredOwner { get; set; }
    public string RegisteredOrganization { get; set; }
    public Icon ProductIcon { get; set; }
  }

  public class LicenseLease
  {
    public LicenseLease(string productId, string groupName, string groupId, string userName, string userId, string productTitle, string productVersion, string productEdition, string id, DateTime issuedAt, DateTime expiration, DateTime renewableUntil)
    {
      ProductId = productId;
      GroupName = groupName;
      GroupId = groupId;
      UserName = userName;
      UserId = userId;
      ProductTitle = productTitle;
      ProductVersion = productVersion;
      ProductEdition = productEdition;
      Id = id;
      IssuedAt = issuedAt;
      Expiration = expiration;
      RenewableUntil = renewableUntil;
    }

    public string ProductId { get; }
    public string GroupName { get; }
    public string GroupId { get; }
    public string UserName { get; }
    public string UserId { get; }
    public string ProductTitle { get; }
    public string ProductVersion { get; }
    public string ProductEdition { get; }
    public string Id { get; }
    public DateTime IssuedAt { get; }
    public DateTime Expiration { get; }
    public DateTime RenewableUntil { get; }
  }

  public class LicenseLeaseChangedEventArgs : EventArgs
  {
    public LicenseLeaseChangedEventArgs(LicenseLease lease)
    {
      Lease = lease;
    }

    public LicenseLease Lease { get; }
  }

  public delegate void OnLeaseChangedDelegate(LicenseLeaseChangedEventArgs args, out Icon productIcon);
}
