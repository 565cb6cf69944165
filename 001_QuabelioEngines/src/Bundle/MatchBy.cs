namespace Quabelio.Engines.Bundle;

/// <summary>What a row of a list is matched to a document by. The desktop lists the choices in this order.</summary>
public enum MatchBy
{
    FileName,
    DocumentId,
    Tab,
    Description,
}
