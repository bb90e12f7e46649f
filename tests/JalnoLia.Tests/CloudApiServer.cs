/*
 * Runs the cloud API server as a separate dotnet process on a free loopback port, one instance per
 * test class through IClassFixture. The constructor picks the port, locates the server build that
 * matches the test build's configuration, starts it with an analyze quota of 3, and polls the
 * health route until it answers. Tests talk to it through Client and read back what agents sent
 * with ReceivedAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace JalnoLia.Tests;

/// <summary>Starts the cloud API stand-in on a free loopback port for the tests of one class.</summary>
public sealed class CloudApiServer : IDisposable
{
    private readonly Process _process;

    public CloudApiServer()
    {
        // Binding to port 0 makes the OS choose a free port. The listener is stopped again so the
        // server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The test output folder sits under the build configuration folder, so for
        // bin/Debug/net10.0 this yields Debug, and the matching server build is used.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/CloudApi/bin", configuration, "net10.0/JalnoLia.CloudApi.Stub.dll"));
        // An analyze quota of 3 is what lets the agent tests see the fourth question fall past the
        // quota.
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Endpoint, "--AnalyzeQuota", "3"]) { RedirectStandardOutput = true })!;
        Client = new HttpClient { BaseAddress = new Uri(Endpoint) };
        // Up to 100 attempts, sleeping 100 ms after each failed connection, so roughly ten seconds
        // before giving up.
        for (var i = 0; i < 100; i++)
        {
            try { if (Client.GetAsync("/api/health").Result.IsSuccessStatusCode) return; }
            catch (Exception) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The cloud API stand-in did not start.");
    }

    public string Endpoint { get; }
    public HttpClient Client { get; }

    public async Task<(string Token, string OrganizationId)> IssueTokenAsync()
    {
        // Asks the server to issue a registration token for a new organization, returning the
        // token and that organization's id.
        var issued = await (await Client.PostAsJsonAsync("/stub/tokens", new { organizationName = "Contoso" })).Content.ReadFromJsonAsync<JsonObject>();
        return (issued!["token"]!.ToString(), issued["organizationId"]!.ToString());
    }

    /// <summary>
    /// Returns everything the server has recorded for one kind of agent report, such as
    /// "query-processing".
    /// </summary>
    public async Task<JsonArray> ReceivedAsync(string kind) =>
        (await Client.GetFromJsonAsync<JsonArray>($"/stub/received?kind={kind}"))!;

    public void Dispose()
    {
        // Kills the server process before disposing the client.
        _process.Kill();
        _process.Dispose();
        Client.Dispose();
    }
}
