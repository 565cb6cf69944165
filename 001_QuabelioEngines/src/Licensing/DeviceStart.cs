namespace Quabelio.Engines.Licensing;

/// <summary>
/// The start of a device sign-in: the code to show, the poll handle, where to verify,
/// how often to ask and how long the code lasts.
/// </summary>
public sealed record DeviceStart(string UserCode, string Poll, string VerifyUrl, int Interval, int ExpiresIn);
