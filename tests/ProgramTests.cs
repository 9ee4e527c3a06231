/*
 * Runs the built program in smoke-test mode inside a throwaway data folder, then checks what the
 * run leaves behind. The checks cover the exit code, the JSON verdict in smoke-result.json, the
 * desktop.png screenshot, smoke-error.txt, and the addresses that a fake xdg-open recorded. Smoke
 * prepares the folder, can write a test page as the site's index.html before the run, and returns
 * the exit code with the folder path. Result reads the verdict.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Each test starts the built Pantrylight.exe with mono in its own data folder, with a recording xdg-open
// first on PATH, on the display that xvfb-run gives the test command.
public class ProgramTests
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Pantrylight.exe"));

    static (int Code, string Data) Smoke(string page = null, bool browser = true)
    {
        string data = Directory.CreateTempSubdirectory("pantrylight-").FullName, bin = Path.Combine(data, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$(dirname \"$0\")/opened\"\n");
        // 0b111_101_101 is octal 755, rwxr-xr-x, which lets the shell script run as xdg-open.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        if (page != null)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "app-f34b35f2bd32", "site")).FullName, "index.html"), page);
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" --smoke-test");
        start.Environment["PANTRYLIGHT_DATA_DIR"] = data;
        // With browser false, PATH holds only the bin folder, so no chromium can be found; the
        // failing-run test relies on this.
        start.Environment["PATH"] = browser ? bin + ":" + Environment.GetEnvironmentVariable("PATH") : bin;
        using var program = Process.Start(start);
        // A run still alive after 90 seconds is killed along with its child processes, so a hung
        // browser cannot stall the test run.
        if (!program.WaitForExit(90000))
            program.Kill(true);
        return (program.ExitCode, data);
    }

    /// <summary>
    /// The file holds a JSON string whose content is itself JSON, so it is decoded once here and
    /// compared as text.
    /// </summary>
    static string Result(string data) => JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(data, "smoke-result.json")));

    [Fact]
    public void SmokeRunUnpacksTheBundleAndChecksTheSite()
    {
        var (code, data) = Smoke();
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(data, "app-f34b35f2bd32", "site", "index.html")));
        Assert.True(File.Exists(Path.Combine(data, "app-f34b35f2bd32", "Microsoft.Web.WebView2.dll")));
        Assert.Equal("{\"title\":\"Pantrylight\",\"cards\":3,\"body\":true,\"images\":true,\"storage\":true}", Result(data));
        Assert.Equal("\x89PNG", string.Concat(File.ReadAllBytes(Path.Combine(data, "desktop.png")).Take(4).Select(b => (char)b)));
        Assert.False(File.Exists(Path.Combine(data, "smoke-error.txt")));
    }

    [Fact]
    public void PageIsServedFromTheSiteAndOtherAddressesGoToTheSystemBrowser()
    {
        var (code, data) = Smoke("""
            <script>
            const get = address => fetch(address).then(r => r.status + " " + r.headers.get("content-type") + " " + r.headers.get("x-content-type-options"));
            const wait = () => new Promise(done => setTimeout(done, 200));
            Promise.all(["/style.css", "/missing.css", "/%2e%2e%2fMicrosoft.Web.WebView2.dll", "/"].map(get)).then(async results => {
              document.title = results.join("|");
              window.open("https://elsewhere.example/window");
              await wait();
              location.href = "https://elsewhere.example/page";
              await wait();
              location.href = "/downloads/x?q#f";
            });
            </script>
            """);
        Assert.Equal(0, code);
        // The escaped "../" request must not reach the DLL beside the site folder; like a missing
        // file, it gets a plain-text 404 with no nosniff header.
        Assert.StartsWith("{\"title\":\"200 text/css nosniff|404 text/plain null|404 text/plain null|200 text/html; charset=utf-8 nosniff\"", Result(data));
        // The window, the outside page and the downloads address all end up with the system
        // browser, in that order, and the query and fragment of "/downloads/x?q#f" are not part of
        // the recorded address.
        Assert.Equal(["https://elsewhere.example/window", "https://elsewhere.example/page", "https://downloads.pantrylight.example/downloads/x"],
            File.ReadAllLines(Path.Combine(data, "bin", "opened")));
    }

    [Fact]
    public void SmokeRunWithoutTheBrowserEngineFails()
    {
        var (code, data) = Smoke(browser: false);
        Assert.Equal(1, code);
        Assert.True(File.Exists(Path.Combine(data, "smoke-error.txt")));
    }
}
