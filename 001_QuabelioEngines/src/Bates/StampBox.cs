namespace Quabelio.Engines.Bates;

/// <summary>What is painted behind a stamp's text.</summary>
public enum StampBox
{
    /// <summary>Just the text.</summary>
    None,
    /// <summary>A white box, readable over anything but hiding what is under it.</summary>
    White,
    /// <summary>A white box with a thin frame.</summary>
    FramedWhite,
}
