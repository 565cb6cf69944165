/*
 * Identifies one clash by document order, page and stamp slot.
 */
namespace Quabelio.Engines.Bates;

public sealed record StampClash(int Order, int Page, StampSlot Slot);
