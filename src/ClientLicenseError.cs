/*
 * Holds the error states a licence check can report, a holder whose error starts as LicenseOk, and
 * an exception type for a cancelled get.
 */
#pragma warning disable
using System;

namespace ZooClient
{
  enum ClientLicenseError
  {
    LicenseOk,
    LicenseInvalid,
    LicenseCheckOutInvalid,
    LicenseCheckOutExpired
  }

  class ClientLicenseErrorData
  {
    public ClientLicenseError Error { get; set; } = ClientLicenseError.LicenseOk;
  }

  class GetLicenseCanceledException : Exception
  {
  }
}
