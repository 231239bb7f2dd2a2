/*
 * Exercises ClientManager and LicenseClient against licence files written into a new folder per
 * test. Where the Zoo server is involved, they run against a local server that records the
 * operation of each request it serves. The recorded operations, in order, show which calls reach
 * the server and which are answered from disk. OnTimerElapsed and ChangeAndSaveLicense are private
 * and reached by reflection, so their names and parameters are tied to these tests.
 */
#pragma warning disable
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using ValidationClient.UI.Models;
using Xunit;
using ZooCommon;
using static ZooClient.Tests.TestSupport;

namespace ZooClient.Tests
{
  public class ClientManagerTests
  {
    [Fact]
    public void StatusTypeAndOwnerDescribeTheLicencesOnDisk()
    {
      NewLicenseFolder();
      var standalone = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None, "Ann");
      var lent = WriteLicense(LicenseNodeType.Network, LicenseStateType.Network);
      var manager = NewManager();

      var statuses = manager.GetLicenseStatus();
      Assert.Equal(2, statuses.Length);
      Assert.Equal(LicenseType.Standalone, statuses.Single(s => s.ProductId == standalone.Header.ProductId).LicenseType);
      // Stored with Network node type and state, the licence is reported as NetworkLoanedOut.
      Assert.Equal(LicenseType.NetworkLoanedOut, manager.GetOneLicenseStatus(lent.Header.ProductId).LicenseType);
      // The numeric type reads 0 for standalone, 2 for the loaned-out licence and -1 for a product
      // without a licence.
      Assert.Equal(0, manager.GetLicenseType(standalone.Header.ProductId));
      Assert.Equal(2, manager.GetLicenseType(lent.Header.ProductId));
      Assert.Equal(-1, manager.GetLicenseType(Guid.NewGuid()));
      string owner = null, organization = null;
      Assert.True(manager.GetRegisteredOwnerInfo(standalone.Header.ProductId, ref owner, ref organization));
      Assert.Equal("Ann", owner);
      Assert.False(manager.GetRegisteredOwnerInfo(Guid.NewGuid(), ref owner, ref organization));
    }

    [Fact]
    public void DeleteRemovesTheLicenceAndItsFiles()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var manager = NewManager();

      Assert.True(manager.DeleteLicense(license.Header.ProductId));
      Assert.False(File.Exists(ZooClientSettings.LicensePath(license.Header)));
      Assert.Equal(-1, manager.GetLicenseType(license.Header.ProductId));
      // Once the files are gone, a second delete finds nothing and returns false.
      Assert.False(manager.DeleteLicense(license.Header.ProductId));
    }

    [Fact]
    public void EchoGoesThroughTheZooServer()
    {
      NewLicenseFolder();
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);
      Assert.Equal("hello", LicenseClient.Echo("hello"));
      // With the host name cleared, Echo gives null rather than throwing.
      ZooClientSettings.SetChannelHostName(null);
      Assert.Null(LicenseClient.Echo("hello"));
    }

    [Fact]
    public void ServerThatLendsNothingAllowsNoCheckOut()
    {
      NewLicenseFolder();
      var lent = WriteLicense(LicenseNodeType.Network, LicenseStateType.Network);
      var manager = NewManager();
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);
      Assert.False(LicenseClient.IsCheckOutEnabled());
      Assert.False(manager.CheckOutLicense(lent.Header.ProductId));
      // Each call sends one request: IsCheckOutEnabled sends AllowCheckOut, and CheckOutLicense
      // still sends CheckOut after check-out was reported disabled. The licence stays loaned out
      // with no check-out file.
      Assert.Equal(new[] { "AllowCheckOut", "CheckOut" }, served.ToArray());
      Assert.Equal(2, manager.GetLicenseType(lent.Header.ProductId));
      Assert.False(File.Exists(ZooClientSettings.LicenseCheckoutPath(lent.Header)));
    }

    [Fact]
    public void ReturnGivesTheLentLicenceBack()
    {
      NewLicenseFolder();
      var lent = WriteLicense(LicenseNodeType.Network, LicenseStateType.Network);
      var standalone = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var manager = NewManager();
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);
      // A standalone licence cannot be returned, and the single ReturnLicense recorded below shows
      // it sends no request.
      Assert.False(manager.ReturnLicense("host", standalone.Header.ProductId));
      Assert.True(manager.ReturnLicense("host", lent.Header.ProductId));
      Assert.Equal(new[] { "ReturnLicense" }, served.ToArray());
      Assert.Equal(-1, manager.GetLicenseType(lent.Header.ProductId));
    }

    [Fact]
    public void ClosingTheHostReturnsEveryLentLicence()
    {
      NewLicenseFolder();
      var lent = WriteLicense(LicenseNodeType.Network, LicenseStateType.Network);
      var manager = NewManager();
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);
      // Raising the host's Closing event by hand sends ReturnLicense for the lent licence before
      // the next line runs.
      RhinoApp.RaiseClosing();
      Assert.Contains("ReturnLicense", served);
      // With its only licence returned, the manager reports null, not an empty array.
      Assert.Null(manager.GetLicenseStatus());
    }

    [Fact]
    public void LanguageIsKept()
    {
      LicenseClient.SetLanguage(1036);
      Assert.Equal(1036, LicenseClient.Language());
    }

    [Fact]
    public void UnreachableServerIsAChannelError()
    {
      // Port 0 takes a free port, and disposing the server at once leaves nothing listening there,
      // so creating the channel fails.
      var server = new ZooServer.ZooServerStandIn();
      server.Start(0);
      ChannelSettings.HostPort = server.Port;
      server.Dispose();

      var e = Assert.Throws<ClientChannelException>(() => new ClientChannel().Create("localhost"));
      Assert.Equal("Zoo server 'localhost' is not running.", e.Message);
    }

    [Fact]
    public void CheckedOutLicenceIsUsedWithoutTheZooServer()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Network, LicenseStateType.NetworkCheckedOut);
      // An expiry 30 days ahead keeps the check-out valid; Write must succeed so the new date is
      // on disk before the manager is created.
      license.Status.DateToExpireCheckOut = DateTime.UtcNow.AddDays(30);
      Assert.True(license.Write());
      var manager = NewManager();
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);

      var model = Model(license, 0, ValidateResult.Success);
      Assert.True(manager.RetrieveLicense(model));
      Assert.True(model.License.IsNetworkCheckedOut());
      Assert.True(File.Exists(ZooClientSettings.LicenseCheckoutPath(license.Header)));
      // Nothing reaches the server: a valid check-out is used from disk and its check-out file is
      // kept.
      Assert.Empty(served);
    }

    [Fact]
    public void StoredValidationCodeValidatesTheLicenceOnline()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      license.Data.ValidationCode = "CODE-1";
      Assert.True(license.Write());
      var manager = NewManager();
      var codes = new ConcurrentQueue<string>();

      // The check accepts no code or CODE-1 and demands online validation; CODE-1 in the queue
      // shows the stored code reaches the key check.
      var model = Model(license, 0, (string key, string code, DateTime date, bool expired, out LicenseData data) =>
      {
        codes.Enqueue(code);
        data = new LicenseData { ProductLicense = key, RequiresOnlineValidation = true };
        return code == null || code == "CODE-1" ? ValidateResult.Success : ValidateResult.ErrorHideMessage;
      });
      Assert.True(manager.GetLicense(model));
      Assert.Contains("CODE-1", codes);
    }

    [Fact]
    public void TimerRenewsOnlyLentLicences()
    {
      NewLicenseFolder();
      WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var served = new ConcurrentQueue<string>();
      using var server = StartZooServer(served);
      // OnTimerElapsed is invoked by reflection with a null sender and null arguments.
      var onTimerElapsed = typeof(ClientManager).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance);

      onTimerElapsed.Invoke(NewManager(), new object[] { null, null });
      Assert.Empty(served);
      WriteLicense(LicenseNodeType.Network, LicenseStateType.Network);
      // With a network licence now on disk, a new manager's timer sends exactly one UpdateLicense.
      onTimerElapsed.Invoke(NewManager(), new object[] { null, null });
      Assert.Equal(new[] { "UpdateLicense" }, served.ToArray());
    }

    [Fact]
    public void KeyFromTheLicenceFormIsKeptUnderTheProductsBuildType()
    {
      NewLicenseFolder();
      var manager = NewManager();
      var license = new ZooLicense();
      license.Header.ProductId = Guid.NewGuid();
      var keys = new ConcurrentQueue<string>();
      var model = Model(license, 100, (string key, string code, DateTime date, bool expired, out LicenseData data) =>
      {
        keys.Enqueue(key);
        data = null;
        return ValidateResult.ErrorHideMessage;
      });
      // ChangeAndSaveLicense takes the licence, key and choice from the model, so they are set
      // here by hand, whereas RetrieveLicense fills model.License itself.
      model.License = license;
      model.License.Data.ProductLicense = "KEY-1";
      model.Result = LicenseUiModelResult.Standalone;
      var changeAndSaveLicense = typeof(ClientManager).GetMethod("ChangeAndSaveLicense", BindingFlags.NonPublic | BindingFlags.Instance);

      // The key check fails and the call returns false, yet KEY-1 was checked and the product is
      // then listed, with build type 100 reported as Release.
      Assert.False((bool)changeAndSaveLicense.Invoke(manager, new object[] { model, false }));
      Assert.Contains("KEY-1", keys);
      Assert.Equal(LicenseBuildType.Release, manager.GetOneLicenseStatus(license.Header.ProductId).BuildType);
    }

    /// <summary>
    /// Builds a model whose key check returns the given result only for KEY-1, with serial S- plus
    /// the key, and ErrorHideMessage for any other key.
    /// </summary>
    static LicenseUiModel Model(ZooLicense license, int buildType, ValidateResult result)
    {
      return Model(license, buildType, (string key, string code, DateTime date, bool expired, out LicenseData data) =>
      {
        data = new LicenseData { ProductLicense = key, SerialNumber = "S-" + key };
        return key == "KEY-1" ? result : ValidateResult.ErrorHideMessage;
      });
    }

    /// <summary>
    /// The licence's plug-in id becomes the product guid and its product id the licence guid,
    /// matching the constructor's order; the lease callback sets no icon.
    /// </summary>
    static LicenseUiModel Model(ZooLicense license, int buildType, VerifyLicenseKeyDelegate verifyLicenseKey)
    {
      var model = new LicenseUiModel();
      model.ZooClientParameters = new ZooClientParameters(license.Header.PluginId, license.Header.ProductId, "Product", buildType, "host", null, LicenseCapabilities.SupportsStandalone,
        verifyLicenseKey, (LicenseLeaseChangedEventArgs args, out System.Drawing.Icon icon) => icon = null);
      return model;
    }

    [Fact]
    public void KeyCheckDecidesWhetherAStandaloneLicenceIsUsed()
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var manager = NewManager();

      // ErrorShowMessage for the same key makes retrieval fail, so the key check alone decides.
      Assert.False(manager.RetrieveLicense(Model(license, 0, ValidateResult.ErrorShowMessage)));
      var model = Model(license, 0, ValidateResult.Success);
      Assert.True(manager.RetrieveLicense(model));
      // The serial comes from the LicenseData the check returned, showing the licence on disk
      // carries KEY-1.
      Assert.Equal("S-KEY-1", model.License.Data.SerialNumber);
    }

    /// <summary>
    /// Build types 150 and -1 find the licence just as type 0 does in the other tests, while 100 is
    /// a known type and finds none.
    /// </summary>
    [Theory]
    [InlineData(150, true)]
    [InlineData(-1, true)]
    [InlineData(100, false)]
    public void BuildTypesOutsideTheKnownOnesCountAsZero(int buildType, bool found)
    {
      NewLicenseFolder();
      var license = WriteLicense(LicenseNodeType.Standalone, LicenseStateType.None);
      var manager = NewManager();

      Assert.Equal(found, manager.RetrieveLicense(Model(license, buildType, ValidateResult.Success)));
    }
  }
}
