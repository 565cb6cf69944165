/*
 * Checks reading one email into an HTML page with its attachments saved, splitting a mailbox file
 * into separate .eml files, and the conversion job's failure away from Windows. Eml writes a
 * message with MimeKit that has a text body and one attached PDF. Host names the desktop
 * executable that the isolated runner starts.
 */
using MimeKit;
using Quabelio.Domain;
using Quabelio.Engines.Email;
using Quabelio.Engines.Excel;

namespace Quabelio.Tests.Engines;

public class EmailTests
{
    /// <summary>
    /// A fixed send time with a two-hour offset lets the rendered page be compared with
    /// FormatSent's text.
    /// </summary>
    private static readonly DateTimeOffset Sent = new(2025, 1, 19, 14, 31, 0, TimeSpan.FromHours(2));

    /// <summary>An .eml with a text body and a one-page PDF attached.</summary>
    private static string Eml(string folder, string subject = "Quarterly figures")
    {
        var message = new MimeMessage { Subject = subject, Date = Sent };
        message.From.Add(new MailboxAddress("Ann Smith", "ann@example.com"));
        message.To.Add(new MailboxAddress("Bob Jones", "bob@example.com"));
        var body = new BodyBuilder { TextBody = "Please see the figures attached." };
        // The attachment is written in a separate folder, so only its file name, report.pdf, goes
        // into the message.
        body.Attachments.Add(TestFiles.TextPdf(Path.Combine(TestFiles.Folder(), "report.pdf"), "Report page"));
        message.Body = body.ToMessageBody();
        var path = Path.Combine(folder, "figures.eml");
        message.WriteTo(path);
        return path;
    }

    /// <summary>The host the runner starts: the desktop program itself, whose Main serves the host modes first.</summary>
    internal static string Host => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Quabelio.Desktop.exe" : "Quabelio.Desktop");

    [Fact]
    public void An_eml_is_read_into_its_page_with_its_header_and_attachment()
    {
        var email = EmailReader.Read(Eml(TestFiles.Folder()), TestFiles.Folder("read"));

        var page = File.ReadAllText(email.RenderedHtmlPath);
        // The header addresses appear HTML-escaped, with the angle brackets as entities.
        Assert.Contains("Ann Smith &lt;ann@example.com&gt;", page);
        Assert.Contains("Bob Jones &lt;bob@example.com&gt;", page);
        // The expected text comes from FormatSent, so the test does not repeat the format.
        Assert.Contains(EmailHtml.FormatSent(Sent), page);
        Assert.Contains("Quarterly figures", page);
        Assert.Contains("Please see the figures attached.", page);
        var attachment = Assert.Single(email.Attachments);
        Assert.Equal("report.pdf", attachment.OriginalName);
        Assert.Equal(AttachmentKind.Pdf, attachment.Kind);
        Assert.True(File.Exists(attachment.SavedPath));
    }

    [Fact]
    public void A_mailbox_of_two_messages_is_split_into_two_emails_beside_it()
    {
        var folder = TestFiles.Folder("mbox");
        var mbox = Path.Combine(folder, "archive.mbox");
        // Each message opens with an mbox From_ separator line, then its headers, a blank line and
        // the body.
        File.WriteAllText(mbox,
            "From ann@example.com Mon Jan  6 09:00:00 2025\nFrom: ann@example.com\nSubject: First\n\nOne.\n\n" +
            "From bob@example.com Tue Jan  7 10:00:00 2025\nFrom: bob@example.com\nSubject: Second\n\nTwo.\n");

        var split = Mailbox.SplitBeside(mbox);

        // The split goes into a new folder inside the mailbox's own folder.
        Assert.Equal(folder, Path.GetDirectoryName(split.Folder));
        // Files are numbered from 001 in mailbox order and named by their subject.
        Assert.Equal(["001 First.eml", "002 Second.eml"], split.Emails.Select(Path.GetFileName));
        Assert.Equal("Second", MimeMessage.Load(split.Emails[1]).Subject);
    }

    [Fact]
    public async Task Without_Windows_the_email_job_says_its_body_could_not_be_made_and_writes_no_pdf()
    {
        // Skipped on Windows, where the host can make the body into a page.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows the host answers with Word itself.");
        var output = TestFiles.Folder("out");
        // The runner starts the desktop host and is disposed when the test ends.
        using var runner = new IsolatedExcelRunner(Host);

        var report = await new EmailConversionJob(runner).RunAsync([Eml(TestFiles.Folder())], output, new EmailJobOptions(),
            cancellationToken: TestContext.Current.CancellationToken);

        var item = Assert.Single(report.Items);
        Assert.Equal(InputDisposition.Failed, item.Disposition);
        // There is exactly one issue of Error severity or worse, and it carries the rule id and
        // the message the host sends back.
        var issue = Assert.Single(item.Issues, issue => issue.Severity >= IssueSeverity.Error);
        Assert.Equal("EML-BODY-NOT-RENDERED", issue.RuleId);
        Assert.Equal("The body of 'figures.eml' could not be made into a page: Conversion with Office requires Windows.", issue.Explanation);
        // No PDF appears anywhere under the output folder, not even for the attachment.
        Assert.Empty(Directory.GetFiles(output, "*.pdf", SearchOption.AllDirectories));
    }
}
