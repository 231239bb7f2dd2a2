#pragma warning disable
using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;
using ZooClient;
using ZooCommon;
using ZooServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZooClient.Tests
{
  static class TestSupport
  {
    // Points the licence folder at a new folder of the calling test's own.
    public static string NewLicenseFolder()
    {
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "zooclient-tests", Guid.NewGuid().ToString("N")));
      ZooClientSettings.SetChannelHostName(null);
      return ZooClientSettings.LicenseFolder(true, true);
    }

    // A manager as the host gets it, over the licences now on disk.
    public static ClientManager NewManager() => (ClientManager)Activator.CreateInstance(typeof(ClientManager), true);

    public static ZooLicense WriteLicense(LicenseNodeType nodeType, LicenseStateType state, string owner = null, LicenseBuildType buildType = LicenseBuildType.Unspecified)
    {
      var license = new ZooLicense();
      license.NodeType = nodeType;
      license.Status.StateType = state;
      license.Header.ProductId = Guid.NewGuid();
      license.Header.LicenseId = Guid.NewGuid();
      license.Header.BuildType = buildType;
      license.Header.ProductTitle = "Product";
      license.Data.ProductLicense = "KEY-1";
      license.Data.RegisteredOwner = owner;
      Assert.True(license.Write());
      return license;
    }

    // Runs the Zoo server stand-in on a free port and points the client at it.
    public static ZooServerStandIn StartZooServer(ConcurrentQueue<string> served)
    {
      var server = new ZooServerStandIn();
      server.RequestServed += served.Enqueue;
      server.Start(0);
      ChannelSettings.HostPort = server.Port;
      ZooClientSettings.SetChannelHostName("localhost");
      return server;
    }
  }
}
