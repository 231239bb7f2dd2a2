/*
 * Models one licence record made of an owner, a node kind, a header, data and a status. Both
 * constructors leave the header, data and status non-null. The copy constructor makes a deep copy
 * through a JSON round trip, then takes ProductIcon from the source. The Is predicates sort a
 * licence by NodeType and Status.StateType, and Write uses the same checks to choose which file it
 * writes.
 */
#pragma warning disable
using System;
using System.IO;
using ZooClient;

namespace ZooCommon
{
  public class ZooLicense
  {
    public string Owner { get; set; }
    public LicenseNodeType NodeType { get; set; }
    public ZooLicenseHeader Header { get; set; }
    public ZooLicenseData Data { get; set; }
    public ZooLicenseStatus Status { get; set; }

    public ZooLicense()
    {
      Initialize();
    }

    /// <summary>
    /// A null source leaves the defaults set by Initialize.
    /// </summary>
    public ZooLicense(ZooLicense other) : this()
    {
      if (other == null)
        return;
      var copy = Json.CreateObject<ZooLicense>(Json.CreateString(other));
      Owner = copy.Owner;
      NodeType = copy.NodeType;
      Header = copy.Header;
      Data = copy.Data;
      Status = copy.Status;
      Data.ProductIcon = other.Data.ProductIcon;
    }

    public void Initialize()
    {
      Owner = null;
      NodeType = LicenseNodeType.Standalone;
      Header = new ZooLicenseHeader();
      Data = new ZooLicenseData();
      Status = new ZooLicenseStatus();
    }

    /// <summary>
    /// Needs non-zero product and licence ids and a NodeType that is a declared value, so a cast
    /// value such as 7 fails. ClientLicenseTable drops files that fail this check.
    /// </summary>
    public bool IsValid()
    {
      return Header.ProductId != Guid.Empty && Header.LicenseId != Guid.Empty && Enum.IsDefined(NodeType);
    }

    public static bool IsNotValid(ZooLicense license) => license == null || !license.IsValid();

    public bool IsStandalone() => NodeType == LicenseNodeType.Standalone;

    /// <summary>
    /// True for a network licence whose state is neither loaned out nor checked out, for example
    /// StateType None.
    /// </summary>
    public bool IsNetwork() => NodeType == LicenseNodeType.Network && Status.StateType != LicenseStateType.Network && Status.StateType != LicenseStateType.NetworkCheckedOut;

    public bool IsNetworkLoanedOut() => NodeType == LicenseNodeType.Network && Status.StateType == LicenseStateType.Network;

    /// <summary>
    /// Looks at the state only, so any node type that is checked out counts.
    /// </summary>
    public bool IsNetworkCheckedOut() => Status.StateType == LicenseStateType.NetworkCheckedOut;

    public bool IsCloudZoo() => NodeType == LicenseNodeType.CloudZoo;

    /// <summary>
    /// When data is null, only the product title is copied. LicenseDescription is stored as
    /// LicenseTitle.
    /// </summary>
    public void CopyPluginLicenseData(Rhino.PlugIns.LicenseData data, Rhino.Runtime.ZooClientParameters args)
    {
      if (data != null)
      {
        Data.ProductLicense = data.ProductLicense;
        Data.SerialNumber = data.SerialNumber;
        Data.LicenseTitle = data.LicenseDescription;
        Data.LicenseCount = data.LicenseCount;
        Data.DateToExpire = data.DateToExpire;
        Data.ProductIcon = data.ProductIcon;
        Data.RequiresOnlineValidation = data.RequiresOnlineValidation;
      }
      Header.ProductTitle = args.ProductTitle;
    }

    public bool IsLicenseValidationGracePeriodExpired(DateTime now)
    {
      // Always false when online validation is not required. The comparison is strict, so at the
      // exact deadline the grace period has not yet expired.
      return Data.RequiresOnlineValidation && now > Data.OnlineValidationRequiredBefore;
    }

    public bool Write()
    {
      try
      {
        ZooClientSettings.LicenseFolder(true, true);
        // Checked in this order: CloudZoo licences go to the .lease path, then checked-out
        // licences go to the .checkout path, and everything else goes to the plain path. These
        // match the patterns ClientLicenseTable loads.
        string path = IsCloudZoo() ? ZooClientSettings.LicensePath(Header, true)
          : IsNetworkCheckedOut() ? ZooClientSettings.LicenseCheckoutPath(Header)
          : ZooClientSettings.LicensePath(Header);
        // The folder is created first. Any failure while creating it or writing gives false.
        File.WriteAllText(path, Json.CreateString(this));
        return true;
      }
      catch
      {
        return false;
      }
    }

    public static bool FileExists(string path) => File.Exists(path);

    /// <summary>
    /// A missing file gives false without trying to delete it, and a failed delete also gives
    /// false.
    /// </summary>
    public static bool Delete(string path)
    {
      if (!File.Exists(path))
        return false;
      try
      {
        File.Delete(path);
        return true;
      }
      catch
      {
        return false;
      }
    }
  }
}
