/*
 * Reports whether a socket is still usable by reading Available. A disposed socket throws
 * ObjectDisposedException and gives false, while any other exception still gives true.
 */
#pragma warning disable
using System;
using System.Net.Sockets;

namespace ZooClient
{
  static class SocketExtensions
  {
    internal static bool IsNotDisposed(this Socket socket)
    {
      try
      {
        return socket.Available >= 0;
      }
      catch (ObjectDisposedException)
      {
        return false;
      }
      catch
      {
        return true;
      }
    }
  }
}
