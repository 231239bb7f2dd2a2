/*
 * Keeps the account token as JSON at the path given to CloudZooManager: the constructor loads an
 * existing file, SignIn builds a token from the local user and machine names and writes it, and
 * LogoutAsync clears and deletes it. GetLeaseAsync asks loginPrompt when no token is held and
 * throws the missing-token exception on false. It then calls groupChooser and throws a server
 * exception carrying Error and Description in Data. The version and local-host arguments are
 * ignored.
 */
#pragma warning disable
// Stand-in for the Cloud Zoo licence-lease service client: sign-in is local, leases are always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using McNeel.RhinoAccounts;

namespace McNeel.CloudZoo
{
  public class CloudZooVersion
  {
    readonly string m_name;

    CloudZooVersion(string name)
    {
      m_name = name;
    }

    public static readonly CloudZooVersion Production = new CloudZooVersion("Production");

    public override string ToString()
    {
      return m_name;
    }

    public static bool TryParse(string text, out CloudZooVersion version)
    {
      version = text == Production.m_name ? Production : null;
      return version != null;
    }
  }

  public enum ProgressState
  {
    LoggingIn,
    LoggedIn,
    LoggedInNotification,
    DownloadingProfilePicture
  }

  public class ProgressInfo
  {
    public ProgressInfo(ProgressState state, IDictionary<string, object> metadata, string description)
    {
      State = state;
      Metadata = metadata ?? new Dictionary<string, object>();
      Description = description;
    }

    public ProgressState State { get; }
    public IDictionary<string, object> Metadata { get; }
    public string Description { get; }
  }

  public class ExceptionInfo
  {
    public Type Type { get; set; }
    public IDictionary<string, object> Data { get; set; }
    public string Message { get; set; }
  }

  public class LeaseToken
  {
    public Guid ProductId { get; set; }
    public string Id { get; set; }
    public string ProductTitle { get; set; }
    public string ProductVersion { get; set; }
    public string ProductType { get; set; }
    public string GroupId { get; set; }
    public string BorrowerId { get; set; }
    public DateTime? Iat { get; set; }
    public DateTime? Exp { get; set; }
    public DateTime? RenewableUntil { get; set; }
    public ExceptionInfo LastUpdateExceptionInfo { get; set; }
  }

  public class LeaseChangedEventArgs : EventArgs
  {
    public LeaseToken LeaseToken { get; set; }
    public OpenIDConnectToken OpenIDToken { get; set; }
    public ExceptionInfo ExceptionInfo { get; set; }
  }

  public class LeaseVoidedEventArgs : EventArgs
  {
    public Guid ProductId { get; set; }
    public string ProductTitle { get; set; }
    public string ProductVersion { get; set; }
  }

  public class McNeelCloudZooException : Exception
  {
    public McNeelCloudZooException(string message = null, Exception inner = null) : base(message, inner)
    {
    }
  }

  public class McNeelCloudZooServerException : McNeelCloudZooException
  {
    public McNeelCloudZooServerException(string message, Exception inner) : base(message, inner)
    {
    }
  }

  public class McNeelCloudZooMissingAuthTokenException : McNeelCloudZooException
  {
    public McNeelCloudZooMissingAuthTokenException(string message) : base(message)
    {
    }
  }

  public class McNeelCloudZooAuthTokenMismatchException : McNeelCloudZooException
  {
  }

  public class McNeelCloudZooServerNotReachableException : McNeelCloudZooException
  {
  }

  public class CloudZooManager
  {
    readonly string m_path;

    public CloudZooManager(string path, CloudZooVersion version, bool useLocalHost)
    {
      m_path = path;
      if (File.Exists(path))
        OpenIDConnectToken = JsonSerializer.Deserialize<OpenIDConnectToken>(File.ReadAllText(path));
    }

    public OpenIDConnectToken OpenIDConnectToken { get; private set; }

    public IDictionary<Guid, LeaseToken> LeaseTokens { get; } = new Dictionary<Guid, LeaseToken>();

    public event EventHandler<LeaseChangedEventArgs> OnLeaseChanged;
    public event EventHandler<LeaseChangedEventArgs> OnLeaseUpdateFailed;
    public event EventHandler<LeaseChangedEventArgs> OnLeaseRemotelyVoided;
    public event EventHandler<LeaseVoidedEventArgs> OnLeaseVoided;

    OpenIDConnectToken SignIn()
    {
      OpenIDConnectToken = new OpenIDConnectToken
      {
        Sub = Environment.UserName,
        Name = Environment.UserName,
        Emails = new List<string> { Environment.UserName + "@" + Environment.MachineName },
        EmailVerified = true,
        UpdatedAt = DateTime.UtcNow
      };
      Directory.CreateDirectory(Path.GetDirectoryName(m_path));
      File.WriteAllText(m_path, JsonSerializer.Serialize(OpenIDConnectToken));
      return OpenIDConnectToken;
    }

    public Task<Tuple<OAuth2Token, OpenIDConnectToken>> LoginAsync(CancellationToken cancellationToken, IProgress<ProgressInfo> progress)
    {
      progress?.Report(new ProgressInfo(ProgressState.LoggingIn, null, "Logging in as " + Environment.UserName + "..."));
      var token = SignIn();
      progress?.Report(new ProgressInfo(ProgressState.LoggedIn, null, "Logged in as " + token.Name + "."));
      return Task.FromResult(Tuple.Create(new OAuth2Token(), token));
    }

    public Task LogoutAsync(CancellationToken cancellationToken, IProgress<ProgressInfo> progress)
    {
      OpenIDConnectToken = null;
      if (File.Exists(m_path))
        File.Delete(m_path);
      return Task.CompletedTask;
    }

    public Task<OpenIDConnectToken> UpdateOpenIDConnectTokenAsync(CancellationToken cancellationToken, IProgress<ProgressInfo> progress)
    {
      return Task.FromResult(SignIn());
    }

    public async Task<Tuple<LeaseToken, OAuth2Token, OpenIDConnectToken>> GetLeaseAsync(CancellationToken cancellationToken, IProgress<ProgressInfo> progress, Func<CancellationToken, Task<bool>> loginPrompt, Func<CancellationToken, Func<Task<OpenIDConnectToken>>, Task<string>> groupChooser, Guid productId, bool update)
    {
      if (OpenIDConnectToken == null)
      {
        if (!await loginPrompt(cancellationToken))
          throw new McNeelCloudZooMissingAuthTokenException("You need to log in to get a licence.");
        await LoginAsync(cancellationToken, progress);
      }

      string groupId = await groupChooser(cancellationToken, () => Task.FromResult(OpenIDConnectToken));
      var exception = new McNeelCloudZooServerException(groupId == null ? "No licences are available for this account." : "No licences are available for this team.", null);
      // A null group id counts as the personal account, giving ErrorUserLeaseNoLicenses; any other
      // id gives ErrorGroupLeaseNoLicenses.
      exception.Data["Error"] = groupId == null ? "ErrorUserLeaseNoLicenses" : "ErrorGroupLeaseNoLicenses";
      exception.Data["Description"] = exception.Message;
      throw exception;
    }

    public Task VoidLeaseAsync(CancellationToken cancellationToken, IProgress<ProgressInfo> progress, Guid productId)
    {
      if (LeaseTokens.TryGetValue(productId, out var token))
      {
        LeaseTokens.Remove(productId);
        OnLeaseVoided?.Invoke(this, new LeaseVoidedEventArgs { ProductId = productId, ProductTitle = token.ProductTitle, ProductVersion = token.ProductVersion });
      }
      return Task.CompletedTask;
    }
  }
}
