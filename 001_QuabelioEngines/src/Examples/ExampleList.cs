namespace Quabelio.Engines.Examples;

/// <summary>The example lists that can be written; Documents is the plain list of documents.</summary>
public enum ExampleList
{
    Documents,
    BundleIndex,
    BundleDetails,
    StampIds,
    Placeholders,
    Bookmarks,
}
