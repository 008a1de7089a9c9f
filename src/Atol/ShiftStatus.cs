using Correction.Db;

namespace Correction.Atol
{
    /// <summary>
    /// Состояние смены ККТ
    /// </summary>
    public enum ShiftStatus
    {
        Closed = Defs.ShiftStateClosed,
        Open = Defs.ShiftStateOpen,
        Expired = Defs.ShiftStateExpired
    }
}
