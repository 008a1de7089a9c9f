using System;

namespace Correction.Db
{
    /// <summary>
    /// Состояние документа в базе (documents.document_status)
    /// </summary>
    public enum AppDocumentStatus
    {
        DocumentStateUnknown = Defs.DocumentStatusUnknown,
        NotQueued = Defs.DocumentStatusNotQueued,
        Queued = Defs.DocumentStatusQueued,
        CorrectionInProgress = Defs.DocumentStatusInProgress,
        CorrectionCompleted = Defs.DocumentStatusCompleted
    }

    /// <summary>
    /// Результат проверки документа, записываемый адаптерами ОФД в document_status: документ с
    /// ошибкой становится доступным для постановки в очередь
    /// </summary>
    public enum Status
    {
        Success = Defs.DocumentStatusOk,
        Error = Defs.DocumentStatusNotQueued
    }

    [Flags]
    public enum ErrorFlags
    {
        ErrorUnit2108 = 1,
        UploadToFnsFailed = 2
    }

    /// <summary>
    /// Признак расчета (1054)
    /// </summary>
    public enum AccountingType
    {
        Income = 1,
        IncomeReturn = 2,
        Expenditure = 3,
        ExpenditureReturn = 4
    }

    /// <summary>
    /// Тип коррекции (1173), значения настройки Correction_Reason
    /// </summary>
    public enum CorrectionType
    {
        ByOwnDecision = 0,
        ByOrderOfTaxAuthorities = 1
    }
}
