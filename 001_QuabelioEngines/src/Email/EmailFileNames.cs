namespace Quabelio.Engines.Email;

/// <summary>What each finished email PDF is called.</summary>
public enum EmailFileNames
{
    /// <summary>The name of the email file it came from.</summary>
    ByEmailName,

    /// <summary>"yyyy-MM-dd Sender - Subject", from the message itself.</summary>
    ByDateSenderAndSubject,
}
