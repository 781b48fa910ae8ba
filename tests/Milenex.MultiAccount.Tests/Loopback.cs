using System.Net;
using System.Net.Sockets;

namespace Milenex.MultiAccount.Tests;

static class Loopback {
  // A port on 127.0.0.1 that was free a moment ago.
  public static int FreePort() {
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
  }
}
