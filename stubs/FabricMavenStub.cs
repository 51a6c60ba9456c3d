// Stand-in for the Maven repositories and the Fabric meta server that ClasspathBuilder
// downloads from; it is not those servers. It serves a local folder in Maven layout over
// HTTP on 127.0.0.1 and computes the Fabric loader profile from the loader's pom in that folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MinecraftLauncher.Stubs;

public sealed class FabricMavenStub : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener = new();

    public FabricMavenStub(string root)
    {
        _root = root;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address to put in LANVORIX_MIRROR, ending in "/".</summary>
    public string BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed
            var body = Answer(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private byte[]? Answer(string path)
    {
        var segments = path.Split('/');
        if (segments.Length == 7 && path.StartsWith("v2/versions/loader/") && path.EndsWith("/profile/json"))
            return Profile(segments[3], segments[4]);
        var file = Path.Combine(_root, path);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    // {"libraries": [...]}: the loader pom's dependencies, then intermediary and the loader itself.
    private byte[]? Profile(string minecraftVersion, string loaderVersion)
    {
        var pom = Path.Combine(_root, "net/fabricmc/fabric-loader", loaderVersion, $"fabric-loader-{loaderVersion}.pom");
        if (!File.Exists(pom)) return null;
        XNamespace ns = "http://maven.apache.org/POM/4.0.0";
        var names = (XDocument.Load(pom).Root?.Element(ns + "dependencies")?.Elements(ns + "dependency")
                ?? Enumerable.Empty<XElement>())
            .Select(d => $"{d.Element(ns + "groupId")?.Value}:{d.Element(ns + "artifactId")?.Value}:{d.Element(ns + "version")?.Value}")
            .Append($"net.fabricmc:intermediary:{minecraftVersion}")
            .Append($"net.fabricmc:fabric-loader:{loaderVersion}");
        // Each library here carries only a name, whereas the Fabric meta server's profile also
        // gives each library a url and includes further fields such as mainClass.
        return JsonSerializer.SerializeToUtf8Bytes(new { libraries = names.Select(name => new { name }) });
    }
}
