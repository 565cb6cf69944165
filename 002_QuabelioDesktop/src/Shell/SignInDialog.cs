using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Domain;
using Quabelio.Engines;
using Quabelio.Engines.Licensing;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

/// <summary>The sign-in dialog: an email, a six-digit code, or a browser sign-in -
/// and the 30-day trial.
/// This dialog only signs in, starts the trial, frees a computer, and says so.</summary>
public sealed class SignInDialog : DialogModel
{
    private readonly SignInReason _reason;
    private readonly Func<LicenceClient> _client;
    private readonly Func<string, Task> _openLink;
    private readonly Action? _again;
    private readonly Func<DateTime> _now;
    private SignInStep _step;
    private string _email = string.Empty;
    private string _computerName = ThisComputer.SuggestedName;
    private string _code = string.Empty;
    private string _problem = string.Empty;
    private string _line = string.Empty;
    private bool _isBusy;
    private DateTime _codeSent = DateTime.MinValue;
    /// <summary>How long after sending a code a new one may be asked for.</summary>
    public static readonly TimeSpan ResendAfter = TimeSpan.FromSeconds(30);
    private DispatcherTimer? _resendTimer;
    private CancellationTokenSource? _browser;
    private string _browserCode = string.Empty;
    private string _browserLink = string.Empty;
    private bool _awayInBrowser;
    private AccountAnswer? _answer;
    private string _named = string.Empty;

    /// <summary>This account's computers and a <c>Remove</c> each, so the full list is
    /// always there to be freed from. Empty outside signing in.</summary>
    public IReadOnlyList<ComputerChoice> Computers { get; private set; } = [];

    public SignInDialog(SignInReason reason, Func<LicenceClient> client, Func<string, Task> openLink,
        Action? again = null, Func<DateTime>? now = null)
    {
        _reason = reason;
        _client = client;
        _openLink = openLink;
        _again = again;
        // The clock is injectable so resend timing and the browser deadline can be driven by
        // tests.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>True once a check, a code, a trial or a freed computer brought an answer
    /// worth remembering. The shell saves again and retries only then.</summary>
    public bool Changed { get; private set; }

    /// <summary>Where signing in is. One Lead and one row of steps for all of them, so the
    /// screen never shows steps the step in view has not reached: email, then the code,
    /// then the result; the browser path takes the result step direct.</summary>
    public SignInStep Step
    {
        get => _step;
        private set
        {
            if (Set(ref _step, value))
            {
                // Every derived property that reads _step is listed here. A new one left out would
                // show a stale value after a step change.
                foreach (string name in new[]
                {
                    nameof(IsEmail), nameof(IsCode), nameof(IsChecking), nameof(IsTrial), nameof(IsLicensed), nameof(IsWaiting), nameof(IsEnded),
                    nameof(IsFull), nameof(IsOffline), nameof(IsBrowser), nameof(IsResult), nameof(ToneGood), nameof(ToneCaution), nameof(ToneStop),
                    nameof(Steps), nameof(Facts), nameof(HasFacts), nameof(Title), nameof(Lead), nameof(CanRunAgain), nameof(CanCloseQuietly),
                })
                    Raise(name);
            }
        }
    }
    public bool IsEmail => _step == SignInStep.Email;
    public bool IsCode => _step == SignInStep.Code;
    public bool IsChecking => _step == SignInStep.Checking;
    public bool IsTrial => _step == SignInStep.Trial;
    public bool IsLicensed => _step == SignInStep.Licensed;
    public bool IsWaiting => _step == SignInStep.Waiting;
    public bool IsEnded => _step == SignInStep.Ended;
    public bool IsFull => _step == SignInStep.Full;
    public bool IsOffline => _step == SignInStep.Offline;
    public bool IsBrowser => _step == SignInStep.Browser;
    /// <summary>
    /// Checking, Full and Offline count as results too, so every state except Email, Code and
    /// Browser shows the result panel.
    /// </summary>
    public bool IsResult => _step is not (SignInStep.Email or SignInStep.Code or SignInStep.Browser);
    public bool ToneGood => _step == SignInStep.Licensed;
    public bool ToneCaution => _step is SignInStep.Waiting or SignInStep.Offline;
    public bool ToneStop => _step == SignInStep.Ended;

    /// <summary>Email, the code, then where the account stands - one row, lit as far as it
    /// has come. The browser path stands in for the code step.</summary>
    public IReadOnlyList<StepMark> Steps
    {
        get
        {
            // Steps done: Email is 0, Code or Browser is 1, and every result state is 2. So "Your
            // licence" is lit as current for each result except Licensed, where it shows as done.
            int done = _step == SignInStep.Email ? 0 : _step is SignInStep.Code or SignInStep.Browser ? 1 : 2;
            bool now = _step == SignInStep.Licensed;
            return
            [
                new("Your email", done > 0, done == 0),
                new("The code we email you", done > 1, done == 1),
                new("Your licence", now, done == 2 && !now),
            ];
        }
    }

    /// <summary>Small facts under the result panel - the signed-in account and this
    /// computer's name, or for a trial how long it runs - or none where a fact would be a
    /// guess. Every one comes from the account answer or the form.</summary>
    public IReadOnlyList<FactRow> Facts
    {
        get
        {
            // The server's email wins. The typed one stands in only when the answer has none, as
            // on the Trial step before any answer has come.
            string email = _answer?.Email is { Length: > 0 } known ? known : _email.Trim();
            return _step switch
            {
                SignInStep.Trial => [new("How long", $"{_answer?.TrialDays ?? 30} days from today, with every tool"),
                    new("When it ends", "Nothing is charged. You choose whether to buy.")],
                SignInStep.Licensed or SignInStep.Waiting or SignInStep.Ended
                    when email.Length > 0 && _named.Length > 0 => [new("Signed in as", email), new("This computer", _named)],
                SignInStep.Licensed or SignInStep.Waiting or SignInStep.Ended when email.Length > 0 => [new("Signed in as", email)],
                _ => [],
            };
        }
    }
    public bool HasFacts => Facts.Count > 0;

    public string Title => _step switch
    {
        SignInStep.Email or SignInStep.Code => _reason switch
        {
            SignInReason.FirstLaunch => "Welcome to Quabelio",
            SignInReason.JobRefused => "Sign in to run this job",
            _ => "Sign in to Quabelio",
        },
        SignInStep.Checking => "Checking your licence",
        SignInStep.Trial => "Start your free trial",
        SignInStep.Licensed => "You’re signed in",
        SignInStep.Waiting => "Waiting for a seat",
        SignInStep.Ended => _answer?.Ended is "trial" or null ? "Your trial has ended" : "Your licence has ended",
        SignInStep.Full => "Free a computer",
        SignInStep.Offline => "Cannot reach getsudex.example",
        _ => "Sign in with the browser",
    };

    /// <summary>One plain sentence under the title. For the result it is the server's
    /// sentence, kept word for word; the earlier states say what to do next.</summary>
    public string Lead => _step switch
    {
        SignInStep.Email => _reason switch
        {
            SignInReason.FirstLaunch =>
                "Enter your email to start your 30-day free trial, or to use your licence. Opening and checking files needs no sign-in.",
            SignInReason.JobRefused =>
                "Jobs that make files need a licence. Enter your email to start your 30-day free trial, or to use your licence. Your files are all still here.",
            _ => "Enter your email to start your 30-day free trial, or to use your licence.",
        },
        SignInStep.Code => "We sent a six-digit code to " + _email.Trim() + ". It works for 10 minutes.",
        SignInStep.Checking => "One moment.",
        SignInStep.Trial =>
            $"You’re signed in as {_answer?.Email ?? _email.Trim()}. The trial gives you every tool for {_answer?.TrialDays ?? 30} days. No card needed.",
        SignInStep.Ended => (_answer?.Ended is "trial" or null ? "Buy Quabelio" : "Renew") + " on getsudex.example to carry on. Everything you made is still here and still opens.",
        SignInStep.Browser => "Confirm this code in the page that opened in your browser. Quabelio finishes by itself.",
        _ => _line,
    };

    public string Email
    {
        get => _email;
        set
        {
            if (Set(ref _email, value ?? string.Empty))
                Raise(nameof(CanSendCode));
        }
    }

    public string ComputerName { get => _computerName; set => Set(ref _computerName, value ?? string.Empty); }

    public string Code
    {
        get => _code;
        set
        {
            if (Set(ref _code, value ?? string.Empty))
            {
                Raise(nameof(CanVerify));
                Raise(nameof(CodeCells));
            }
        }
    }

    /// <summary>The six boxes of the code: the typed digits in order, then the cell the
    /// next one lands in. The code stays a single box that merely looks this way.</summary>
    public IReadOnlyList<CodeCell> CodeCells
    {
        get
        {
            string digits = Digits;
            // Always six cells. When all six digits are typed, no cell is marked as next, because
            // the index 6 is out of range.
            return [.. Enumerable.Range(0, 6)
                .Select(i => new CodeCell(i < digits.Length ? digits[i].ToString() : string.Empty, i == digits.Length))];
        }
    }

    /// <summary>The digits typed into the code, anything else left out.</summary>
    private string Digits => new(_code.Where(char.IsAsciiDigit).ToArray());

    /// <summary>What sign-in reports back when it fails - a refusal from the service, a
    /// dead connection, a file that would not save - said, not thrown.</summary>
    public string Problem
    {
        get => _problem;
        private set { if (Set(ref _problem, value)) Raise(nameof(HasProblem)); }
    }
    public bool HasProblem => _problem.Length > 0;

    /// <summary>Up while asking the service. Two lookups on one client at once is a request
    /// answered twice in the wrong order, so every button waits on this.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsReady));
                Raise(nameof(CanSendCode));
                Raise(nameof(CanVerify));
                Raise(nameof(CanResend));
            }
        }
    }
    public bool IsReady => !_isBusy;

    /// <summary>Checks the licence at once when this computer is already signed in. Nothing
    /// saved is not signed in, so then the dialog simply asks for the email.</summary>
    public async Task BeginAsync()
    {
        Quabelio.Engines.Licensing.LicenceAccount? saved = Quabelio.Engines.Licensing.LicenceAccount.Load();
        if (saved is not null && saved.SignedIn)
            await CheckAsync();
    }
    public bool CanSendCode => !_isBusy && LooksLikeEmail(_email);
    public bool CanVerify => !_isBusy && Digits.Length == 6;
    /// <summary>
    /// _codeSent starts at DateTime.MinValue, so before any code is sent the gap is huge and Resend
    /// is allowed. Ten seconds after sending, the gap is 10s, under ResendAfter, so it stays off
    /// until 30s.
    /// </summary>
    public bool CanResend => !_isBusy && _now() - _codeSent >= ResendAfter;

    /// <summary>A job was waiting and the licence is good: run it now.</summary>
    public bool CanRunAgain => _again is not null && _step == SignInStep.Licensed;

    /// <summary>Nothing was waiting, so the licensed result simply closes.</summary>
    public bool CanCloseQuietly => _again is null && _step == SignInStep.Licensed;

    public string BrowserCode
    {
        get => _browserCode;
        private set => Set(ref _browserCode, value);
    }

    private static bool LooksLikeEmail(string text)
    {
        int at = text.Trim().IndexOf('@', StringComparison.Ordinal);
        return at > 0 && text.Trim().IndexOf('.', at) > at + 1 && !text.Trim().Contains(' ', StringComparison.Ordinal);
    }

    /// <summary>Sends the code to this email. Sending needs no account - the server creates
    /// the account when the code is checked.</summary>
    public ICommand SendCode => new Act(SendCodeAsync);
    public async Task SendCodeAsync()
    {
        if (!CanSendCode)
            return;
        await Busy(async () =>
        {
            await _client().SendCodeAsync(_email);
            _codeSent = _now();
            // A new code makes the old digits useless, so the boxes start empty.
            Code = string.Empty;
            Step = SignInStep.Code;
            WatchResend();
        });
    }

    public ICommand Resend => new Act(async () => { if (CanResend) await SendCodeAsync(); });

    /// <summary>Back to the email, because the person typed the wrong address - the one
    /// mistake this screen could make worse than starting again.</summary>
    public ICommand DifferentEmail => new Act(() => { Problem = string.Empty; Code = string.Empty; Step = SignInStep.Email; });

    /// <summary>Checks the code. A right code signs the computer in and makes the account a
    /// trial - that is all: nothing is bought and nothing is paid.</summary>
    public ICommand Verify => new Act(VerifyAsync);
    public async Task VerifyAsync()
    {
        if (!CanVerify)
            return;
        await Busy(async () =>
        {
            // A blank computer name falls back to the suggested one. The name actually sent is
            // kept in _named for the Facts rows.
            string name = _computerName.Trim() is { Length: > 0 } trimmed ? trimmed : ThisComputer.SuggestedName;
            AccountAnswer answer = await _client().VerifyAsync(_email, Digits, name, SettingsViewModel.AppVersion);
            // _named is set only after the server accepted the code, so Facts never names a
            // computer that was not registered.
            _named = name;
            Show(answer);
            Changed = true;
        });
    }

    /// <summary>Tells the person a new code is possible after <see cref="ResendAfter"/> -
    /// one timer, restarted with each new code.</summary>
    private void WatchResend()
    {
        Raise(nameof(CanResend));
        try
        {
            _resendTimer?.Stop();
            _resendTimer = new DispatcherTimer { Interval = ResendAfter };
            // The timer fires once and stops. CanResend is a computed value that the view reads
            // again only when it is raised.
            _resendTimer.Tick += (_, _) => { _resendTimer?.Stop(); Raise(nameof(CanResend)); };
            _resendTimer.Start();
        }
        catch (InvalidOperationException)
        {
            // No UI thread to tick on (some tests) - the button is refreshed by the next busy change.
        }
    }

    /// <summary>Starts the trial that was asked for.</summary>
    public ICommand StartTrial => new Act(StartTrialAsync);
    public async Task StartTrialAsync()
    {
        await Busy(async () =>
        {
            Show(await _client().StartTrialAsync());
            Changed = true;
        });
    }

    /// <summary>Opens the licence page. Buying happens on the website, never here.</summary>
    public ICommand Buy => new Act(BuyAsync);
    public async Task BuyAsync()
    {
        await Busy(async () =>
        {
            string url = await _client().WebsiteLinkAsync(WebsitePage.Checkout);
            await _openLink(url);
            _awayInBrowser = true;
        });
    }

    /// <summary>Checks once. From the email or the code the screen shows "Checking"
    /// meanwhile, since a check that did nothing while it ran would look dead.</summary>
    public ICommand CheckNow => new Act(CheckAsync);
    public async Task CheckAsync()
    {
        _awayInBrowser = false;
        // Only the form steps switch to Checking. A check from a result step keeps that result in
        // view until the new answer replaces it.
        if (_step is SignInStep.Email or SignInStep.Code)
            Step = SignInStep.Checking;
        await Busy(async () =>
        {
            CheckResult check = await _client().RefreshAsync(SettingsViewModel.AppVersion);
            switch (check.Outcome)
            {
                case CheckOutcome.Renewed:
                    Changed = true;
                    // A valid outcome without an account answer is shown with an empty email, so
                    // Facts falls back to the typed email.
                    Show(check.Account ?? new AccountAnswer(AccountState.Licensed, string.Empty) { Licence = check.Status });
                    break;
                case CheckOutcome.NotLicensed or CheckOutcome.Ended:
                    Changed = true;
                    Show(check.Account ?? new AccountAnswer(AccountState.Full, string.Empty));
                    break;
                case CheckOutcome.SignedOut:
                    Changed = true;
                    // Signed out on the server goes back to the email step with the server's
                    // sentence as the problem.
                    Step = SignInStep.Email;
                    Problem = check.Line;
                    break;
                default:
                    _line = check.Line;
                    Step = SignInStep.Offline;
                    // The step may already be Offline, in which case Set raises nothing. Lead is
                    // raised by hand so the new _line still shows.
                    Raise(nameof(Lead));
                    break;
            }
        });
    }

    /// <summary>Back from the website with the licence ended: check again, since it may
    /// have been bought or renewed meanwhile.</summary>
    public Task ReturnedFromBrowserAsync() =>
        !_awayInBrowser || _step != SignInStep.Ended || _isBusy ? Task.CompletedTask : CheckAsync();

    /// <summary>Frees an old computer, then checks again - so the answer, and any number,
    /// comes from the place that says what the licence is. A failure is said, not thrown.</summary>
    public async Task FreeAsync(ComputerChoice choice)
    {
        _ = choice ?? throw new ArgumentNullException(nameof(choice));
        // Busy clears Problem before the call and fills it only on failure. After it returns,
        // HasProblem is a reliable signal that freeing failed.
        await Busy(async () => await _client().FreeComputerAsync(choice.Computer.Id));

        // The check runs after Busy has finished, because CheckAsync opens its own Busy. Nesting
        // it would drop IsBusy when the inner one ends.
        if (!HasProblem)
            await CheckAsync();
    }

    private void Show(AccountAnswer answer)
    {
        _answer = answer;
        // Only for a valid account with no plan does the licence's own line take the place of the
        // answer's line. The answer's line is the fallback when there is no licence.
        _line = answer.State == AccountState.Licensed && answer.Plan is null ? (answer.Licence?.Line ?? answer.Line) : answer.Line;
        Computers = [.. answer.Computers.Select(computer => new ComputerChoice(computer, this))];
        Raise(nameof(Computers));
        Step = answer.State switch
        {
            AccountState.Licensed => SignInStep.Licensed,
            AccountState.CanTrial => SignInStep.Trial,
            AccountState.Waiting => SignInStep.Waiting,
            AccountState.Full => SignInStep.Full,
            _ => SignInStep.Ended,
        };
        // Raised again for the same reason: when the state repeats, Step's setter is silent, yet
        // _answer and _line have changed.
        Raise(nameof(Lead)); Raise(nameof(Title)); Raise(nameof(Facts)); Raise(nameof(HasFacts));
    }

    /// <summary>For a firewall that will not allow a connection in: the same sign-in, with
    /// the answer confirmed in the browser instead. Nothing opens until it is asked for.</summary>
    public ICommand BrowserInstead => new Act(async () =>
    {
        // A second click while a browser sign-in is running does nothing, so only one poll loop
        // ever runs.
        if (_browser is not null)
            return;
        // Held both locally and in _browser. Stop and Closing cancel through the field, while
        // finally disposes the local one even after the field is cleared.
        CancellationTokenSource stopping = _browser = new CancellationTokenSource();
        Problem = string.Empty;
        try
        {
            LicenceClient client = _client();
            string name = _computerName.Trim() is { Length: > 0 } text ? text : ThisComputer.SuggestedName;
            DeviceStart started = await client.StartAsync(name, SettingsViewModel.AppVersion, stopping.Token);
            BrowserCode = started.UserCode;
            _browserLink = started.VerifyUrl;
            Step = SignInStep.Browser;
            await _openLink(_browserLink);
            // The deadline comes from the server's ExpiresIn, measured on the injectable clock so
            // tests can move time.
            DateTime until = _now().AddSeconds(started.ExpiresIn);
            while (!stopping.IsCancellationRequested && _now() < until)
            {
                // Never polls more often than every 2 seconds, even if the server's interval is 0
                // or 1.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, started.Interval)), stopping.Token);
                CheckResult polled = await client.PollAsync(started.Poll, stopping.Token);
                switch (polled.Outcome)
                {
                    case CheckOutcome.Renewed:
                        Changed = true;
                        // The poll result carries no email, so it is read from the account saved
                        // on this computer. The email is empty if nothing is saved.
                        Show(new AccountAnswer(AccountState.Licensed, Quabelio.Engines.Licensing.LicenceAccount.Load()?.Email ?? string.Empty) { Licence = polled.Status });
                        return;
                    case CheckOutcome.Waiting:
                        break;
                    default:
                        Step = SignInStep.Email;
                        Problem = polled.Line;
                        return;
                }
            }
            // Leaving the loop without a cancel means the code expired. After a cancel,
            // StopBrowser or Closing has already decided what the screen shows.
            if (!stopping.IsCancellationRequested)
            {
                Step = SignInStep.Email;
                Problem = "The code ran out before it was confirmed. Try again.";
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Asked to stop - there is no sign-in to report.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A connection failure or a request that timed out is caught by this block, not by
            // Busy, since the browser path does not run inside Busy.
            Step = SignInStep.Email;
            Problem = $"Could not reach getsudex.example: {FileProblems.Describe(ex)}";
        }
        finally
        {
            _browser = null;
            stopping.Dispose();
        }
    });

    public ICommand OpenBrowserPage => new Act(async () =>
    {
        if (_browserLink.Length > 0)
            await _openLink(_browserLink);
    });

    /// <summary>
    /// Cancelling ends the pending delay or poll with OperationCanceledException, which the loop
    /// treats as nothing to report.
    /// </summary>
    public ICommand StopBrowser => new Act(() => { _browser?.Cancel(); Step = SignInStep.Email; });

    /// <summary>Closes the dialog.</summary>
    public ICommand Done => new Act(() => Close(true));

    /// <summary>With a job waiting: closes, then asks the window to run it now that there
    /// is a licence.</summary>
    public ICommand RunAgain => new Act(() => { Close(true); _again?.Invoke(); });

    /// <summary>Stops a browser sign-in still waiting when the window closes.</summary>
    public void Closing() => _browser?.Cancel();

    public ICommand OpenTerms => new Act(async () => await _openLink(Site("terms/")));
    public ICommand OpenPrivacy => new Act(async () => await _openLink(Site("privacy/")));

    /// <summary>
    /// The page is resolved relative to the service address, one level up. A service at /a/b/ gives
    /// /a/terms/. The service URI needs its trailing slash for this to hold.
    /// </summary>
    private static string Site(string page) => new Uri(Quabelio.Engines.Licensing.LicenceAccount.Service, "../" + page).ToString();

    /// <summary>One request at a time; a refusal from the service, a dead connection and a
    /// file that would not save are all said, not thrown.</summary>
    private async Task Busy(Func<Task> work)
    {
        // Busy goes up before Problem is cleared and comes down in finally, so the buttons come
        // back even when the work throws.
        IsBusy = true;
        Problem = string.Empty;
        try
        {
            await work();
        }
        catch (LicenceRefusal refusal)
        {
            Problem = refusal.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Problem = "Cannot reach getsudex.example just now. Check the internet connection and try again.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Problem = $"The licence could not be saved on this computer: {FileProblems.Describe(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
