/*
 * Models a client licence in three parts. The header identifies the plug-in, product, licence and
 * build type, and names the licence file. The licence data carries owner and online-validation
 * details, and the lease status carries sessions and check-out expiry. Expiry helpers compare
 * stored dates with DateTime.UtcNow.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;

namespace ZooCommon
{
  public class ZooLicenseHeader
  {
    public Guid PluginId { get; set; }
    public Guid ProductId { get; set; }
    public Guid LicenseId { get; set; }
    public int LicenseInstance { get; set; }
    public LicenseBuildType BuildType { get; set; }
    public string ProductTitle { get; set; }

    public string ClientFileName()
    {
      // The build type goes in as its integer, so a value of 1 gives the hyphenated product id
      // followed by _1.lic.
      return ProductId.ToString("D") + "_" + (int)BuildType + ".lic";
    }
  }

  public class ZooLicenseData
  {
    public string ProductLicense { get; set; }
    public string SerialNumber { get; set; }
    public string LicenseTitle { get; set; }
    public int LicenseCount { get; set; }
    public string RegisteredOwner { get; set; }
    public string RegisteredOrganization { get; set; }
    public string RegisteredEmail { get; set; }
    public DateTime DateAdded { get; set; }
    public DateTime? DateToExpire { get; set; }
    [JsonIgnore]
    public Icon ProductIcon { get; set; }
    public bool RequiresOnlineValidation { get; set; }
    public DateTime OnlineValidationRequiredBefore { get; set; }
    public string ValidationCode { get; set; }
    public DateTime ValidationCodeInstallDate { get; set; }

    public bool LicenseExpires() => DateToExpire.HasValue;

    /// <summary>
    /// A missing expiry date makes the lifted comparison false, so a licence without one is never
    /// expired.
    /// </summary>
    public bool IsLicenseExpired() => DateToExpire < DateTime.UtcNow;

    /// <summary>
    /// Days are truncated and floored at zero, so 2.9 days gives 2 and a past date gives 0; false
    /// means there is no expiry at all.
    /// </summary>
    public bool DaysToLicenseExpire(ref int days)
    {
      days = LicenseExpires() ? Math.Max(0, (int)(DateToExpire.Value - DateTime.UtcNow).TotalDays) : 0;
      return LicenseExpires();
    }
  }

  public class ZooLicenseStatus
  {
    public LicenseStateType StateType { get; set; }
    public List<string> Sessions { get; set; } = new List<string>();
    public DateTime DateUpdated { get; set; }
    public DateTime? DateToExpireCheckOut { get; set; }

    public static ZooLicenseStatus CreateObject(string json) => Json.CreateObject<ZooLicenseStatus>(json);

    public bool CheckOutExpires() => DateToExpireCheckOut.HasValue;

    public bool IsCheckOutExpired() => DateToExpireCheckOut < DateTime.UtcNow;

    public bool DaysToCheckOutExpire(ref int days)
    {
      days = CheckOutExpires() ? Math.Max(0, (int)(DateToExpireCheckOut.Value - DateTime.UtcNow).TotalDays) : 0;
      return CheckOutExpires();
    }
  }
}
