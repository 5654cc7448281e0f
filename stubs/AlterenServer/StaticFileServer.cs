// Stands in for the game's server: the HTTP side that hands out content files (geo packages,
// content manifests) from one folder.
using System.Net;
using System.Net.Sockets;

namespace AlterenServer;

/// <summary>GET of a file under the content folder on 127.0.0.1; anything else is 404/405.</summary>
public sealed class StaticFileServer
{
    private readonly string _root;
    private HttpListener _listener;
    private Thread _thread;

    public StaticFileServer(string contentDirectory)
    {
        _root = Path.GetFullPath(contentDirectory);
    }

    public int Port { get; private set; }

    /// <summary>Port 0 takes a free port.</summary>
    public void Start(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Port = port;
        _thread = new Thread(Serve) { IsBackground = true, Name = "content-http" };
        _thread.Start();
    }

    public void Stop()
    {
        _listener?.Close();
        _thread?.Join();
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var response = context.Response;
            try { Answer(context.Request, response); }
            catch (Exception error) when (error is IOException or HttpListenerException) { }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod != "GET") { response.StatusCode = 405; return; }
        string relative = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
        string path = Path.GetFullPath(Path.Combine(_root, relative));
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentType = Path.GetExtension(path) == ".json" ? "application/json" : "application/octet-stream";
        response.ContentLength64 = new FileInfo(path).Length;
        using var file = File.OpenRead(path);
        file.CopyTo(response.OutputStream);
    }
}
