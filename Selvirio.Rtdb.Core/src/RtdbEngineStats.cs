namespace Selvirio.Rtdb.Core;

// Web API projection of the managed TsDatabase core statistics.

public sealed record RtdbEngineStats(int Partitions, int SeqFiles, int SeriesCount, long MemPoints, long MemBytes, int DeleteMarks, long? MaxTimeUs, long? OldestTimeUs, double PointsPerSec, double AvgPointWalBytes, long EstimatedDailyBytes, long VolumeUsedBytes, long TrashBytes, int RetentionDays, long? RemainingDays);
