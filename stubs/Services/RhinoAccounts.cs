/*
 * Declares the account token, its groups keyed by string, and empty account exception types.
 */
#pragma warning disable
// Stand-in for the user-account service client: the signed-in user's token and the account errors.
using System;
using System.Collections.Generic;

namespace McNeel.RhinoAccounts
{
  public class OpenIDConnectToken
  {
    public class RhinoAccountsGroup
    {
      public string Id { get; set; }
      public string Name { get; set; }
    }

    public string Sub { get; set; }
    public string Name { get; set; }
    public List<string> Emails { get; set; } = new List<string>();
    public bool? EmailVerified { get; set; }
    public string Picture { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public Dictionary<string, RhinoAccountsGroup> AllGroups { get; set; } = new Dictionary<string, RhinoAccountsGroup>();
  }

  public class OAuth2Token
  {
  }

  public class RhinoAccountsException : Exception
  {
  }

  public class RhinoAccountsServerNotReachableException : RhinoAccountsException
  {
  }

  public class RhinoAccountsCannotListenException : RhinoAccountsException
  {
  }
}
