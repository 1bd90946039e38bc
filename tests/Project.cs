using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A Unity project folder as the current directory and the home folder, with the plugin's template
/// in place, and a local server that stands for the Asset Store through UNITY_WWW_HOST.
/// </summary>
public sealed class Project : IDisposable
{
    public const string TemplatePath = "Assets/Plugins/UnityPurchasing/Editor/IAPGeneratedCredentials.cs.template";

    public readonly string Root = Directory.CreateTempSubdirectory("unity-project").FullName;
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
    private readonly string m_PreviousDirectory = Directory.GetCurrentDirectory();
    private readonly string m_PreviousHome = Environment.GetEnvironmentVariable("HOME");
    private readonly TextWriter m_PreviousOut = System.Console.Out;
    private readonly HttpListener m_Listener = new HttpListener();
    private int m_Status = 404;
    private string m_Body = "";

    public Project()
    {
        Directory.SetCurrentDirectory(Root);
        Directory.CreateDirectory(Path.GetDirectoryName(TemplatePath));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "IAPGeneratedCredentials.cs.template"), TemplatePath);
        // .NET's ApplicationData folder, where the code looks for a downloaded package, is .config in the home folder.
        Directory.CreateDirectory(".config");
        Environment.SetEnvironmentVariable("HOME", Root);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        m_Listener.Prefixes.Add(host + "/");
        m_Listener.Start();
        Environment.SetEnvironmentVariable("UNITY_WWW_HOST", host);
        Task.Run(Listen);
    }

    /// <summary>
    /// What the server answers from now on: a status, and the package's information when it is 200.
    /// </summary>
    public void Serve(int status, string version)
    {
        m_Status = status;
        m_Body = "{\"id\":\"1\",\"name\":\"Test Package\",\"category\":\"Scripting/Integration\",\"publisher\":\"Some Publisher\",\"version\":\"" + version + "\"}";
    }

    /// <summary>
    /// Gives the input as what a person types, and returns what the Editor shows from now on.
    /// </summary>
    public StringWriter Console(string input)
    {
        var output = new StringWriter();
        System.Console.SetIn(new StringReader(input));
        System.Console.SetOut(output);
        return output;
    }

    private async Task Listen()
    {
        while (m_Listener.IsListening)
        {
            HttpListenerContext context = await m_Listener.GetContextAsync();
            Requests.Enqueue(context.Request.Url.AbsolutePath);
            context.Response.StatusCode = m_Status;
            byte[] body = Encoding.UTF8.GetBytes(m_Status == 200 ? m_Body : "");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        m_Listener.Stop();
        System.Console.SetOut(m_PreviousOut);
        Environment.SetEnvironmentVariable("HOME", m_PreviousHome);
        Directory.SetCurrentDirectory(m_PreviousDirectory);
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("Editor")]
public class EditorCollection : ICollectionFixture<Project>
{
}
