/*
 * Starts DeviceProbe.dll as a child process against an N6 DeviceStandIn and drives it over HTTP.
 * /api/health supplies a csrf token, and every post to /api/command must carry it in the
 * X-N6-Token header. /api/state shows the resulting session. The probe is killed in finally, so a
 * failing assertion does not leave it running.
 */
using System.Diagnostics;
using System.Text;
using Torsaren.Crestron.Core;
using TorsarenDevice;
using Xunit;

namespace Torsaren.Tests;

public class ProbeTests
{
    [Fact]
    public async Task ConsoleRoutesDriveASessionThroughTheProbeProcess()
    {
        using var device = new DeviceStandIn("N6", Rig.FreePort());
        int port = Rig.FreePort();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Torsaren.slnx"))) root = root.Parent!;
        string console = Path.Combine(root.FullName, "002_DeviceProbe", "work", "N6", "console");
        // Standard output is redirected so its first line can be read as the ready signal.
        using var probe = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DeviceProbe.dll")}\" \"{console}\" {port}") { RedirectStandardOutput = true })!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // The probe prints its address once listening; a request during HttpListener.Start can crash the runtime's listener.
            Assert.StartsWith("N6 shared-core validation host", probe.StandardOutput.ReadLine());
            string health = await http.GetStringAsync("/api/health");
            string token = JsonValue.Parse(health).Get("csrf").AsString("");
            Assert.Contains("<select id=\"operation\">", await http.GetStringAsync("/"));

            async Task<(int, JsonValue)> Command(string body, string key)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/api/command") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                request.Headers.Add("X-N6-Token", key);
                var response = await http.SendAsync(request);
                string text = await response.Content.ReadAsStringAsync();
                // An empty body becomes JsonValue.Null, so a refused request such as the 403 still
                // yields a pair.
                return ((int)response.StatusCode, text.Length > 0 ? JsonValue.Parse(text) : JsonValue.Null());
            }
            // Blocks on Result because Rig.Wait takes a synchronous predicate.
            JsonValue State() => JsonValue.Parse(http.GetStringAsync("/api/state").Result);

            var (_, connect) = await Command($"{{\"action\":\"connect\",\"endpoint\":\"127.0.0.1:{device.Port}\",\"username\":\"admin\",\"password\":\"admin\"}}", token);
            // Connect answers CONNECTING at once, and online is then polled through /api/state.
            Assert.Equal("CONNECTING", connect.Get("status").AsString(""));
            Rig.Wait(() => State().Get("online").AsBoolean(false));
            var (status, result) = await Command("{\"operation\":39,\"arguments\":{\"pgm\":1,\"pvw\":0}}", token);
            Assert.Equal(200, status);
            // Operation 39 with pgm 1 passes and is verified by read-back, not only accepted.
            Assert.Equal("PASS,true,false", $"{result.Get("status").AsString("")},{result.Get("verified").AsString("")},{result.Get("acceptedOnly").AsString("")}");
            // The same command with a wrong token is refused with 403.
            Assert.Equal(403, (await Command("{\"operation\":39,\"arguments\":{\"pgm\":0}}", "wrong")).Item1);
            Rig.Wait(() => State().Get("data").Get("tally").Get("pgm").AsInt(0) == 1);
            Assert.Equal("n6-lobby", State().Get("name").AsString(""));
        }
        finally { probe.Kill(); }
    }
}
