using System.Diagnostics;
using System.Net.Sockets;

namespace Milenex.MultiAccount.Tests;

// Starts the stand-ins, as built with the solution, on free loopback ports, and stops them at the end.
public sealed class Stubs : IDisposable {
  readonly List<Process> started = [];
  public Uri Api { get; }

  public Stubs() {
    Api = Start("MilenexServer");
  }

  Uri Start(string name, params string[] settings) {
    var output = new DirectoryInfo(AppContext.BaseDirectory);  // tests/<project>/bin/<configuration>/<framework>
    var project = Path.GetFullPath(Path.Combine(output.FullName, "../../../../../stubs", name));
    var port = Loopback.FreePort();
    var start = new ProcessStartInfo("dotnet") { WorkingDirectory = project };
    foreach (var argument in new[] { Path.Combine(project, "bin", output.Parent!.Name, output.Name, name + ".dll"),
        "--urls", $"http://127.0.0.1:{port}", "--Logging:LogLevel:Default=Warning" }.Concat(settings))
      start.ArgumentList.Add(argument);
    var process = Process.Start(start)!;
    started.Add(process);
    for (var tries = 0; tries < 600 && !process.HasExited; tries++) {
      try { using var tcp = new TcpClient("127.0.0.1", port); return new Uri($"http://127.0.0.1:{port}/"); }
      catch (SocketException) { Thread.Sleep(100); }
    }
    throw new InvalidOperationException(name + " did not start");
  }

  public MilenexClient Client(string secret = "demo-secret") => new(Api, "sandbox", "demo-client", secret, true);

  public void Dispose() {
    foreach (var process in started) { process.Kill(true); process.Dispose(); }
  }
}

[CollectionDefinition("stubs")]
public class StubsCollection : ICollectionFixture<Stubs>;
