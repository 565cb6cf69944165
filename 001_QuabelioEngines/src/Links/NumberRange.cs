namespace Quabelio.Engines.Links;

/// <summary>
/// A run of files sharing a name pattern and an unbroken number sequence: the shape
/// scanner names give their pocket camera's frames (IMG_0426 through IMG_0504). Every
/// number inside the run is a document the sweep can read even though no file carries
/// its name.
/// </summary>
public sealed record NumberRange(
    string Head,
    long First,
    long Last,
    int Digits,
    string Tail,
    string File)
{
    /// <summary>
    /// Where in the run a number falls, counted from <see cref="First"/>, or null when the
    /// number is not in it. It must carry the run's shape, not merely sit between its ends.
    /// </summary>
    public int? PageOf(string number)
    {
        // Parsing the number alone fixes its head, digits and tail, so a number that is in the run
        // but written another way gives null here.
        var split = LinkTargets.SplitNumber(number);
        if (split is not var (head, value, digits, tail)
         || digits != Digits
         || !string.Equals(head, Head, StringComparison.OrdinalIgnoreCase)
         || !string.Equals(tail, Tail, StringComparison.OrdinalIgnoreCase)
         || value < First || value > Last)
        {
            return null;
        }
        // Pages are counted from 1, so First itself is page 1; IMG_0426 in a run of 0426 to 0504
        // is page 1 and IMG_0430 is page 5.
        return (int)(value - First + 1);
    }
}
