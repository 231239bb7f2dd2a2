/*
 * Wraps one TCP connection to a Zoo server and turns each license request into a single request
 * and reply exchange. Create connects within the configured timeout and has to run before any
 * other call. The license methods then build a ZooDataUpdate with an operation code, serialize it
 * to JSON and send it through EchoInternal, and most of them parse the one-line reply. Failures at
 * any stage surface as ClientChannelException with a localized message, while EchoInternal itself
 * signals failure only by returning null. Dispose releases the reader, the stream and the client
 * in that order and can be called repeatedly.
 */
#pragma warning disable
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace ZooClient
{
  /// <summary>
  /// Carries the localized message for connection and protocol failures; ClientManager catches this
  /// type specifically and lets other exceptions pass through.
  /// </summary>
  class ClientChannelException : Exception
  {
    internal ClientChannelException(string msg) : base(msg) { }
  }

  class ClientChannel : IDisposable
  {
    #region members

    /// <summary>
    /// Reader, stream and client are set together by a successful Create and cleared together by
    /// Dispose; a null stream means there is no usable connection.
    /// </summary>
    StreamReader m_reader = null;
    NetworkStream m_stream = null;
    TcpClient m_client = null;

    #endregion // members

    /// <summary>
    /// Connects to hostName on the configured port, waiting at most ChannelSettings.Timeout for the
    /// asynchronous connect, and keeps the stream and a StreamReader over it for EchoInternal.
    /// Socket errors are mapped to messages: HostNotFound and TimedOut both give the 'unable to
    /// find' text, ConnectionRefused gives the 'not running' text, and anything else gives the
    /// socket message followed by the host in parentheses.
    /// </summary>
    internal void Create(string hostName)
    {
      try
      {
        m_client = new TcpClient();
        IAsyncResult result = m_client.BeginConnect(hostName, ZooCommon.ChannelSettings.HostPort, null, null);
        // WaitOne returns false when the timeout passes before the connect completes.
        bool success = result.AsyncWaitHandle.WaitOne(ZooCommon.ChannelSettings.Timeout, true);
        if (success)
        {
          m_client.EndConnect(result);
          m_stream = m_client.GetStream();
          m_reader = new StreamReader(m_stream);
        }
        else
        {
          // This exception is caught by the general catch below and rethrown with ' (hostName)'
          // appended, so the caller sees, for example, 'Timeout error, cancelling operation.
          // (server1)'.
          throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Timeout error, cancelling operation.", 131));
        }
      }
      catch (SocketException e)
      {
        // Capture(...).Throw() raises the new ClientChannelException in place of the socket
        // exception; the original is not kept as an inner exception.
        ExceptionDispatchInfo.Capture(new ClientChannelException(e.SocketErrorCode == SocketError.HostNotFound
          ? string.Format(Rhino.UI.Localization.LocalizeString("Unable to find Zoo server '{0}'.", 132), hostName)
          : e.SocketErrorCode == SocketError.TimedOut
          ? string.Format(Rhino.UI.Localization.LocalizeString("Unable to find Zoo server '{0}'.", 132), hostName)
          : e.SocketErrorCode == SocketError.ConnectionRefused
          ? string.Format(Rhino.UI.Localization.LocalizeString("Zoo server '{0}' is not running.", 133), hostName)
          : e.Message + " (" + hostName + ")")).Throw();
      }
      catch (Exception e)
      {
        ExceptionDispatchInfo.Capture(new ClientChannelException(e.Message + " (" + hostName + ")")).Throw();
      }
    }

    #region functions

    /// <summary>
    /// Asks the server for a license of productId at the given build type. Returns null when the
    /// reply has no DataFileOut or an empty one; otherwise the reply's license data is converted
    /// into a license marked LicenseNodeType.Network.
    /// </summary>
    internal ZooCommon.ZooLicense LoanOutLicense(ZooCommon.ZooLicenseUser licenseUser, Guid productId, int productBuildType, string productTitle)
    {
      ZooCommon.ZooLicense zooLicense = null;
      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.GetLicense;
      zooData.User = licenseUser;
      zooData.ProductId = productId;
      zooData.ProductBuildType = productBuildType;
      zooData.ProductTitle = productTitle;
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      // An empty JSON string means serialization failed, and the request is abandoned before
      // anything is sent.
      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in LoadOutLicense().", 134));
      }

      // EchoInternal returns null on any I/O failure or unreadable stream, and this check turns
      // that into a communication error.
      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in LoanOutLicense().", 135));
      }

      zooData = ZooCommon.ZooDataUpdate.CreateObject(strOut);
      if (zooData.DataFileOut != null && zooData.DataFileOut.LicenseDataFileNotEmpty())
        zooLicense = zooData.DataFileOut.LicenseDataToLicense(ZooCommon.LicenseNodeType.Network);

      return zooLicense;
    }

    /// <summary>
    /// Hands a loaned license back to the server. The header and user go into a ZooLicenseDataFile
    /// that is serialized and parsed back through CreateObject before being attached as DataFileIn;
    /// CheckOut, CheckIn, UpdateLicense and IsCheckOutEnabled use the same sequence. Only a
    /// non-empty reply is required, and its content is not read.
    /// </summary>
    internal void LoanInLicense(ZooCommon.ZooLicenseUser licenseUser, ZooCommon.ZooLicenseHeader licenseHeader)
    {
      ZooCommon.ZooLicenseDataFile dataFileIn = new ZooCommon.ZooLicenseDataFile();
      dataFileIn.Header = licenseHeader;
      dataFileIn.LicenseUser1 = licenseUser;
      string contentIn = ZooCommon.Json.CreateString<ZooCommon.ZooLicenseDataFile>(dataFileIn);
      if (string.IsNullOrEmpty(contentIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in LoanInLicense().", 136));
      }

      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.ReturnLicense;
      zooData.DataFileIn = ZooCommon.ZooLicenseDataFile.CreateObject(contentIn);
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in LoanInLicense().", 137));
      }

      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in LoanInLicense().", 138));
      }
    }

    /// <summary>
    /// Requests a check-out of the header's license. A status is built only when the reply has a
    /// DataFileOut for which LicenseDataFileNotEmpty is false, and it is created from the first of
    /// the five license keys that Eval accepts. Every other case returns null.
    /// </summary>
    internal ZooCommon.ZooLicenseStatus CheckOutLicense(ZooCommon.ZooLicenseUser licenseUser, ZooCommon.ZooLicenseHeader licenseHeader)
    {
      ZooCommon.ZooLicenseStatus zooStatus = null;

      ZooCommon.ZooLicenseDataFile dataFileIn = new ZooCommon.ZooLicenseDataFile();
      dataFileIn.Header = licenseHeader;
      dataFileIn.LicenseUser1 = licenseUser;
      string contentIn = ZooCommon.Json.CreateString<ZooCommon.ZooLicenseDataFile>(dataFileIn);
      if (string.IsNullOrEmpty(contentIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in CheckOutLicense().", 139));
      }

      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.CheckOut;
      zooData.DataFileIn = ZooCommon.ZooLicenseDataFile.CreateObject(contentIn);
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in CheckOutLicense().", 140));
      }

      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in CheckOutLicense().", 141));
      }

      zooData = ZooCommon.ZooDataUpdate.CreateObject(strOut);
      if (zooData.DataFileOut != null && !zooData.DataFileOut.LicenseDataFileNotEmpty())
      {
        zooStatus = ZooCommon.ZooLicenseStatus.CreateObject(
          Eval(zooData.DataFileOut.LicenseKey1,
            zooData.DataFileOut.LicenseKey2,
            zooData.DataFileOut.LicenseKey3,
            zooData.DataFileOut.LicenseKey4,
            zooData.DataFileOut.LicenseKey5));
      }

      return zooStatus;
    }

    /// <summary>
    /// Same exchange and reply handling as CheckOutLicense, using the CheckIn operation;
    /// ClientManager treats a null result as a failed check-in and resets the local state itself.
    /// </summary>
    internal ZooCommon.ZooLicenseStatus CheckInLicense(ZooCommon.ZooLicenseUser licenseUser, ZooCommon.ZooLicenseHeader licenseHeader)
    {
      ZooCommon.ZooLicenseStatus zooStatus = null;

      ZooCommon.ZooLicenseDataFile dataFileIn = new ZooCommon.ZooLicenseDataFile();
      dataFileIn.Header = licenseHeader;
      dataFileIn.LicenseUser1 = licenseUser;
      string contentIn = ZooCommon.Json.CreateString<ZooCommon.ZooLicenseDataFile>(dataFileIn);
      if (string.IsNullOrEmpty(contentIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in CheckInLicense().", 142));
      }

      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.CheckIn;
      zooData.DataFileIn = ZooCommon.ZooLicenseDataFile.CreateObject(contentIn);
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in CheckInLicense().", 143));
      }

      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in CheckInLicense().", 144));
      }

      zooData = ZooCommon.ZooDataUpdate.CreateObject(strOut);
      if (zooData.DataFileOut != null && !zooData.DataFileOut.LicenseDataFileNotEmpty())
      {
        zooStatus = ZooCommon.ZooLicenseStatus.CreateObject(
          Eval(zooData.DataFileOut.LicenseKey1,
            zooData.DataFileOut.LicenseKey2,
            zooData.DataFileOut.LicenseKey3,
            zooData.DataFileOut.LicenseKey4,
            zooData.DataFileOut.LicenseKey5));
      }

      return zooStatus;
    }

    /// <summary>
    /// Sends the UpdateLicense operation for one header; ClientManager's timer calls it for each
    /// loaned and checked-out license. Success means only that a non-empty reply arrived.
    /// </summary>
    internal void UpdateLicense(ZooCommon.ZooLicenseUser licenseUser, ZooCommon.ZooLicenseHeader licenseHeader)
    {
      ZooCommon.ZooLicenseDataFile dataFileIn = new ZooCommon.ZooLicenseDataFile();
      dataFileIn.Header = licenseHeader;
      dataFileIn.LicenseUser1 = licenseUser;
      string contentIn = ZooCommon.Json.CreateString<ZooCommon.ZooLicenseDataFile>(dataFileIn);
      if (string.IsNullOrEmpty(contentIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in UpdateLicense().", 145));
      }

      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.UpdateLicense;
      zooData.DataFileIn = ZooCommon.ZooLicenseDataFile.CreateObject(contentIn);
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in UpdateLicense().", 146));
      }

      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in UpdateLicense().", 147));
      }
    }

    /// <summary>
    /// Sends strIn unchanged, without any JSON wrapping, and returns the reply line; a missing or
    /// empty reply throws, which makes this usable as a reachability check.
    /// </summary>
    internal string Echo(string strIn)
    {
      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Zoo server communication error, cancelling operation.", 148));
      }

      return strOut;
    }

    /// <summary>
    /// Returns true when the server's reply to AllowCheckOut carries a non-empty DataFileOut; the
    /// request holds only the user.
    /// </summary>
    internal bool IsCheckOutEnabled(ZooCommon.ZooLicenseUser licenseUser)
    {
      ZooCommon.ZooLicenseDataFile dataFileIn = new ZooCommon.ZooLicenseDataFile();
      dataFileIn.LicenseUser1 = licenseUser;
      string contentIn = ZooCommon.Json.CreateString<ZooCommon.ZooLicenseDataFile>(dataFileIn);
      if (string.IsNullOrEmpty(contentIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in IsCheckOutEnabled().", 149));
      }

      ZooCommon.ZooDataUpdate zooData = new ZooCommon.ZooDataUpdate();
      zooData.Operation = ZooCommon.ZooDataUpdate.ChannelOperation.AllowCheckOut;
      zooData.DataFileIn = ZooCommon.ZooLicenseDataFile.CreateObject(contentIn);
      string strIn = ZooCommon.Json.CreateString<ZooCommon.ZooDataUpdate>(zooData);

      if (string.IsNullOrEmpty(strIn))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Json creation error, cancelling operation in IsCheckOutEnabled().", 150));
      }

      string strOut = EchoInternal(strIn);
      if (string.IsNullOrEmpty(strOut))
      {
        throw new ClientChannelException(Rhino.UI.Localization.LocalizeString("Communication error, cancelling operation in IsCheckOutEnabled().", 151));
      }

      zooData = ZooCommon.ZooDataUpdate.CreateObject(strOut);
      return zooData.DataFileOut != null && zooData.DataFileOut.LicenseDataFileNotEmpty();
    }

    /// <summary>
    /// Single write-then-read exchange shared by every request. The request is encoded as UTF-16
    /// (Encoding.Unicode) with no terminator, and the reply is one line read through the
    /// StreamReader, so the call blocks until the server sends a newline or closes. Any exception,
    /// including the null stream left when Create never succeeded, is swallowed and yields null, as
    /// does a stream that cannot read.
    /// </summary>
    internal string EchoInternal(string strIn)
    {
      string strOut = null;
      try
      {
        if (m_stream.CanRead)
        {
          Byte[] bytesIn = System.Text.Encoding.Unicode.GetBytes(strIn);
          m_stream.Write(bytesIn, 0, bytesIn.Length);
          strOut = m_reader.ReadLine();
        }
      }
      catch { }

      return strOut;
    }

    #endregion  // functions

    /// <summary>
    /// Returns the first non-empty key that both Lmth.Standalone and Lmth.Network leave unchanged
    /// when applied by reference to a copy, or null when no key qualifies; null and empty keys are
    /// skipped.
    /// </summary>
    string Eval(params string[] keys)
    {
      foreach (string key in keys)
      {
        if (string.IsNullOrEmpty(key)) continue;
        string key1 = key;
        ZooCommon.Lmth.Standalone(ref key1);
        ZooCommon.Lmth.Network(ref key1);
        if (key == key1)
          return key;
      }
      return null;
    }


    #region idisposable

    /// <summary>
    /// The explicit interface method, the internal Dispose and the finalizer all go through
    /// Dispose(bool); only the first two pass false, and so only they suppress finalization.
    /// </summary>
    void IDisposable.Dispose() => Dispose(false);

    ~ClientChannel() => Dispose(true);

    /// <summary>
    /// Manage multiple disposals.
    /// Do not make this method virtual.
    /// A derived class should not be able to override this method.
    /// </summary>
    internal void Dispose() => Dispose(false);

    /// <summary>
    /// Each field is disposed and then nulled, so a second call, such as a using block after an
    /// explicit Dispose in ClientManager, does nothing. The client is closed only while its socket
    /// exists and passes IsNotDisposed, and any exception from Close is ignored.
    /// </summary>
    void Dispose(bool finalizing)
    {
      if (m_reader != null)
      {
        m_reader.Dispose();
        m_reader = null;
      }

      if (m_stream != null)
      {
        m_stream.Dispose();
        m_stream = null;
      }

      if (m_client != null)
      {
        try
        {
          if (m_client.Client != null && m_client.Client.IsNotDisposed())
            m_client.Close();
        }
        catch { }
        m_client = null;
      }

      if (finalizing == false)
        GC.SuppressFinalize(this);
    }

    #endregion
  }
}
