/*
 * Pairs a token string with a name and a readable explanation.
 */
namespace Quabelio.Engines.Bates;

public sealed record StampToken(string Token, string Name, string Explanation);
