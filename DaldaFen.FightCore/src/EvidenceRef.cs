/*
 * Ties a fight fact to its row, Unix-millisecond timestamp and source label.
 */
namespace DaldaFen.FightCore;

public record EvidenceRef(long Row, long TimestampUnixMs, string Source);
