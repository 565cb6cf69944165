/*
 * Tests for the licence gate and the sign-in dialog. The gate refuses a job while no licence is on
 * file and hands the refused job to LicenceGate.SignIn, so it can run again after a sign-in. The
 * dialog's email path runs against a LicenceService process started on a free local port, and its
 * browser path against a listener that never answers, with a short client timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;

namespace Quabelio.Tests.Desktop;

public class SignInTests
{
    [AvaloniaFact]
    public void The_gate_refuses_a_new_job_with_no_licence_and_keeps_it_for_after_sign_in()
    {
        // Removing the licence first makes the refusal hold whatever earlier tests installed.
        Licence.Remove();
        var toast = new ToastModel();
        Action? kept = null;
        // Replacing SignIn makes the toast's action keep the retry instead of opening a dialog.
        LicenceGate.SignIn = again => kept = again;
        var started = 0;
        void Job()
        {
            // Job passes itself to Allows, so the kept action is the job itself and each retry
            // checks the licence again.
            if (!LicenceGate.Allows(toast, Job)) return;
            started++;
        }

        Job();
        Assert.Equal(0, started);
        Assert.StartsWith("Sign in to Quabelio first", toast.Message);
        toast.Act.Execute(null);
        Assert.NotNull(kept);
        // Still no licence, so the kept job is refused again rather than run.
        kept();
        Assert.Equal(0, started);
    }

    [AvaloniaFact]
    public async Task The_stand_in_service_refuses_a_sign_in_and_the_dialog_shows_why()
    {
        var port = FreePort();
        // Standard output is redirected so the test can read the service's first line; the port
        // goes in as its argument.
        using var service = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LicenceService.dll"), port.ToString()])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            // The stand-in says where it listens once it does.
            Assert.StartsWith("listening on", await service.StandardOutput.ReadLineAsync());
            var client = new LicenceClient(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") });
            var dialog = new SignInDialog(SignInReason.Settings, () => client, _ => Task.CompletedTask);

            dialog.Email = "someone.example.com";
            // With no @ the address cannot be sent, and SendCodeAsync then leaves no problem set.
            Assert.False(dialog.CanSendCode);
            await dialog.SendCodeAsync();
            Assert.False(dialog.HasProblem);

            dialog.Email = "someone@example.com";
            await dialog.SendCodeAsync();
            Assert.Equal("This licence service is a stand-in and refuses every request.", dialog.Problem);
            // The dialog stays on its email step after the refusal.
            Assert.True(dialog.IsEmail);
        }
        finally
        {
            // Killing the whole tree in finally stops the service even when an assertion fails.
            service.Kill(entireProcessTree: true);
        }
    }

    [AvaloniaFact]
    public async Task A_browser_sign_in_whose_service_never_answers_says_it_could_not_reach_it()
    {
        // Port 0 lets the system choose; the listener accepts nothing and never sends a response,
        // so only the timeout ends the request.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var address = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            // The 300 ms timeout keeps the wait for the failure short.
            var client = new LicenceClient(new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromMilliseconds(300) });
            var dialog = new SignInDialog(SignInReason.Settings, () => client, _ => Task.CompletedTask);

            dialog.BrowserInstead.Execute(null);

            // The browser sign-in fails after the timeout, so the problem is polled for.
            await DesktopTestApp.Until(() => dialog.HasProblem);
            Assert.StartsWith("Could not reach", dialog.Problem);
            Assert.True(dialog.IsEmail);
        }
        finally
        {
            silent.Stop();
        }
    }

    private static int FreePort()
    {
        // Binding port 0 and reading the endpoint gives a port the system assigned, then Stop
        // releases it for the child process to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
