/*
 * Integer codes for shift state (0 to 2) and document status; the status codes run from 0 to 4,
 * with two negative values outside that range.
 */
namespace Correction.Db
{
	public static class Defs
	{
		public const int ShiftStateClosed = 0;
		public const int ShiftStateOpen = 1;
		public const int ShiftStateExpired = 2;

		public const int DocumentStatusOk = 0;
		public const int DocumentStatusNotQueued = 1;
		public const int DocumentStatusQueued = 2;
		public const int DocumentStatusInProgress = 3;
		public const int DocumentStatusCompleted = 4;
		public const int DocumentStatusUnknown = -99;
		public const int DocumentStatusNotImplemented = -100;
	}
}
