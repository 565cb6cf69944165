/*
 * Engine checks with no window: a job saved to a store and read back, licence files when none is
 * on file and when a hand-written one is added, how an error on a produced input sets a run's
 * status, and the PDF renderer's pixels for a page with a drawn square.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Domain;
using Quabelio.Engines.Licensing;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Tests.Engines;

public class CoreTests
{
    [Fact]
    public void A_saved_job_is_listed_and_read_back()
    {
        // A fresh folder, so the single listed job is the one just saved.
        var store = new JobStore(TestFiles.Folder("jobs"));
        var saved = store.Save(new Job { Id = Job.NewId(), Name = "Smith bundle", Tool = JobTool.Bundle, Summary = "2 files" });

        var listed = Assert.Single(store.Jobs());
        Assert.Equal(saved.Id, listed.Id);
        Assert.Equal(JobTool.Bundle, store.Find(saved.Id)!.Tool);
        Assert.Equal("2 files", listed.Summary);
    }

    [Fact]
    public void No_licence_on_file_stops_a_new_job_and_a_forged_file_is_refused()
    {
        Licence.Remove();
        var status = Licence.Current();
        Assert.Equal(LicenceState.None, status.State);
        Assert.StartsWith("Sign in to Quabelio first", LicenceRules.WhyNot(status));

        var forged = Path.Combine(TestFiles.Folder(), "mine" + Licence.Extension);
        File.WriteAllText(forged, "{\"licensedTo\":\"Me\",\"expires\":\"2099-01-01\"}");
        // Add refuses the hand-written file, and the check after it shows the refused file was not
        // installed either.
        Assert.NotEqual(LicenceState.Valid, Licence.Add(forged).State);
        Assert.Equal(LicenceState.None, Licence.Current().State);
    }

    [Fact]
    public void An_error_on_a_produced_input_lowers_the_run_to_succeeded_with_warnings()
    {
        var input = new OperationInputResult(Guid.NewGuid(), InputDisposition.Produced, ["out.pdf"],
            [new OperationIssue("EML-TOO-MANY-ATTACHMENTS", IssueSeverity.Error, "The rest were not extracted.")]);

        // Create takes the status from its inputs: an error-severity issue on an input that was
        // still produced gives SucceededWithWarnings, not a failed run.
        Assert.Equal(OperationStatus.SucceededWithWarnings, OperationResult.Create(Guid.NewGuid(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, [input]).Status);
    }

    [Fact]
    public void The_renderer_draws_a_black_box_on_white()
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        // A 200 by 200 point page with a black square from 50 to 150, which covers the middle half
        // of each side.
        page.Width = XUnit.FromPoint(200);
        page.Height = XUnit.FromPoint(200);
        using (var graphics = XGraphics.FromPdfPage(page))
            graphics.DrawRectangle(XBrushes.Black, 50, 50, 100, 100);
        using var stream = new MemoryStream();
        document.Save(stream);

        Assert.True(PdfRenderer.IsAvailable, PdfRenderer.Problem);
        // Renders page index 0 only, and takes its one image.
        var drawn = PdfRenderer.Render(stream.ToArray(), [0], 1)[0];
        // Reads byte 0 of the 4-byte pixel at (x, y); rows lie Stride bytes apart, so (10, 10)
        // starts at 10 × Stride + 40.
        byte Blue(int x, int y) => drawn.Pixels[y * drawn.Stride + x * 4];
        Assert.Equal(200, drawn.WidthPoints, 1);
        // The centre falls inside the square and reads dark, while points 10 pixels in from two
        // opposite corners lie outside the middle half and read white.
        Assert.True(Blue(drawn.Width / 2, drawn.Height / 2) < 60);
        Assert.True(Blue(10, 10) > 200);
        Assert.True(Blue(drawn.Width - 10, drawn.Height - 10) > 200);
    }
}
