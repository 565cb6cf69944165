namespace Quabelio.Engines.Email;

/// <summary>
/// The calendar details of a meeting request or appointment delivered as an Outlook message:
/// the subject, the times it runs between, the room, the organiser, the people invited, a fuller
/// description, and what kind and state the item is in.
/// </summary>
public sealed record MeetingDetails
{
    /// <summary>The appointment's subject.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>When it starts, as given.</summary>
    public string Starts { get; init; } = string.Empty;

    /// <summary>When it ends, as given.</summary>
    public string Ends { get; init; } = string.Empty;

    /// <summary>Where it is held.</summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>Who has called it. Empty when it is not recorded.</summary>
    public MeetingPerson Organiser { get; init; } = new(string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>Who it is for.</summary>
    public IReadOnlyList<MeetingPerson> Attendees { get; init; } = Array.Empty<MeetingPerson>();

    /// <summary>The fuller description, carried as plain text. Empty when there is none.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>What kind of calendar item it is.</summary>
    public string Kind { get; init; } = "Calendar item";

    /// <summary>The state the item is in - accepted, declined, a request awaiting a reply, or cancelled.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>How often it repeats, where it does.</summary>
    public string Repeats { get; init; } = string.Empty;
}

/// <summary>A person an appointment is for, named out of its message.</summary>
public sealed record MeetingPerson(string Name, string Address, string Role, string Response)
{
    /// <summary>Who they are - the name if there is one, the address if there is not.</summary>
    public string Shown => Name.Length > 0 && Address.Length > 0 && !string.Equals(Name, Address, StringComparison.OrdinalIgnoreCase)
        ? Name + " <" + Address + ">"
        : Name.Length > 0 ? Name : Address;
}
