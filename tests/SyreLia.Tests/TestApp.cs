using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Services;

[assembly: AvaloniaTestApplication(typeof(SyreLia.Tests.TestApp))]
// One program, one settings file and one API stand-in serve all tests, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreLia.Tests;

/// <summary>
/// Starts the API stand-in on a free loopback port, points the program at it with the API
/// setting, keeps the program's settings in a temporary home, and builds the real App as Program
/// does, headless and with the classic desktop lifetime App expects.
/// </summary>
public static class TestApp
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("syrelia-home").FullName;
    public static string ApiUrl { get; private set; } = "";
    static Process? _api;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        StartApi();
        Environment.SetEnvironmentVariable("API", ApiUrl);
        // No update feed is served there, so the startup check finds nothing to offer.
        Environment.SetEnvironmentVariable("SYRELIA_UPDATE_URL", ApiUrl + "updates");
        // Each test's App gets, as StartWithClassicDesktopLifetime hands in, a classic desktop
        // lifetime of its own (without its run loop); the next one is laid ready once an App is set
        // up. It never shuts down, as closing a test's last window would end the test process. The
        // settings file outlives each App, so every test starts signed out.
        var lifetime = typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var builder = Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        static ClassicDesktopStyleApplicationLifetime Next() => new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        lifetime.SetValue(builder, Next());
        return builder
            .AfterPlatformServicesSetup(_ => new TokenStore().ClearTokens())
            .AfterSetup(b => lifetime.SetValue(b, Next()));
    }

    static void StartApi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ApiUrl = $"http://127.0.0.1:{port}/";

        var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/SyreLia.Tests/bin/<config>/net10.0
        var config = bin.Parent!.Name;
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dir = Path.Combine(root, "stubs", "Api", "bin", config, "net10.0");
        _api = Process.Start(new ProcessStartInfo("dotnet", $"SyreLiaApi.dll --urls {ApiUrl}")
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        _api.OutputDataReceived += (_, _) => { };
        _api.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _api.Kill(true);

        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Signs up a new owner with its own business through the program's SessionService and
    /// returns that service, signed in.
    /// </summary>
    public static async Task<SessionService> SignUpOwnerAsync(string password = "secret12", string? email = null)
    {
        var session = App.Services.GetRequiredService<SessionService>();
        var id = Guid.NewGuid().ToString("N")[..8];
        await session.SignUp(new SignUpBody
        {
            FirstName = "Arta", LastName = "Krasniqi", BusinessName = "Biznesi " + id,
            Email = email ?? $"owner{id}@example.com", Password = password, InvitationCode = "SYRELIA-LOCAL-2025",
        });
        return session;
    }

    /// <summary>
    /// Sends a request with the session's token, as the program's own calls do; a body goes as JSON.
    /// </summary>
    public static Task<HttpResponseMessage> Send(SessionService session, HttpMethod method, string url, object? body = null)
        => session.FetchWithAuthAsync(() => new HttpRequestMessage(method, url)
        {
            Content = body is null ? null : JsonContent.Create(body)
        });

    /// <summary>
    /// Runs the UI thread's jobs until the condition holds, as the running program would.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The condition did not hold in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
