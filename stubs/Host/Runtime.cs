/*
 * Bundles one product's licensing parameters; VerifyLicenseKey passes its arguments and result
 * straight through the delegate given to the constructor.
 */
#pragma warning disable
// Stand-in for the host application's API (plain stand-in so the licence client can run).
using System;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
  public delegate ValidateResult VerifyLicenseKeyDelegate(string licenseKey, string validationCode, DateTime validationCodeInstallDate, bool gracePeriodExpired, out LicenseData licenseData);

  public class ZooClientParameters
  {
    VerifyLicenseKeyDelegate m_verify_license_key;

    public ZooClientParameters(Guid productGuid, Guid licenseGuid, string productTitle, int productBuildType, string productPath, object parentWindow, LicenseCapabilities capabilities, VerifyLicenseKeyDelegate verifyLicenseKey, OnLeaseChangedDelegate onLeaseChanged)
    {
      ProductGuid = productGuid;
      LicenseGuid = licenseGuid;
      ProductTitle = productTitle;
      ProductBuildType = productBuildType;
      ProductPath = productPath;
      ParentWindow = parentWindow;
      Capabilities = capabilities;
      m_verify_license_key = verifyLicenseKey;
      OnLeaseChanged = onLeaseChanged;
    }

    public Guid ProductGuid { get; }
    public Guid LicenseGuid { get; }
    public string ProductTitle { get; }
    public int ProductBuildType { get; }
    public string ProductPath { get; }
    public object ParentWindow { get; }
    public LicenseCapabilities Capabilities { get; set; }
    public OnLeaseChangedDelegate OnLeaseChanged { get; }

    public ValidateResult VerifyLicenseKey(string licenseKey, string validationCode, DateTime validationCodeInstallDate, bool gracePeriodExpired, out LicenseData licenseData)
    {
      return m_verify_license_key(licenseKey, validationCode, validationCodeInstallDate, gracePeriodExpired, out licenseData);
    }
  }
}
