/*
 * Plain data holder for one fiscal document and its correction, with no logic or validation.
 * ChequeOpen reads the cashier, reason, date and number fields, along with Fpd and AccountingType.
 * InvariantDocument here is text, not the object that ChequeOpen takes.
 */
using System;
using System.Data.SQLite;

namespace Correction.Db
{
	public class ProcessedDocumentInfo
	{
		public string FnFactoryNumber { get; set; }
		public string KktRegNumber { get; set; }
		public int ShiftNumber { get; set; }
		public int DocumentType { get; set; }
		public DateTime DateTime { get; set; }
		public int FdNumber { get; set; }
		public int NumberInShift { get; set; }
		public string Fpd { get; set; }
		public int AccountingType { get; set; }
		public string InvariantDocument { get; set; }
		public int CorrectionReason { get; set; }
		public DateTime CorrectionDocumentDate { get; set; }
		public string CorrectionDocumentNumber { get; set; }
		public string CorrectionCashierName { get; set; }
		public string CorrectionCashierTaxpayerId { get; set; }
		public int ErrorFlags { get; set; }
		public int NeedCorrection { get; set; }
		public int DocumentStatus { get; set; }
		public int CorrectionAttempsCount { get; set; }
		/// <summary>
		/// These three nullable fields stay null until set, which tells a missing value apart from
		/// zero.
		/// </summary>
		public int? CorrectionShiftStateBefore { get; set; }
		public int? CorrectionFdNumberBefore { get; set; }
		public int? CorrectionFdNumber { get; set; }
		public string CorrectionFpd { get; set; }
	}
}
