/*
 * Runs one licensing verb from the command line through LicenseClient inside a small Eto
 * application and prints the result to the console. Main reads the verb, then reads options that
 * change the product id, title and build type or write values into the LicensingSettings child of
 * the plugin settings. Any other argument becomes the verb's text. The verb runs only after the
 * form is shown, from a call posted to the UI loop, so any dialog the licence client opens has a
 * running loop behind it. Run maps each verb to one LicenseClient call and formats its answer, and
 * VerifyProductKey and OnLeaseChanged are the callbacks handed to the client.
 */
#pragma warning disable
using System;
using System.Drawing;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using ZooClient;

namespace Host
{
  // Does the host application's part: starts an Eto application, describes one product and runs one verb through LicenseClient.
  static class Program
  {
    /// <summary>
    /// Printed when no arguments are given, and also returned by Run for a verb it does not know.
    /// </summary>
    const string Usage = "usage: Host <get|ask|status|type|owner|return|checkout|checkin|convert|delete|checkout-enabled|echo|login|logout|user|language> [text|lcid]\n" +
      "            [--product <licence guid>] [--title <product title>] [--build <build type>] [--set <LicensingSettings key>=<value>]...";

    [STAThread]
    static int Main(string[] args)
    {
      if (args.Length == 0)
      {
        Console.WriteLine(Usage);
        // Exit codes: 2 means no verb was given, 1 means the verb threw, and 0 covers everything
        // else.
        return 2;
      }
      string verb = args[0];
      string text = null;
      // Product used when no --product option is given.
      var licenseId = new Guid("2f1b07e5-6c53-4b9e-9c39-1d5a2b6c8e41");
      string title = "Example Product";
      int buildType = 0;
      // This is the same settings node that ZooClientSettings reads the Zoo server name from, so
      // "--set ZooServer=host" changes the server the client uses.
      var settings = PlugIn.GetPluginSettings(RhinoApp.CurrentRhinoId, false).AddChild("LicensingSettings");
      for (int i = 1; i < args.Length; i++)
      {
        if (args[i] == "--product")
          licenseId = new Guid(args[++i]);
        else if (args[i] == "--title")
          title = args[++i];
        else if (args[i] == "--build")
          buildType = int.Parse(args[++i]);
        else if (args[i] == "--set")
        {
          // Splits at the first '=' only, so "a=b=c" stores "b=c" under key a. A value that parses
          // as a bool, such as "key=true", goes through SetBool, and "key=abc" goes through
          // SetString.
          string[] pair = args[++i].Split('=', 2);
          if (bool.TryParse(pair[1], out bool flag))
            settings.SetBool(pair[0], flag);
          else
            settings.SetString(pair[0], pair[1]);
        }
        else
          text = args[i];
      }

      var app = new Application(Eto.Platforms.Gtk);
      var form = new Form { Title = "Host", ClientSize = new Eto.Drawing.Size(320, 120) };
      // Offers standalone, per-user Zoo and account licensing, and passes the two callbacks
      // defined below.
      var parameters = new ZooClientParameters(licenseId, licenseId, title, buildType, Assembly.GetEntryAssembly().Location, null,
        LicenseCapabilities.SupportsStandalone | LicenseCapabilities.SupportsZooPerUser | LicenseCapabilities.SupportsRhinoAccounts,
        VerifyProductKey, OnLeaseChanged);
      int exitCode = 0;
      // AsyncInvoke holds the verb back until the loop started by app.Run picks it up.
      form.Shown += (sender, e) => app.AsyncInvoke(() =>
      {
        try
        {
          Console.WriteLine(Run(verb, text, parameters));
        }
        catch (Exception ex)
        {
          Console.WriteLine("error: " + ex.Message);
          // Captured by the closure and read by Main only after app.Run returns.
          exitCode = 1;
        }
        // Raises the closing notification first, then quits the loop so that Main can return the
        // exit code.
        RhinoApp.RaiseClosing();
        app.Quit();
      });
      app.Run(form);
      return exitCode;
    }

    static string Run(string verb, string text, ZooClientParameters parameters)
    {
      Guid id = parameters.LicenseGuid;
      switch (verb)
      {
        case "get": return "get: " + LicenseClient.GetLicense(parameters);
        case "ask": return "ask: " + LicenseClient.AskUserForLicense(parameters);
        case "status":
          // A null result is reported as no licences. Otherwise each status gets one line, a
          // missing expiry prints "never", and the last newline is trimmed.
          var all = LicenseClient.GetLicenseStatus();
          if (all == null)
            return "status: no licences";
          string lines = "";
          foreach (var status in all)
            lines += string.Format("status: {0} {1} '{2}' serial '{3}' owner '{4}' expires {5}\n", status.ProductId, status.LicenseType, status.LicenseTitle, status.SerialNumber, status.RegisteredOwner, status.ExpirationDate?.ToString() ?? "never");
          return lines.TrimEnd();
        case "type": return "type: " + LicenseClient.GetLicenseType(id);
        case "owner":
          string owner = null, organization = null;
          // Owner and organization start as null and are filled through the ref parameters; they
          // are printed next to the found flag.
          bool found = LicenseClient.GetRegisteredOwnerInfo(id, ref owner, ref organization);
          return string.Format("owner: {0} '{1}' '{2}'", found, owner, organization);
        case "return": return "return: " + LicenseClient.ReturnLicense(Assembly.GetEntryAssembly().Location, id);
        case "checkout": return "checkout: " + LicenseClient.CheckOutLicense(id);
        case "checkin": return "checkin: " + LicenseClient.CheckInLicense(id);
        case "convert": return "convert: " + LicenseClient.ConvertLicense(id);
        case "delete": return "delete: " + LicenseClient.DeleteLicense(id);
        case "checkout-enabled": return "checkout-enabled: " + LicenseClient.IsCheckOutEnabled();
        // With no text argument, "hello" is echoed.
        case "echo": return "echo: " + LicenseClient.Echo(text ?? "hello");
        case "login": return "login: " + LicenseClient.LoginToCloudZoo() + " " + LicenseClient.LoggedInUserName;
        case "logout": return "logout: " + LicenseClient.LogoutOfCloudZoo() + " " + LicenseClient.UserIsLoggedIn;
        case "user": return "user: " + LicenseClient.UserIsLoggedIn + " " + LicenseClient.LoggedInUserName;
        case "language":
          // With an argument such as "language 1033", the language is set before it is read back.
          // A non-numeric argument makes int.Parse throw, so Main prints an error and exits with
          // 1.
          if (text != null)
            LicenseClient.SetLanguage(int.Parse(text));
          return "language: " + LicenseClient.Language();
      }
      // An unknown verb returns the usage text, which Main prints with exit code 0.
      return Usage;
    }

    // The product's own key check: this example product accepts no key.
    static ValidateResult VerifyProductKey(string licenseKey, string validationCode, DateTime validationCodeInstallDate, bool gracePeriodExpired, out LicenseData licenseData)
    {
      // Refuses every key: it gives no licence data and returns a result that asks for a message.
      licenseData = null;
      Console.WriteLine("key check refused: " + licenseKey);
      return ValidateResult.ErrorShowMessage;
    }

    /// <summary>
    /// Prints each lease change; a null lease prints "lease: none". No product icon is supplied.
    /// </summary>
    static void OnLeaseChanged(LicenseLeaseChangedEventArgs args, out Icon productIcon)
    {
      productIcon = null;
      var lease = args.Lease;
      Console.WriteLine(lease == null ? "lease: none" : string.Format("lease: {0} {1} {2} until {3}", lease.ProductTitle, lease.ProductVersion, lease.Id, lease.Expiration));
    }
  }
}
