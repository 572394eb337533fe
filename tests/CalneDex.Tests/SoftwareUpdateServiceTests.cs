/*
 * Serves JSON manifests from an in-process HttpListener on a loopback port and runs the update
 * check against them. WithFeedAsync picks a free port, answers each request from the given path
 * map, and stops the listener once the check finishes. The tests cover a newer version, the
 * current version, a blank feed URL, a non-numeric version and a missing file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalneDex.Tests;

/// <summary>
/// The update check against a manifest served on 127.0.0.1, as stubs/UpdateFeed serves it.
/// </summary>
public class SoftwareUpdateServiceTests
{
    private static async Task<T> WithFeedAsync<T>(Dictionary<string, string> files, Func<string, Task<T>> check)
    {
        // Binding to port 0 lets the system pick a free port. The probe is then stopped so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string root = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes the pending wait throw, and those exceptions end the
                // serving loop.
                try { context = await listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                // A path not in the map gets 404 and an empty body.
                bool found = files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out string? body);
                context.Response.StatusCode = found ? 200 : 404;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        // The listener is stopped even when the check throws, which ends the serving task.
        try { return await check(root); }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task NewerManifestIsReportedAndTheCurrentVersionIsNot()
    {
        string token = SoftwareUpdateService.GetCurrentVersionToken();
        Assert.Matches(@"^\d+_\d+_\d+$", token);
        // The token uses underscores between its numbers; the manifest for the same version uses
        // dots.
        string current = token.Replace('_', '.');

        var (newer, same) = await WithFeedAsync(new Dictionary<string, string>
        {
            ["new.json"] = "{\"version\":\"v99.0.1\",\"url\":\"http://example.invalid/setup.exe\",\"notes\":\"n\"}",
            ["same.json"] = $"{{\"version\":\"{current}\"}}",
        }, async root => (await SoftwareUpdateService.CheckForUpdateAsync(root + "new.json"),
                          await SoftwareUpdateService.CheckForUpdateAsync(root + "same.json")));

        Assert.True(newer.IsNewer);
        // The leading "v" of "v99.0.1" is dropped in the reported version.
        Assert.Equal(("99.0.1", current, "http://example.invalid/setup.exe"), (newer.LatestVersion, newer.CurrentVersion, newer.DownloadUrl));
        Assert.False(same.IsNewer);
    }

    [Fact]
    public async Task EmptyFeedAndBadManifestAreRefused()
    {
        // A blank feed URL is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => SoftwareUpdateService.CheckForUpdateAsync("  "));
        await WithFeedAsync(new Dictionary<string, string> { ["bad.json"] = "{\"version\":\"latest\"}" }, async root =>
        {
            // A version that is not numeric raises FormatException, and a 404 surfaces as
            // HttpRequestException.
            await Assert.ThrowsAsync<FormatException>(() => SoftwareUpdateService.CheckForUpdateAsync(root + "bad.json"));
            await Assert.ThrowsAsync<HttpRequestException>(() => SoftwareUpdateService.CheckForUpdateAsync(root + "missing.json"));
            return 0;
        });
    }
}
