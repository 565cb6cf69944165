namespace Quabelio.Engines.Bates;

/// <summary>What a stamped copy is named after.</summary>
public enum StampedNaming
{
    /// <summary>Its first number and its original name: "ABC000001 Statement of claim.pdf".</summary>
    PerDocumentNumber,
    /// <summary>Its range of numbers: "ABC000001-ABC000012.pdf".</summary>
    NumberRange,
    /// <summary>Its document ID.</summary>
    DocumentId,
    /// <summary>Its original name.</summary>
    Original,
    /// <summary>The number on its first page.</summary>
    FirstNumber,
}
