/*
 * Wraps every call the app makes to the licence service and keeps the locally saved account and
 * licence key in step with the answers. Each request goes through SendAsync, which sends JSON with
 * an optional bearer token and reads the reply into a typed body plus any error text.
 * ThrowIfRefused then turns a non-2xx status into a LicenceRefusal. Take and Keep decide what gets
 * saved from an answer: the account and licence files only change when a key checks out, or when
 * the service reports a state worth filing as a notice. Sign-in works either by an emailed code
 * (SendCodeAsync, then VerifyAsync) or by a browser confirmation (StartAsync, then repeated
 * PollAsync); RefreshAsync later renews the key with the stored refresh token.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabelio.Engines.Licensing;

public sealed class LicenceClient
{
  /// <summary>
  /// Message used whenever a successful status arrives with a body missing the fields the calling
  /// method needs.
  /// </summary>
  const string Odd = "getsudex.example gave an answer this copy of Quabelio does not understand. Try again in a minute."; 

  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reading; null properties are left out
  /// of request bodies.
  /// </summary>
  static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  HttpClient http;

  public LicenceClient(HttpClient http) => this.http = http;

  /// <summary>
  /// Requests use relative paths, which resolve against this base address; any call that takes
  /// longer than 20 seconds fails with a timeout.
  /// </summary>
  public static LicenceClient Create() =>
    new(new() { BaseAddress = LicenceAccount.Service, Timeout = TimeSpan.FromSeconds(20) });

  /// <summary>
  /// Reads the reply as the shared Answer shape and drops SendAsync's separate error, because
  /// Answer carries its own Error field.
  /// </summary>
  async Task<(int Status, Answer Body)> PostAsync
    (string path, object body, CancellationToken cancel, string? token = null)
  {
    var (status, answer, _) = await SendAsync<Answer>(HttpMethod.Post, path, body, token, cancel);
    return (status, answer);
  }

  /// <summary>
  /// The response body is read whatever the status, so error replies still yield their text. The
  /// body is parsed twice, once as T and once as Problem, so Error can be picked out beside the
  /// typed content. Malformed JSON leaves both null, and the status is still returned.
  /// </summary>
  async Task<(int Status, T? Body, string? Error)> SendAsync<T>
    (HttpMethod method, string path, object? body, string? token, CancellationToken cancel) where T : class
  {
    using var request = new HttpRequestMessage(method, path);

    if (body is not null)
      request.Content = JsonContent.Create(body, options: Wire);

    if (token is not null)
      request.Headers.Authorization = new("Bearer", token);

    using var response = await http.SendAsync(request, cancel);
    var text = await response.Content.ReadAsStringAsync(cancel);

    T? content = null;
    string? error = null;
    try
    {
      content = JsonSerializer.Deserialize<T>(text, Wire);
      error = JsonSerializer.Deserialize<Problem>(text, Wire)?.Error;
    }
    catch (JsonException) { }

    return ((int)response.StatusCode, content, error);
  }

  /// <summary>
  /// Any status from 200 to 299 passes. A 404 throws with the service's error text, or with a
  /// message naming 404 when no text came.
  /// </summary>
  static void ThrowIfRefused(int code, string? error)
  {
    if (code < 200 || code > 299)
      throw new LicenceRefusal(error ?? $"getsudex.example answered {code}. Try again in a minute.", code);
  }

  /// <summary>
  /// Every call that needs the refresh token goes through here, so a missing or signed-out account
  /// fails as a 401 refusal before any request is sent.
  /// </summary>
  static LicenceAccount SignedInHere()
  {
    var account = LicenceAccount.Load();
    if (account is null || !account.SignedIn)
      throw new LicenceRefusal("This computer isn’t signed in to Quabelio.", 401);

    return account;
  }

  /// <summary>
  /// Any unknown value, null included, is read as Ended.
  /// </summary>
  static AccountState StateOf(string state) => state switch
  {
    "licensed" => AccountState.Licensed,
    "trial"    => AccountState.CanTrial,
    "waiting"  => AccountState.Waiting,
    "full"     => AccountState.Full,
    _          => AccountState.Ended,
  };

  record PlanWire(string Kind, DateOnly? PaidThrough, string Status);

  /// <summary>
  /// A plan is kept only when both its kind and paid-through date are present; a missing status
  /// reads as "active". Missing counts fall back to 2 computers and 30 trial days.
  /// </summary>
  static AccountAnswer Describe(Answer answer) => new(StateOf(answer.State), answer.Email ?? string.Empty)
    {
      Plan = answer.Plan is { Kind: not null and var kind, PaidThrough: { } through }
        ? new(kind, through, answer.Plan.Status ?? "active")
        : null,
      Owner = answer.Owner,
      Ended = answer.Ended,
      Computers = answer.Computers ?? [],
      ComputersAllowed = answer.ComputersAllowed ?? 2,
      TrialDays = answer.TrialDays ?? 30,
    };

  // A key is only taken once it has checked out on this computer. Any other
  // state of the account is filed as the notice and handed back as it is.

  static AccountAnswer Take(Answer answer, LicenceAccount account)
  {
    var description = Describe(answer);

    if (description.State is not AccountState.Licensed)
    {
      (account with { Notice = description.Line }).Save();
      return description;
    }

    // A key is only kept when it reads as Valid or Grace here. The account is saved
    // with its notice cleared before the throw, and the exception carries 200 because the service
    // itself accepted the request.
    var status = answer.Licence is { } key ? Licence.Keep(key) : null;
    if (status?.State is not (LicenceState.Valid or LicenceState.Grace))
    {
      (account with { Notice = null }).Save();
      throw new LicenceRefusal(
        "The licence from getsudex.example didn’t check out on this computer: " + (status?.Line ?? "none came."), 200);
    }

    (account with { Notice = null }).Save();
    return description with { Licence = status };
  }

  /// <summary>
  /// The account is saved only when the key reads Valid or Grace. Otherwise the result is Offline
  /// and nothing on disk changes.
  /// </summary>
  static CheckResult Keep(string licence, LicenceAccount account)
  {
    var status = Licence.Keep(licence);
    if (status.State is not (LicenceState.Valid or LicenceState.Grace))
      return new(CheckOutcome.Offline,
        "The licence from getsudex.example didn’t check out on this computer: " + status.Line,
        status);

    account.Save();
    return new(CheckOutcome.Renewed, status.Line, status);
  }

  public async Task SendCodeAsync(string email, CancellationToken cancel = default)
  {
    var (status, answer) = await PostAsync("app/auth/start", new { email = email.Trim() }, cancel);
    ThrowIfRefused(status, answer?.Error);
  }

  public async Task<AccountAnswer> VerifyAsync
    (string email, string code, string computerName, string version, CancellationToken cancel = default)
  {
    email = email.Trim();

    // A different email replaces the previous sign-in. A case-only difference counts as the same
    // person.
    var here = LicenceAccount.Load();
    if (here is { SignedIn: true } && !string.Equals(here.Email, email, StringComparison.OrdinalIgnoreCase))
      await this.SignOutAsync(cancel);

    var (status, answer) = await this.PostAsync(
      "app/auth/verify",
      new { email, code = code.Trim(), computer = ThisComputer.Id, name = computerName, version },
      cancel);
    ThrowIfRefused(status, answer?.Error);

    // The token must be a non-empty string, and it becomes the stored refresh token.
    if (answer is not { Token: [_, ..] refresh })
      throw new LicenceRefusal(Odd, status);

    var now = DateTime.Now;
    // Loaded after any sign-out above, which keeps Latest, Download and Offered, so those values
    // carry over to the new account.
    var earlier = LicenceAccount.Load();
    var account = new LicenceAccount
    {
      Email       = answer.Email ?? email,
      Refresh     = refresh,
      LastTried   = now,
      LastChecked = now,
      Latest      = answer.Latest ?? earlier?.Latest,
      Download    = answer.Download ?? earlier?.Download,
      Offered     = earlier?.Offered,
    };

    return Take(answer, account);
  }

  public async Task<AccountAnswer> StartTrialAsync(CancellationToken cancel = default)
  {
    var account = SignedInHere();

    var (status, answer) = await PostAsync("app/trial", new { }, cancel, token: account.Refresh);
    ThrowIfRefused(status, answer?.Error);

    // LastChecked is stamped before Take saves, so it is recorded even when Take throws.
    return Take(answer ?? throw new LicenceRefusal(Odd, status), account with { LastChecked = DateTime.Now });
  }

  public async Task<AccountDetails> AccountAsync(CancellationToken cancel = default)
  {
    var (status, details, error) = await SendAsync<AccountDetails>(
      HttpMethod.Get, "me", body: null, token: SignedInHere().Refresh, cancel);
    ThrowIfRefused(status, error);

    // A 2xx reply without an Account part is treated as an answer that cannot be understood.
    return details is { Account: not null }
      ? details
      : throw new LicenceRefusal(Odd, status);
  }

  public async Task<bool> AddPersonAsync(string plan, string email, CancellationToken cancel = default)
  {
    var (status, answer, error) = await SendAsync<Added>(
      HttpMethod.Post, "team/add", new { plan, email = email.Trim() }, token: SignedInHere().Refresh, cancel);
    ThrowIfRefused(status, error);

    // False when the reply has no body that can be read.
    return answer?.Emailed ?? false;
  }

  public async Task RemovePersonAsync(string plan, string email, CancellationToken cancel = default)
  {
    var (status, _, error) = await SendAsync<Problem>(
      HttpMethod.Post, "team/remove", new { plan, email }, token: SignedInHere().Refresh, cancel);
    ThrowIfRefused(status, error);
  }

  public async Task FreeComputerAsync(string id, CancellationToken cancel = default)
  {
    var (status, _, error) = await SendAsync<Problem>(
      HttpMethod.Post, "computers/remove", new { id }, token: SignedInHere().Refresh, cancel);
    ThrowIfRefused(status, error);
  }

  // A link for the signed-in browser, onto a page of the website. Only an
  // https address, or http on this computer, is handed on.

  public async Task<string> WebsiteLinkAsync(WebsitePage page, CancellationToken cancel = default)
  {
    // The page is sent as its enum name in lower case.
    var path = page.ToString().ToLowerInvariant();
    var (status, answer) = await PostAsync(
      "app/handoff", new { path }, cancel, token: SignedInHere().Refresh);
    ThrowIfRefused(status, answer?.Error);

    if (answer?.Url is [_, ..] url
        && Uri.TryCreate(url, UriKind.Absolute, out var link)
        && (link.Scheme == Uri.UriSchemeHttps
            || (link.Scheme == Uri.UriSchemeHttp && link.IsLoopback)))
      return url;

    throw new LicenceRefusal(Odd, status);
  }

  /// <summary>
  /// Unlike the other calls, this one sends no token and reports failure as HttpRequestException
  /// instead of LicenceRefusal.
  /// </summary>
  public async Task<DeviceStart> StartAsync(string computerName, string version,
    CancellationToken cancel = default)
  {
    using var response = await http.PostAsJsonAsync(
      "device/start",
      new { computer = ThisComputer.Id, name = computerName, version },
      Wire, cancel);

    if (!response.IsSuccessStatusCode)
    {
      var problem = await response.Content.ReadFromJsonAsync<Answer>(Wire, cancel);
      throw new HttpRequestException(
        problem?.Error ?? $"The licence service answered {(int)response.StatusCode}.");
    }

    return (await response.Content.ReadFromJsonAsync<DeviceStart>(Wire, cancel))!;
  }

  /// <summary>
  /// Meant to be called repeatedly while the browser confirmation is pending. Anything that is
  /// neither expired nor a finished sign-in, network failures included, reads as Waiting.
  /// Cancelling through the caller's token still propagates.
  /// </summary>
  public async Task<CheckResult> PollAsync(string poll, CancellationToken cancel = default)
  {
    try
    {
      var (status, answer) = await PostAsync("device/poll", new { poll }, cancel);

      if (status == 410 || answer?.Status == "expired")
        return new(CheckOutcome.CodeExpired,
          "That code ran out before it was confirmed. Choose Sign in again for a new one.");

      // Both a key and a refresh token are needed before the new account is built and handed to
      // Keep.
      if (answer is { Status: "ok", Licence: { } key, Refresh: { } refresh })
      {
        var now = DateTime.Now;
        var account = new LicenceAccount
        {
          Email = answer.Email,
          Refresh = refresh,
          LastChecked = now,
          LastTried = now,
          Latest = answer.Latest,
          Download = answer.Download,
          Offered = LicenceAccount.Load()?.Offered,
        };

        return Keep(key, account);
      }

      return new(CheckOutcome.Waiting, "Waiting for you to confirm in your browser…");
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
    {
      return new(CheckOutcome.Waiting, "Cannot reach getsudex.example just now; still trying…");
    }
  }

  /// <summary>
  /// Answers are checked in a fixed order: a key, then pending, then 401 or revoked, then ended.
  /// Anything else reads as Offline.
  /// </summary>
  public async Task<CheckResult> RefreshAsync(string version, CancellationToken cancel = default)
  {
    var account = LicenceAccount.Load();
    if (account is not { SignedIn: true })
      return new(CheckOutcome.SignedOut, "This computer isn’t signed in.");

    // Saved before the request, so the attempt time is recorded even when the service cannot be
    // reached.
    account = account with { LastTried = DateTime.Now };
    account.Save();

    try
    {
      var (status, answer) = await PostAsync("licence/refresh",
        new { refresh = account.Refresh, computer = ThisComputer.Id, version },
        cancel);

      if (answer is { Status: "ok", Licence: { } key })
      {
        var result = Keep(key, account with { LastChecked = DateTime.Now, Latest = answer.Latest,
                                               Download = answer.Download, Notice = null });
        // A key that fails locally comes back without account details; a good one is paired with
        // the described account, marked Licensed.
        return result.Outcome == CheckOutcome.Offline
          ? result
          : result with { Account = Describe(answer) with { State = AccountState.Licensed, Licence = result.Status } };
      }

      if (answer?.Status == "pending")
      {
        // Still weighing something up. The answer carries the line to hold to.
        var asked = Describe(answer);
        (account with
        {
          LastChecked = DateTime.Now,
          Latest = answer.Latest ?? account.Latest,
          Download = answer.Download ?? account.Download,
          Notice = asked.Line,
        }).Save();
        return new(CheckOutcome.NotLicensed, asked.Line, Licence.Current(), asked);
      }

      if (status == 401 || answer?.Status == "revoked")
      {
        // This computer was signed out somewhere else, so the key it holds is
        // removed. The message is the service’s.
        var why = answer?.Reason ?? "This computer was signed out of Quabelio.";
        Licence.Remove();
        // A fresh account keeps the email, notice and update fields but no refresh token.
        new LicenceAccount { Email = account.Email, Notice = why, Latest = account.Latest,
                             Download = account.Download, Offered = account.Offered }.Save();
        return new(CheckOutcome.SignedOut, why, Licence.Current());
      }

      if (answer?.Status == "ended")
      {
        // The service’s reason is kept as the notice.
        var why = answer.Reason ?? "Your Quabelio licence has ended.";
        (account with
        {
          LastChecked = DateTime.Now,
          Latest = answer.Latest ?? account.Latest,
          Download = answer.Download ?? account.Download,
          Notice = why,
        }).Save();
        return new(CheckOutcome.Ended, why, Licence.Current(), Describe(answer));
      }

      // A non-2xx reply, or one this method cannot read, leaves the saved key in place.
      return new(CheckOutcome.Offline,
        answer?.Error ?? $"The licence service answered {status}. Quabelio will try again tomorrow.");
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
    {
      return new(CheckOutcome.Offline, "Cannot reach getsudex.example just now. Quabelio keeps working and tries again tomorrow.");
    }
  }

  /// <summary>
  /// The release request is attempted, but neither its status nor a network failure stops the local
  /// sign-out.
  /// </summary>
  public async Task SignOutAsync(CancellationToken cancel = default)
  {
    var account = LicenceAccount.Load();
    if (account is { SignedIn: true, Refresh: var refresh })
    {
      try
      {
        await this.PostAsync("licence/release", new { refresh }, cancel);
      }
      catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
      {
        // Local sign-out still happens.
      }
    }

    Licence.Remove();
    // Only the update fields and Offered survive; email, refresh token and notice are dropped.
    if (account is { })
      new LicenceAccount
      {
        Latest   = account.Latest,
        Download = account.Download,
        Offered  = account.Offered,
      }.Save();
  }

  /// <summary>
  /// One shape is used for every endpoint's reply; properties a given endpoint does not send stay
  /// null.
  /// </summary>
  record Answer(string? Status, string? Licence, string? Refresh, string? Email,
                string? Reason, string? Latest, string? Download, string? Error)
  {
    public string? Token { get; init; }
    public string? State { get; init; }
    public PlanWire? Plan { get; init; }
    public string? Owner { get; init; }
    public string? Ended { get; init; }
    public AccountComputer[]? Computers { get; init; }
    public int? ComputersAllowed { get; init; }
    public int? TrialDays { get; init; }
    public string? Url { get; init; }
  }

  record Problem(string? Error);

  record Added(bool Emailed);
}
