/*
 * Tests for the NetPath tool. They run its form over a recorded network sample and check that each
 * destination's connection story carries the expected diagnostic verdicts. They also check the
 * escalation hints, authentication failures and firewall drops in the summary. The list views must
 * match the summary. A report must survive a save and open, an invalid filter must be refused, and
 * the help text must appear.
 */
using JalnoLia.NetPath;
using JalnoLia.NetPath.Models;

namespace JalnoLia.WinForms.Tests.NetPath;

[Collection("Replay")]
public class NetPathTests
{
    private static MainForm CapturedForm(string filter)
    {
        var form = new MainForm();
        // This form is shown rather than only given a handle before the capture starts.
        form.Show();
        form.Filter.Text = filter;
        form.Description.Text = "Outlook and the LOB app fail";
        form.StartCapture();
        // The capture stops once 18 events have been counted, or after Until's 15-second limit.
        Replay.Until(() => form.Session?.EventsCaptured >= 18);
        form.StopCapture();
        return form;
    }

    private static ConnectionStory Story(CaptureSummary summary, string destination) =>
        summary.Stories.Single(s => s.DestinationHostname == destination);

    [Fact]
    public void CaptureOnAReplayTellsEachConnectionsStoryWithItsVerdicts()
    {
        using var replay = new Replay("netpath.jsonl");
        using var form = CapturedForm("outlook|chrome|lobapp|powershell");
        var summary = form.Summary!;

        // Each destination must carry exactly one verdict, except where Contains allows for more.
        Assert.Equal("DnsResolutionFailed", Story(summary, "intranet.contso.local").Verdicts.Single().RuleName);
        Assert.Equal("TcpConnectFailed", Story(summary, "db.contoso.local").Verdicts.Single().RuleName);
        Assert.Contains(Story(summary, "api.partner.example").Verdicts, v => v.RuleName == "TlsUntrustedRoot");
        Assert.Contains(Story(summary, "api.partner.example").Verdicts, v => v.RuleName == "TlsUnknownCa");
        // The order is checked: the 403 verdict must come before the 401 one.
        Assert.Equal(new[] { "Http403ServiceForbidden", "Http401WwwAuthenticate" }, Story(summary, "outlook.office365.com").Verdicts.Select(v => v.RuleName));
        Assert.Equal("Success", Story(summary, "portal.contoso.com").Outcome);
        Assert.Equal(("chrome.exe", "Chromium"), (summary.EscalationHints.Single().ProcessName, summary.EscalationHints.Single().DetectedStack));
        Assert.Equal("KDC_ERR_S_PRINCIPAL_UNKNOWN", summary.AuthFailures.Single().ResultCode);
        Assert.Equal(("10.20.0.5", 1433), (summary.FirewallDrops.Single().RemoteAddress, summary.FirewallDrops.Single().RemotePort));
        Assert.Equal(summary.Stories.Count, form.Stories.Items.Count);
        // The Steps list shows the steps of the first story.
        Assert.Equal(summary.Stories[0].Steps.Count, form.Steps.Items.Count);
        Assert.Single(form.Hints.Items.Cast<ListViewItem>());
    }

    [Fact]
    public void InvalidFilterIsRefusedAndReportsSaveAndOpen()
    {
        using var replay = new Replay("netpath.jsonl");
        using var form = CapturedForm("");
        var file = Path.GetTempFileName();
        form.SaveReport(file);
        using var invalid = new MainForm();
        // The unclosed bracket makes the filter invalid, so the capture never starts.
        invalid.Filter.Text = "[outlook";
        invalid.StartCapture();

        using var reopened = new MainForm();
        reopened.OpenReport(file);
        using var help = reopened.ShowHelp();

        Assert.StartsWith("Could not start: ", invalid.Status.Text);
        // The reopened report must list the same stories in the same order, with the same
        // outcomes.
        Assert.Equal(form.Summary!.Stories.Select(s => (s.DestinationHostname, s.Outcome)), reopened.Summary!.Stories.Select(s => (s.DestinationHostname, s.Outcome)));
        Assert.Equal(form.Stories.Items.Count, reopened.Stories.Items.Count);
        Assert.Contains("READING THE STORIES TAB", help.Controls[0].Text);
    }
}
