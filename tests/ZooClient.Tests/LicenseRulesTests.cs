/*
 * Tests the client licence rules: a licence written to disk and read back through the licence
 * table, the single kind that each node type and state gives, expiry day counts, one table entry
 * per product and build type, reloading a changed file, and turning a server data-file answer into
 * a lent licence. The disk tests start with NewLicenseFolder, which points the settings at a fresh
 * folder through an environment variable. Test parallelization is disabled for the assembly, so
 * tests that change process-wide settings don't run at the same time.
 */
#pragma warning disable
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZooCommon;
using static ZooClient.Tests.TestSupport;

namespace ZooClient.Tests
{
  public class LicenseRulesTests
  {
    [Fact]
    public void WrittenLicenceIsReadBackWhole()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Network, LicenseStateType.NetworkCheckedOut, "Ann", LicenseBuildType.Release);
      // A UTC date with whole seconds, so the JSON comparison below can match after the round trip
      // through the file.
      license.Data.DateToExpire = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      license.Status.Sessions.Add("session");
      license.Status.DateToExpireCheckOut = DateTime.UtcNow.AddDays(3);
      Assert.True(license.Write());
      // A network checked-out licence is expected at the checkout path, not at the plain licence
      // path.
      Assert.True(File.Exists(ZooClientSettings.LicenseCheckoutPath(license.Header)));

      var table = new ClientLicenseTable();
      table.LoadAllLicenses();
      var read = table.FindCheckedOutLicense(license.Header.ProductId);
      // Comparing serialized strings checks every written field at once, since the read licence is
      // a different object.
      Assert.Equal(Json.CreateString(license), Json.CreateString(read));
      Assert.True(read.IsNetworkCheckedOut());
    }

    [Theory]
    [InlineData(LicenseNodeType.Standalone, LicenseStateType.None, "Standalone")]
    [InlineData(LicenseNodeType.Network, LicenseStateType.None, "Network")]
    [InlineData(LicenseNodeType.Network, LicenseStateType.Network, "NetworkLoanedOut")]
    [InlineData(LicenseNodeType.Network, LicenseStateType.NetworkCheckedOut, "NetworkCheckedOut")]
    [InlineData(LicenseNodeType.CloudZoo, LicenseStateType.None, "CloudZoo")]
    public void NodeTypeAndStateGiveOneKind(LicenseNodeType nodeType, LicenseStateType state, string kind)
    {
      var license = new ZooLicense();
      license.NodeType = nodeType;
      license.Status.StateType = state;
      var kinds = new[]
      {
        license.IsStandalone() ? "Standalone" : null,
        license.IsNetwork() ? "Network" : null,
        license.IsNetworkLoanedOut() ? "NetworkLoanedOut" : null,
        license.IsNetworkCheckedOut() ? "NetworkCheckedOut" : null,
        license.IsCloudZoo() ? "CloudZoo" : null,
      };
      // Exactly one of the five predicates must hold, and it must be the expected kind.
      Assert.Equal(new[] { kind }, kinds.Where(k => k != null));
    }

    [Fact]
    public void ExpiryDatesCountDays()
    {
      var license = new ZooLicense();
      // Starts at -1 so each assertion shows that the call overwrote it.
      int days = -1;
      Assert.False(license.Data.LicenseExpires());
      Assert.False(license.Data.IsLicenseExpired());
      Assert.False(license.Status.CheckOutExpires());

      // The extra hour keeps more than ten whole days left while the test runs, so the count is 10
      // and not 9.
      license.Data.DateToExpire = DateTime.UtcNow.AddDays(10).AddHours(1);
      license.Data.DaysToLicenseExpire(ref days);
      Assert.Equal(10, days);
      Assert.False(license.Data.IsLicenseExpired());

      license.Status.DateToExpireCheckOut = DateTime.UtcNow.AddDays(-1);
      Assert.True(license.Status.IsCheckOutExpired());
      license.Status.DaysToCheckOutExpire(ref days);
      // A checkout date one day in the past counts as 0 days, not a negative number.
      Assert.Equal(0, days);
    }

    [Fact]
    public void TableKeepsOneLicencePerProductAndBuildType()
    {
      var table = new ClientLicenseTable();
      var productId = Guid.NewGuid();
      ZooLicense Add(LicenseBuildType buildType, LicenseStateType state)
      {
        var license = new ZooLicense();
        license.NodeType = LicenseNodeType.Network;
        license.Header.ProductId = productId;
        license.Header.BuildType = buildType;
        license.Status.StateType = state;
        table.ReplaceLicense(license);
        return license;
      }
      Add(LicenseBuildType.Unspecified, LicenseStateType.None);
      // Same product and build type as the previous licence, so it replaces it; the table ends
      // with 2 entries, not 3.
      var lent = Add(LicenseBuildType.Unspecified, LicenseStateType.Network);
      var checkedOut = Add(LicenseBuildType.Release, LicenseStateType.NetworkCheckedOut);

      Assert.Equal(2, table.Count());
      // Lookup by number: 0 finds the Unspecified-build licence, 100 the Release one, and 200
      // nothing.
      Assert.Same(lent, table.FindLicense(productId, 0));
      Assert.Same(checkedOut, table.FindLicense(productId, 100));
      Assert.Null(table.FindLicense(productId, 200));
      Assert.Same(lent, table.FindLoanedOutLicense(productId));
      Assert.Same(checkedOut, table.FindCheckedOutLicense(productId));
      Assert.Null(table.FindLoanedOutLicense(Guid.NewGuid()));
      Assert.Equal(1, table.LoanedOutLicenseCount());
      Assert.Equal(1, table.CheckedOutLicenseCount());

      Assert.True(table.RemoveLicense(lent));
      // A second remove of the same licence reports false.
      Assert.False(table.RemoveLicense(lent));
      Assert.Equal(0, table.LoanedOutLicenseCount());
      table.Clear();
      Assert.Empty(table);
    }

    [Fact]
    public void TableReloadsALicenceFileChangedOnDisk()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var table = new ClientLicenseTable();
      table.LoadAllLicenses();
      var fileName = license.Header.ClientFileName();
      // The file hasn't changed since loading, so there is nothing to reload.
      Assert.Null(table.ReloadLicenseByFileDate(fileName));

      license.Data.ProductLicense = "KEY-2";
      license.Write();
      // Moves the write time a minute ahead so the file counts as newer than the loaded copy, even
      // if the rewrite kept the same timestamp.
      File.SetLastWriteTimeUtc(ZooClientSettings.LicensePath(license.Header), DateTime.UtcNow.AddMinutes(1));
      Assert.Equal("KEY-2", table.ReloadLicenseByFileDate(fileName).Data.ProductLicense);
      // Reloading also replaces the table's entry for the product.
      Assert.Equal("KEY-2", table.FindLicenseByProductId(license.Header.ProductId).Data.ProductLicense);
    }

    [Fact]
    public void ZooAnswerCarriesALentLicenceOnlyWithItsData()
    {
      var header = new ZooLicenseHeader { ProductId = Guid.NewGuid(), LicenseId = Guid.NewGuid() };
      // Round-trips through JSON, as an answer from the server would arrive.
      var answer = ZooLicenseDataFile.CreateObject(Json.CreateString(new ZooLicenseDataFile { Header = header, LicenseKey1 = "KEY-1" }));
      Assert.True(answer.LicenseDataFileNotEmpty());
      var license = answer.LicenseDataToLicense(LicenseNodeType.Network);
      Assert.True(license.IsValid());
      Assert.True(license.IsNetworkLoanedOut());
      Assert.Equal("KEY-1", license.Data.ProductLicense);

      Assert.False(new ZooLicenseDataFile().LicenseDataFileNotEmpty());
      // A header without a licence key still counts as empty.
      Assert.False(new ZooLicenseDataFile { Header = header }.LicenseDataFileNotEmpty());
      Assert.Null(ZooLicenseStatus.CreateObject(null));
    }
  }
}
