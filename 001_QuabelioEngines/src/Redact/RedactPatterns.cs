/*
 * Each member owns one separate bit, so any set of them combines with bitwise OR, and None is the
 * empty set.
 */
namespace Quabelio.Engines.Redact;

[Flags]
public enum RedactPatterns
{
    None = 0,
    EmailAddresses = 1 << 0,
    PhoneNumbers = 1 << 1,
    LongNumbers = 1 << 2,
}
