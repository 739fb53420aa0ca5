using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using desktop;
using desktop.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(desktop.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace desktop.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The backend stand-in, started once for the test run on the address appsettings.json names,
/// seeded with a release above the app's version that is marked critical.
/// </summary>
public static class Backend
{
    public const string Email = "alex@example.com";
    public const string Password = "secret123";

    private static readonly ConcurrentQueue<string> Output = new();
    private static readonly Lazy<Process> Server = new(Start);

    public static IEnumerable<string> Lines => Output;

    /// <summary>The stand-in's build output, where its seed files lie.</summary>
    public static string Folder { get; private set; } = "";

    public static void EnsureStarted() => _ = Server.Value;

    private static Process Start()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "Backend"))) root = Path.GetDirectoryName(root)!;
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var output = Folder = Path.Combine(root, "stubs", "Backend", "bin", configuration, "net10.0");

        var seed = JObject.Parse(File.ReadAllText(Path.Combine(output, "seed.json")));
        seed["release"]!["version"] = "10.0";
        seed["release"]!["is_critical"] = true;
        var seedPath = Path.Combine(output, "test-seed.json");
        File.WriteAllText(seedPath, seed.ToString());

        var url = new Uri(AppConfig.Instance.ApiBaseUrl);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(output, "Backend.dll"), seedPath, "--urls", $"http://{url.Authority}" },
                RedirectStandardOutput = true,
                UseShellExecute = false
            }
        };
        process.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill(true);

        // Waits until this seed's release answers, so another server on the port is not mistaken for it.
        using var client = new HttpClient { BaseAddress = url };
        for (var i = 0; i < 100 && !process.HasExited; i++)
        {
            try { if ((string?)JObject.Parse(client.GetStringAsync("desktop/app/latest").Result)["version"] == "10.0") return process; }
            catch { }
            Task.Delay(200).Wait();
        }
        throw new InvalidOperationException($"The backend stand-in did not start on {url.Authority}; is the port in use?");
    }
}

/// <summary>Reaches the window's private members, as its own handlers do.</summary>
public static class Private
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static T Get<T>(object target, string name) =>
        (T)(target.GetType().GetField(name, Flags)?.GetValue(target) ?? target.GetType().GetProperty(name, Flags)!.GetValue(target))!;

    public static void Set(object target, string name, object? value) => target.GetType().GetField(name, Flags)!.SetValue(target, value);

    /// <summary>Calls an instance method, or a static one when the target is a type.</summary>
    public static object? Call(object target, string name, params object?[] args) =>
        (target as Type ?? target.GetType()).GetMethods(Flags)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length)
            .Invoke(target is Type ? null : target, args);

    public static Task CallAsync(object target, string name, params object?[] args) => (Task)Call(target, name, args)!;
}

/// <summary>Records every window that opens, so a test can see toasts and dialogs.</summary>
public static class Windows
{
    private static readonly List<Window> Opened = new();

    static Windows()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, e) => Opened.Add((Window)s!));
    }

    public static List<T> Of<T>() where T : Window => Opened.OfType<T>().Where(w => w.IsVisible).ToList();

    public static void Reset() => Opened.Clear();

    /// <summary>Waits, letting the UI thread run, until the condition holds.</summary>
    public static Task Until(Func<bool> condition, int seconds = 10) => Until(() => Task.FromResult(condition()), seconds);

    public static async Task Until(Func<Task<bool>> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(25);
        }
    }
}

public static class Session
{
    /// <summary>A main window with no saved sign-in, shown.</summary>
    public static MainWindow OpenWindow()
    {
        Backend.EnsureStarted();
        // The program runs under the desktop lifetime, which its add-project and add-task dialogs
        // check for; the headless session leaves none and refuses to set one, so its field is set.
        typeof(Application).GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        Properties.Settings.Default.SavedEmail = "";
        Properties.Settings.Default.SavedPassword = "";
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Signs in with the seeded account. The announcements count as already shown, so they stay
    /// unread for the test that reads them.
    /// </summary>
    public static async Task<MainWindow> SignedIn()
    {
        var window = OpenWindow();
        Private.Get<HashSet<int>>(window, "_displayedMessageIds").UnionWith(Enumerable.Range(1, 100));
        await Private.CallAsync(window, "PerformLogin", Backend.Email, Backend.Password);
        Assert.True(window.TrackingPanel.IsVisible, window.lblError.Text);
        return window;
    }

    /// <summary>Adds a project with one task through the API and selects both.</summary>
    public static async Task<(int project, int task)> ProjectWithTask(MainWindow window, string name)
    {
        var api = Private.Get<desktop.Services.ApiClient>(window, "_api");
        var project = await api.PostAsync<JObject>("desktop/projects", new { name, description = "", status = "active" });
        var task = await api.PostAsync<JObject>($"desktop/projects/{project["id"]}/tasks", new { task_name = name + " task", priority = "high", status = "active" });
        await Private.CallAsync(window, "LoadProjectsAsync", (int?)(int)project["id"]!, (int?)(int)task["id"]!);
        return ((int)project["id"]!, (int)task["id"]!);
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
