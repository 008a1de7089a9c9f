/*
 * Prints correction receipts on an Atol fiscal register through the Fptr driver. One shared
 * instance holds the driver and a connected flag: EnsureConnected creates the driver, applies
 * settings parsed from Config.Instance.KktConnectionString and opens it, and Dispose closes it.
 * Once connected, a receipt is built by calling ChequeOpen, then ChequeAppendSalesPosition for
 * each item, then ChequeClose. Each step sets driver parameters before the calls that use them.
 * Every driver call goes through ExecuteWithHandling, so a nonzero result becomes an exception,
 * and receipt-building calls cancel the current receipt first.
 */
using System;
using System.Globalization;
using Atol.Drivers10.Fptr;
using Correction.Db;
using Correction.Helpers;
using Correction.Logger;
using Correction.Ofd;

#nullable disable
namespace Correction.Atol
{
	public class AtolCashRegister : IDisposable
	{
		/// <summary>
		/// The private constructor makes this the only instance, so every caller shares one driver
		/// and one connected flag.
		/// </summary>
		public static AtolCashRegister Instance = new AtolCashRegister();
		private bool connected = false;
		private IFptr driver = null;

		private AtolCashRegister()
		{
		}

		/// <summary>
		/// Closes the driver only if it was opened; clearing driver makes the next EnsureConnected
		/// create a fresh Fptr.
		/// </summary>
		public void Dispose()
		{
			if (driver == null)
				return;

			if (connected)
			{
				driver.close();
				connected = false;
			}

			driver = null;
		}

		/// <summary>
		/// Returns false instead of throwing: any failure in ConnectInternal, including a
		/// connection string that fails to parse, is logged, and connected stays false so the next
		/// call tries again.
		/// </summary>
		public bool EnsureConnected()
		{
			if (connected)
				return true;
			try
			{
				ConnectInternal();
				connected = true;
			}
			catch (System.Exception ex)
			{
				Log.Error($"Не удалось подключится к ККТ: {ex.Message}");
				return false;
			}
			Log.Success("ККТ успешно подключена");

			return true;
		}

		private void ConnectInternal()
		{
			if (connected)
				return;

			// A driver left by a failed attempt is reused, so retries create no more of them.
			if (driver == null)
				driver = new Fptr();

			var version = driver.version();

			Log.Info($"Загружен драйвер Атол ДТО {version}");

			driver.setSingleSetting("Model", "500");

			var connStr = Config.Instance.KktConnectionString;

			// Set COM
			if (connStr.StartsWith("COM"))
			{
				Log.Info("Способ подключения: COM");

				var connStrParts = connStr.Split(',');

				// "COM03,9600" gives comPort 3, so ComFile is written back as "COM3"; a string
				// without a comma fails at connStrParts[1].
				var comPort = int.Parse(connStrParts[0].Substring("COM".Length));
				var comBaudRate = int.Parse(connStrParts[1]);

				driver.setSingleSetting("Port", "0");
				driver.setSingleSetting("ComFile", $"COM{comPort}");
				driver.setSingleSetting("BaudRate", comBaudRate.ToString(CultureInfo.InvariantCulture));
			}
			// Set USB
			else if (connStr == "USB")
			{
				Log.Info("Способ подключения: USB");
				driver.setSingleSetting("Port", "1");
			}
			// Set Bluetooth
			else if (connStr.StartsWith("bluetooth://"))
			{
				Log.Info("Способ подключения: Bluetooth");

				var macAddress = connStr.Split('/')[2];

				driver.setSingleSetting("Port", "3");
				driver.setSingleSetting("MACAddress", macAddress);
			}
			// Set TCP
			else if (connStr.Contains(":"))
			{
				Log.Info("Способ подключения: TCP");

				// "host:5555" splits into the host and 5555; an empty or non-numeric port makes
				// int.Parse throw, which EnsureConnected reports as a failed connection.
				var connStrParts = connStr.Split(':');

				var ipAddress = connStrParts[0];
				var ipPort = int.Parse(connStrParts[1]);

				driver.setSingleSetting("Port", "2");
				driver.setSingleSetting("IPAddress", ipAddress);
				driver.setSingleSetting("IPPort", ipPort.ToString(CultureInfo.InvariantCulture));
			}
			else
			{
				throw new System.Exception($"Неизвестный способ подключения: {connStr}");
			}

			driver.applySingleSettings();

			ExecuteWithHandling(() => driver.open());
		}

		/// <summary>
		/// Driver calls report success as 0. On failure the description is read before
		/// cancelReceipt makes another driver call; with throwOnError false the failure returns
		/// false instead of throwing.
		/// </summary>
		private bool ExecuteWithHandling(Func<int> action, bool throwOnError = true, bool resetFiscalPrinter = false)
		{
			var ret = action();

			if (ret == 0)
				return true;

			var errorCode = driver.errorCode();
			var errorMessage = driver.errorDescription();

			if (resetFiscalPrinter)
				driver.cancelReceipt();

			if (throwOnError)
				throw new System.Exception(errorMessage);

			return false;
		}

		/// <summary>
		/// Needs the driver created by a successful EnsureConnected. Each query is preceded by the
		/// setParam that selects what it returns, and its results are read straight after it.
		/// </summary>
		public (int ShiftStatus, int FdNumber, string Fpd) GetCashRegisterStatus()
		{
			driver.setParam(65587, 14u);
			ExecuteWithHandling(() => driver.queryData());
			var shiftStatus = (int)driver.getParamInt(65592);

			driver.setParam(65622, 5u);
			ExecuteWithHandling(() => driver.fnQueryData());
			var fdNumber = (int)driver.getParamInt(65598);
			var fpd = driver.getParamString(65626);

			return (shiftStatus, fdNumber, fpd);
		}

		/// <summary>
		/// Открывает чек коррекции: кассир, тип чека, реквизиты коррекции (1173, 1174), система
		/// налогообложения, место расчетов и ФПД исходного чека (1192)
		/// </summary>
		public void ChequeOpen(ProcessedDocumentInfo document, InvariantDocument invariantDocument)
		{
			SetCashier(document.CorrectionCashierName, document.CorrectionCashierTaxpayerId);

			// 1174 - основание для коррекции: 1178 дата корректируемого расчета, 1179 номер предписания
			driver.setParam(1178, document.CorrectionDocumentDate);
			if (!string.IsNullOrEmpty(document.CorrectionDocumentNumber))
				driver.setParam(1179, document.CorrectionDocumentNumber);
			// utilFormTlv packs the 1178/1179 values into one block, read back as bytes and sent
			// as 1174 below; an empty correction number leaves 1179 out.
			ExecuteWithHandling(() => driver.utilFormTlv());
			var correctionBasis = driver.getParamByteArray(65624);

			// Only Income and IncomeReturn are accepted; any other AccountingType throws here,
			// after the cashier login and before the receipt opens.
			driver.setParam(65545, (uint)AccountingTypeToCorrectionType(document.AccountingType));
			if (Config.Instance.KktIsElectronicMode)
			{
				driver.setParam(65572, true);
				driver.setParam(1008, Config.Instance.KktElectronicAddr);
			}
			driver.setParam(1173, (uint)document.CorrectionReason);
			driver.setParam(1174, correctionBasis);
			if (invariantDocument.TaxationSystem > 0)
				driver.setParam(1055, (uint)invariantDocument.TaxationSystem);
			driver.setParam(1187, invariantDocument.SettlementAddress);
			driver.setParam(1192, document.Fpd);

			ExecuteWithHandling(() => driver.openReceipt(), resetFiscalPrinter: true);
		}

		/// <summary>
		/// Регистрирует позицию; суммы в документе в копейках, в ККТ - в рублях
		/// </summary>
		public void ChequeAppendSalesPosition(InvariantSale sale)
		{
			driver.setParam(65631, sale.ItemName);
			// Example: Price 12350 and Cost 24700 are sent as 123.5 and 247.0; an unknown TaxId
			// throws before registration is called.
			driver.setParam(65632, sale.Price / 100.0);
			driver.setParam(65633, (double)sale.Amount);
			driver.setParam(65634, sale.Cost / 100.0);
			driver.setParam(65569, (uint)TaxIdToTaxType(sale.TaxId));
			driver.setParam(1212, (uint)sale.ItemCategory);
			driver.setParam(1214, (uint)sale.TransferType);
			driver.setParam(2108, (uint)sale.Unit);

			ExecuteWithHandling(() => driver.registration(), resetFiscalPrinter: true);
		}

		/// <summary>
		/// Вносит оплаты (наличные, безналичные, предоплата, кредит, встречное представление) и
		/// закрывает чек
		/// </summary>
		public void ChequeClose(InvariantDocument invariantDocument)
		{
			var payments = new[]
			{
				invariantDocument.CashSum, invariantDocument.NonCashSum, invariantDocument.PrepaymentSum,
				invariantDocument.CreditSum, invariantDocument.ConsiderationSum
			};
			// The payment type code is the array index: cash 0, non-cash 1, prepayment 2, credit
			// 3, consideration 4. Sums of zero or less are skipped, so CashSum 50000 alone gives
			// one AddPayment(0, 500.0); if every sum is zero, closeReceipt is called with no
			// payments.
			for (var paymentId = 0; paymentId < payments.Length; paymentId++)
			{
				if (payments[paymentId] > 0)
					AddPayment(paymentId, payments[paymentId] / 100.0);
			}

			ExecuteWithHandling(() => driver.closeReceipt(), resetFiscalPrinter: true);
		}

		private void AddPayment(int paymentId, double sum)
		{
			driver.setParam(65564, (double)paymentId);
			driver.setParam(65565, sum);

			ExecuteWithHandling(() => driver.payment(), resetFiscalPrinter: true);
		}

		private void SetCashier(string cashierName, string cashierTaxpayerId)
		{
			driver.setParam(1021, cashierName);
			driver.setParam(1203, cashierTaxpayerId);

			ExecuteWithHandling(() => driver.operatorLogin(), resetFiscalPrinter: true);
		}

		private int AccountingTypeToCorrectionType(int accountingType)
		{
			return accountingType switch
			{
				(int)AccountingType.Income => 7,
				(int)AccountingType.IncomeReturn => 8,
				_ => throw new InvalidOperationException($"Unknown accountingType value: {accountingType}")
			};
		}

		/// <summary>
		/// Ставка НДС (1199) 1..6 в тип налога ККТ: 20%, 10%, 20/120, 10/110, 0%, без НДС
		/// </summary>
		private int TaxIdToTaxType(int taxId)
		{
			// Example: taxId 1 (20%) maps to 7 and taxId 3 (20/120) maps to 8; values outside 1..6
			// throw before the position is registered.
			return taxId switch
			{
				1 => 7,
				2 => 2,
				3 => 8,
				4 => 4,
				5 => 5,
				6 => 6,
				_ => throw new InvalidOperationException($"Unknown taxId value: {taxId}")
			};
		}
	}
}
