using JalnoLia.NetPath.Models;

namespace JalnoLia.NetPath.Services;

/// <summary>
/// ETW gives NetPath a clean window onto the kernel-level network events
/// (DNS, TCP, TLS) every clearly-just-a-syscall connection produces. What
/// it can NOT see inside is the application's HTTP client when the runtime
/// ships its own stack — Chromium (Chrome, Edge, Brave, Opera, Electron
/// apps), Firefox (Necko), Java, Python, Node.js, Go, and cURL all do
/// this. Those apps open a TCP+TLS connection through Windows for them,
/// but then the actual HTTP request/response is built and parsed inside
/// the process itself, not in a Windows DLL.
///
/// This detector spots those stories and returns a list of
/// <see cref="EscalationHint"/> records describing exactly which
/// application hides its HTTP layer, what NetPath can / can't see,
/// and — importantly — how to open a separate debugging channel that
/// does show it.
///
/// The Windows-side cause-classification rules continue to work on
/// <i>whatever</i> <see cref="EventSource"/> entries did get captured
/// — so for a Chrome page load NetPath reports DNS / TCP / TLS events
/// cleanly and then points the user at NetLog for the bits Chrome
/// itself owns. For an Outlook sign-in (which goes through WinHTTP)
/// the kernel-side trail is enough to identify cause directly.
/// </summary>
public static class HttpStackDetector
{
    /// <summary>
    /// Inspect the stories list and return one hint per (application + stack)
    /// combination that's likely to be hiding HTTP detail. Multiple stories
    /// from the same app collapse into a single hint.
    /// </summary>
    public static IReadOnlyList<EscalationHint> DetectGaps(
        IReadOnlyList<ConnectionStory> stories)
    {
        // One hint per process and stack pair; stories with no recognised stack add nothing, and
        // an empty input gives an empty list.
        var hints = new List<EscalationHint>();
        // Case-insensitive, so "Chrome.exe" and "chrome.exe" collapse into one hint.
        var seenProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var st in stories)
        {
            // Unknown executables return null and are skipped, so the fallback branch in BuildHint
            // is reached only for recognised stacks that have no case of their own.
            var stack = ClassifyStack(st.ProcessName);
            if (stack is null) continue;

            // Only flag when ETW gave us the kernel TLS path but no HTTP
            // events — the app took it from there. (If HTTP events ARE
            // present, Windows HTTP stack handled it.)
            if (!HasTlsButNoHttp(st)) continue;

            // The stack name is part of the key, so the same process name only ever yields one
            // key, because ClassifyStack depends on the name alone.
            var processKey = st.ProcessName + "|" + stack;
            // HashSet.Add returns false for a repeat, which keeps only the first story's hint for
            // each app.
            if (!seenProcesses.Add(processKey)) continue;

            // The hint carries the process name as it appeared in that first story.
            hints.Add(BuildHint(st.ProcessName, stack));
        }

        // Hints follow the order in which each app first appeared in the stories.
        return hints;
    }

    /// <summary>Map of exe filenames → friendly stack name.</summary>
    private static string? ClassifyStack(string processName)
    {
        // Lower-cased once so every suffix test below is case-insensitive; matching is on the
        // name's ending, so a full path also works.
        var p = processName.ToLowerInvariant();
        // Chromium-family apps share the same network stack.
        if (p.EndsWith("chrome.exe")) return "Chromium";
        // Checks run top to bottom and the first match wins, so the more specific names must stay
        // ahead of any broader test.
        if (p.EndsWith("msedge.exe")) return "Chromium (Microsoft Edge)";
        if (p.EndsWith("msedgewebview2.exe")) return "Chromium (WebView2)";
        if (p.EndsWith("brave.exe")) return "Chromium (Brave)";
        if (p.EndsWith("opera.exe")) return "Chromium (Opera)";
        if (p.EndsWith("vivaldi.exe")) return "Chromium (Vivaldi)";
        if (p.EndsWith("electron.exe")) return "Chromium (Electron)";
        // Substring fallback catches Electron builds whose executable name only contains
        // "electron"; it sits after the exact suffix test so that one keeps its place.
        if (p.Contains("electron")) return "Chromium (Electron)";

        // Firefox — uses Necko, not Windows HTTP.
        if (p.EndsWith("firefox.exe")) return "Firefox";
        // Returns its own label but shares the Firefox hint text in BuildHint.
        if (p.EndsWith("librewolf.exe")) return "Firefox (LibreWolf)";

        // JVM — uses its own HTTP stack (HttpURLConnection / Apache).
        if (p.EndsWith("java.exe") || p.EndsWith("javaw.exe")) return "Java";

        // CPython — uses urllib / requests / httpx + urllib3.
        if (p.EndsWith("python.exe") || p.EndsWith("pythonw.exe")) return "Python";

        // Ruby — Net::HTTP / Faraday (own HTTP stack).
        if (p.EndsWith("ruby.exe")) return "Ruby";

        // Node.js — own libuv HTTP stack.
        if (p.EndsWith("node.exe")) return "Node.js";

        // Go toolchain binary — own net/http stack.
        if (p.EndsWith("go.exe")) return "Go (custom)";

        // cURL / wget — own HTTP stack, easy to debug directly.
        if (p.EndsWith("curl.exe") || p.EndsWith("wget.exe")) return "curl/wget";

        // Anything not listed is treated as using a Windows HTTP stack, and no hint is produced
        // for it.
        return null;
    }

    /// <summary>
    /// "TLS events exist but no WinHTTP_*" — story is consistent with
    /// the app using its own HTTP stack while reusing the kernel network
    /// path for actual bytes.
    /// </summary>
    private static bool HasTlsButNoHttp(ConnectionStory st)
    {
        // Schannel steps show TLS ran through Windows, so the connection itself was seen.
        var hasTls = st.Steps.Any(s => s.Source == EventSource.Schannel);
        // WinHTTP and WinINet both count as Windows HTTP; either one rules the story out.
        var hasHttp = st.Steps.Any(s =>
            s.Source == EventSource.WinHttp || s.Source == EventSource.WinINet);
        // A story without TLS never qualifies, so plain-HTTP traffic from these apps produces no
        // hint.
        return hasTls && !hasHttp;
    }

    /// <summary>
    /// The labels in each case must match the strings returned by ClassifyStack exactly; a label
    /// with no case here falls through to the generic proxy hint.
    /// </summary>
    private static EscalationHint BuildHint(string processName, string stack) => stack switch
    {
        "Chromium" or
        "Chromium (Microsoft Edge)" or
        "Chromium (WebView2)" or
        "Chromium (Brave)" or
        "Chromium (Opera)" or
        "Chromium (Vivaldi)" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Chromium ships its own HTTP stack (NetworkService). ETW sees the " +
                "DNS / TCP / TLS that Chromium asked the kernel for, but not the " +
                "HTTP request/response details happening inside Chromium itself.",
            RecommendedTool: "Chromium NetLog (built-in, no install)",
            Instructions:
                "1. Open a new tab in the browser and navigate to:\n" +
                "        chrome://net-export/        (Chrome)\n" +
                "        edge://net-export/          (Edge)\n" +
                "        brave://net-export/         (Brave)\n" +
                "   (Or the equivalent for your Chromium fork.)\n" +
                "2. Click 'Start Logging to Disk', choose a destination file, click Start.\n" +
                "3. Reproduce the failure in another tab.\n" +
                "4. Return to net-export and click 'Stop Logging'.\n" +
                "5. Open the resulting .json with the NetLog viewer at:\n" +
                "        https://netlog-viewer.appspot.com/\n" +
                "   Look for the failing request — the viewer decodes every request, response,\n" +
                "   header, and net error code in human-readable form."),

        "Chromium (Electron)" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Electron apps embed Chromium and use its NetworkService for HTTP. " +
                "ETW captures the network layer but not the HTTP stack inside the " +
                "Electron process.",
            RecommendedTool: "Electron DevTools or remote debugging",
            Instructions:
                "1. Launch the app with the Electron debug flag:\n" +
                "        '<app>.exe' --remote-debugging-port=9222\n" +
                "   (Some Electron apps disable this in production; check the vendor docs.)\n" +
                "2. Open chrome://inspect/ in Chrome or Edge.\n" +
                "3. Click 'Configure...' under Network targets, add localhost:9222.\n" +
                "4. The Electron app's renderer process appears under 'Remote Target' —\n" +
                "   click 'inspect' to open a DevTools window.\n" +
                "5. Network tab → reproduce the failure → review request/response details."),

        "Firefox (LibreWolf)" or "Firefox" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Firefox uses its own HTTP stack (Necko). ETW sees DNS / TCP / TLS " +
                "but not the HTTP layer inside Firefox.",
            RecommendedTool: "Firefox built-in HTTP logging",
            Instructions:
                "1. Open about:networking#logging in Firefox.\n" +
                "2. Set the log modules string to:\n" +
                "        timestamp,sync,nsHttp:5,cache2:5,nsSocketTransport:5,nsHostResolver:5\n" +
                "3. Click 'Set log file' and pick a path, then 'Start Logging'.\n" +
                "4. Reproduce the failure.\n" +
                "5. 'Stop Logging' and open the resulting text log.\n" +
                "   Search for 'failed' or the destination hostname.\n" +
                "ALTERNATIVE: F12 DevTools → Network → Persist Logs → reproduce → right-click → Save All As HAR."),

        "Java" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Java apps use the JVM's own HTTP stack (HttpURLConnection or one of " +
                "the many third-party clients). ETW sees the network layer but not " +
                "Java-internal HTTP details.",
            RecommendedTool: "JVM SSL/HTTP debug flags",
            Instructions:
                "Restart the Java process with these system properties to log HTTP and TLS:\n" +
                "        -Djavax.net.debug=ssl:handshake\n" +
                "        -Djava.util.logging.config.file=<your logging config>\n" +
                "For OkHttp / Apache HttpClient based apps, add the library's own logging\n" +
                "configuration — most produce wire logs at TRACE level.\n" +
                "ALTERNATIVELY: launch through a debugging proxy (Fiddler / mitmproxy) with\n" +
                "the JVM trusting the proxy CA via -Djavax.net.ssl.trustStore=..."),

        "Python" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Python's `requests`, `urllib3`, `httpx`, and `aiohttp` all ship their " +
                "own HTTP stacks. ETW sees the network layer but not request-level details.",
            RecommendedTool: "Python HTTP library debug logging",
            Instructions:
                "Add to your Python entry point before any HTTP call:\n" +
                "        import logging, http.client\n" +
                "        http.client.HTTPConnection.debuglevel = 1\n" +
                "        logging.basicConfig(level=logging.DEBUG)\n" +
                "        logging.getLogger('urllib3').setLevel(logging.DEBUG)\n" +
                "Reproduce the failure; full wire-level request/response prints to stderr."),

        "Node.js" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "Node.js uses libuv + its own HTTP parser. ETW sees the kernel network " +
                "layer but not Node's HTTP semantics.",
            RecommendedTool: "Node debug environment variables",
            Instructions:
                "Restart Node with:\n" +
                "        set NODE_DEBUG=http,tls,net,dns\n" +
                "        node yourapp.js\n" +
                "Verbose protocol-level output prints to stderr including request URLs,\n" +
                "response codes, and TLS errors."),

        "curl/wget" => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "curl/wget use their own HTTP stack. Easy to debug directly.",
            RecommendedTool: "Built-in verbose flags",
            Instructions:
                "Re-run the failing command with:\n" +
                "        curl -v --trace-ascii trace.txt <url>\n" +
                "        wget --debug --verbose <url>\n" +
                "The trace shows the full request/response including headers and TLS info."),

        _ => new EscalationHint(
            ProcessName: processName,
            DetectedStack: stack,
            Reason:
                "This runtime ships its own HTTP stack. ETW can't see inside it.",
            RecommendedTool: "A man-in-the-middle proxy (Fiddler, mitmproxy)",
            Instructions:
                "Set up Fiddler Classic or mitmproxy as the system proxy, install its\n" +
                "root CA into the local machine trust store, then reproduce. The proxy\n" +
                "will decrypt the TLS and show full request/response detail.\n" +
                "WARNING: this changes the trust store; remove the proxy CA when done."),
    };
}
