/*
 * Works out where licence files live and stores the Zoo server name. The folder is
 * ZooClient/Licenses under the user's or the machine's application data. A licence file path comes
 * from the header's ClientFileName, with the extension switched to .lease or .checkout when
 * needed. The server name is kept under the key "ZooServer" in the LicensingSettings child of the
 * plugin settings.
 */
#pragma warning disable
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ZooCommon;

namespace ZooClient
{
  static class ZooClientSettings
  {
    const string HostNameKey = "ZooServer";

    static Rhino.PersistentSettings Settings => Rhino.PlugIns.PlugIn.GetPluginSettings(Rhino.RhinoApp.CurrentRhinoId, false).AddChild("LicensingSettings");

    public static string LicenseFolder(bool user, bool create)
    {
      // DoNotVerify returns the path even when the folder is missing; the folder is created only
      // when create is true.
      var root = Environment.GetFolderPath(user ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify);
      var folder = Path.Combine(root, "ZooClient", "Licenses");
      if (create)
        Directory.CreateDirectory(folder);
      return folder;
    }

    public static bool ElevateAndCreateLicenseFolder()
    {
      try
      {
        LicenseFolder(true, true);
        return true;
      }
      catch
      {
        return false;
      }
    }

    public static string LicensePath(ZooLicenseHeader header, bool lease = false, bool create = false)
    {
      var name = header.ClientFileName();
      // For a lease, ChangeExtension replaces whatever extension the header's file name has with
      // .lease.
      return Path.Combine(LicenseFolder(true, create), lease ? Path.ChangeExtension(name, ".lease") : name);
    }

    public static string LicenseCheckoutPath(ZooLicenseHeader header)
    {
      return Path.Combine(LicenseFolder(true, false), Path.ChangeExtension(header.ClientFileName(), ".checkout"));
    }

    public static string ChannelHostName()
    {
      var name = Settings.GetString(HostNameKey, null);
      // An empty stored value is reported as null, the same as no value.
      return string.IsNullOrEmpty(name) ? null : name;
    }

    public static void SetChannelHostName(string hostName)
    {
      Settings.SetString(HostNameKey, hostName);
    }

    public static string ChannelIpAddress()
    {
      try
      {
        var addresses = Dns.GetHostAddresses(ChannelHostName());
        // Prefers an IPv4 address and otherwise takes the first address returned. Any lookup
        // failure gives null.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
        return address?.ToString();
      }
      catch
      {
        return null;
      }
    }

    public static string LocalHostName() => Environment.MachineName;

    public static ZooLicenseUser LocalLicenseUser()
    {
      return new ZooLicenseUser { UserName = Environment.UserName, MachineName = LocalHostName() };
    }

    /// <summary>
    /// 15 × 60 × 1000 = 900000 milliseconds, which is fifteen minutes.
    /// </summary>
    public static int UpdateInterval() => 15 * 60 * 1000;
  }
}
