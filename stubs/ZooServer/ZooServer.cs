#pragma warning disable
// Stand-in for the Zoo licence server: it speaks the Zoo protocol on this machine and lends no licence.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZooCommon;

namespace ZooServer
{
  public class ZooServerStandIn : IDisposable
  {
    TcpListener m_listener;

    // Raised with the operation of each request served ("Echo" for plain text).
    public event Action<string> RequestServed;

    public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    // Port 0 picks a free port.
    public void Start(int port)
    {
      m_listener = TcpListener.Create(port);
      m_listener.Start();
      Task.Run(AcceptClients);
    }

    public void Dispose()
    {
      m_listener.Stop();
    }

    async Task AcceptClients()
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = await m_listener.AcceptTcpClientAsync();
        }
        catch
        {
          return;
        }
        _ = Task.Run(() => Serve(client));
      }
    }

    void Serve(TcpClient client)
    {
      using (client)
      using (var stream = client.GetStream())
      {
        try
        {
          string request;
          while ((request = ReadRequest(stream)) != null)
          {
            byte[] answer = Encoding.UTF8.GetBytes(Answer(request) + "\n");
            stream.Write(answer, 0, answer.Length);
          }
        }
        catch (IOException) { }
      }
    }

    // A request is UTF-16 text with no delimiter: it ends with a whole JSON value, or when no more bytes follow.
    static string ReadRequest(NetworkStream stream)
    {
      var bytes = new MemoryStream();
      var buffer = new byte[4096];
      while (true)
      {
        int count = stream.Read(buffer, 0, buffer.Length);
        if (count == 0)
          return null;
        bytes.Write(buffer, 0, count);
        if (bytes.Length % 2 != 0)
          continue;
        string text = Encoding.Unicode.GetString(bytes.ToArray());
        if (IsJson(text))
          return text;
        for (int wait = 0; wait < 10 && !stream.DataAvailable; wait++)
          Thread.Sleep(10);
        if (!stream.DataAvailable)
          return text;
      }
    }

    static bool IsJson(string text)
    {
      try
      {
        using (JsonDocument.Parse(text)) { }
        return true;
      }
      catch (JsonException)
      {
        return false;
      }
    }

    // Every licence request is answered with no licence data; any other text is echoed.
    string Answer(string request)
    {
      var update = ZooDataUpdate.CreateObject(request);
      RequestServed?.Invoke(update == null ? "Echo" : update.Operation.ToString());
      if (update == null)
        return request;
      var answer = new ZooDataUpdate();
      answer.Operation = update.Operation;
      answer.DataFileOut = new ZooLicenseDataFile();
      return Json.CreateString(answer);
    }

    static void Main(string[] args)
    {
      var server = new ZooServerStandIn();
      server.RequestServed += operation => Console.WriteLine("served " + operation);
      server.Start(args.Length > 0 ? int.Parse(args[0]) : ChannelSettings.HostPort);
      Console.WriteLine("Zoo server stand-in listening on port " + server.Port + "; Ctrl+C stops it.");
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
