/*
 * Defines the shapes of channel messages as JSON-bound classes. ZooDataUpdate carries an
 * operation, the user, product id, build type and title, plus an incoming and an outgoing data
 * file. ZooLicenseDataFile holds a header, one user and five key strings, and can be turned into a
 * network ZooLicense. Both CreateObject helpers return null when parsing fails.
 */
#pragma warning disable
using System;

namespace ZooCommon
{
  public class ZooLicenseUser
  {
    public string UserName { get; set; }
    public string MachineName { get; set; }
  }

  public class ZooDataUpdate
  {
    public enum ChannelOperation
    {
      GetLicense,
      ReturnLicense,
      CheckOut,
      CheckIn,
      UpdateLicense,
      AllowCheckOut
    }

    public ChannelOperation Operation { get; set; }
    public ZooLicenseUser User { get; set; }
    public Guid ProductId { get; set; }
    public int ProductBuildType { get; set; }
    public string ProductTitle { get; set; }
    public ZooLicenseDataFile DataFileIn { get; set; }
    public ZooLicenseDataFile DataFileOut { get; set; }

    public static ZooDataUpdate CreateObject(string json) => Json.CreateObject<ZooDataUpdate>(json);
  }

  public class ZooLicenseDataFile
  {
    public ZooLicenseHeader Header { get; set; }
    public ZooLicenseUser LicenseUser1 { get; set; }
    public string LicenseKey1 { get; set; }
    public string LicenseKey2 { get; set; }
    public string LicenseKey3 { get; set; }
    public string LicenseKey4 { get; set; }
    public string LicenseKey5 { get; set; }

    public static ZooLicenseDataFile CreateObject(string json) => Json.CreateObject<ZooLicenseDataFile>(json);

    /// <summary>
    /// Counts as non-empty only with a header, a non-zero product id and a first key; the other
    /// four keys are not checked.
    /// </summary>
    public bool LicenseDataFileNotEmpty()
    {
      return Header != null && Header.ProductId != Guid.Empty && !string.IsNullOrEmpty(LicenseKey1);
    }

    /// <summary>
    /// Owner is the user's machine name, or null when there is no user. Header is shared by
    /// reference, not copied, and only LicenseKey1 is carried over. Setting StateType to Network
    /// makes FindLoanedOutLicense and LoanedOutLicenseCount find the licence, and makes
    /// IsNetworkLoanedOut true when nodeType is Network.
    /// </summary>
    public ZooLicense LicenseDataToLicense(LicenseNodeType nodeType)
    {
      var license = new ZooLicense();
      license.NodeType = nodeType;
      license.Owner = LicenseUser1?.MachineName;
      license.Header = Header;
      license.Data.ProductLicense = LicenseKey1;
      license.Status.StateType = LicenseStateType.Network;
      license.Status.DateUpdated = DateTime.UtcNow;
      return license;
    }
  }
}
