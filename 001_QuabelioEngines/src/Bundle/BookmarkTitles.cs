namespace Quabelio.Engines.Bundle;

/// <summary>What each document's bookmark in a bundle is called.</summary>
public enum BookmarkTitles
{
    /// <summary>"Tab 1 — Statement of claim".</summary>
    TabAndTitle,

    /// <summary>"01. Statement of claim".</summary>
    NumberedTitle,

    /// <summary>"Statement of claim".</summary>
    TitleOnly,

    /// <summary>"Statement of claim (page 12)".</summary>
    TitleAndPage,
}
