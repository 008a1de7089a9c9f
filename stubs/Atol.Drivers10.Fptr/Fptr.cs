// Stand-in for ATOL's DTO10 .NET driver (Atol.Drivers10.Fptr). No register is attached here, so
// this class plays one: it holds only the members the program calls, keeps the register's fiscal
// memory (an open shift, the last document's number and fiscal sign) in a journal file in the
// working directory, and refuses what a register refuses with a non-zero return.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        string version();
        void setSingleSetting(string key, string value);
        int applySingleSettings();
        int open();
        int close();
        int errorCode();
        string errorDescription();
        void setParam(int paramId, uint value);
        void setParam(int paramId, double value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, string value);
        void setParam(int paramId, DateTime value);
        void setParam(int paramId, byte[] value);
        uint getParamInt(int paramId);
        string getParamString(int paramId);
        byte[] getParamByteArray(int paramId);
        int queryData();
        int fnQueryData();
        int operatorLogin();
        int openReceipt();
        int registration();
        int payment();
        int closeReceipt();
        int cancelReceipt();
        int utilFormTlv();
    }

    public class Fptr : IFptr
    {
        public const string JournalFile = "atol-journal.txt";

        private const int DataType = 65587, ShiftState = 65592, FnDataType = 65622, DocumentNumber = 65598,
            FiscalSign = 65626, TagValue = 65624, PositionSum = 65634, PaymentSum = 65565;
        private const uint DataTypeShiftState = 14, FnDataTypeLastDocument = 5, ShiftOpen = 1;

        private readonly Dictionary<int, object> input = new Dictionary<int, object>();
        private readonly Dictionary<int, object> output = new Dictionary<int, object>();
        private Dictionary<int, object> cashier = new Dictionary<int, object>();
        private List<string> receipt;
        private double positionsTotal, paymentsTotal;
        private bool opened;
        private int lastDocumentNumber;
        private string lastFiscalSign = "0";
        private int lastError;
        private string lastErrorDescription = "Ошибок нет";

        /// <summary>
        /// The real driver reports its installed version number; this one always returns the same
        /// fixed text.
        /// </summary>
        public string version() => "10 (stand-in)";

        /// <summary>Connection settings: there is no device to connect to, so they are not kept.</summary>
        public void setSingleSetting(string key, string value)
        {
        }

        public int applySingleSettings() => Ok();

        /// <summary>Reads the last document's number and fiscal sign back from the journal.</summary>
        public int open()
        {
            // No device is contacted, so open succeeds every time, while the real driver's open
            // fails when the register cannot be reached. The number and sign kept are those of the
            // last Receipt line in the journal, or 0 and "0" when there is no journal.
            if (File.Exists(JournalFile))
            {
                foreach (var line in File.ReadLines(JournalFile).Where(l => l.StartsWith("Receipt ")))
                {
                    var parts = line.Split(' ');
                    lastDocumentNumber = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    lastFiscalSign = parts[3];
                }
            }
            opened = true;
            return Ok();
        }

        public int close()
        {
            opened = false;
            return Ok();
        }

        public int errorCode() => lastError;

        public string errorDescription() => lastErrorDescription;

        public void setParam(int paramId, uint value) => input[paramId] = value;
        public void setParam(int paramId, double value) => input[paramId] = value;
        public void setParam(int paramId, bool value) => input[paramId] = value;
        public void setParam(int paramId, string value) => input[paramId] = value;
        public void setParam(int paramId, DateTime value) => input[paramId] = value;
        public void setParam(int paramId, byte[] value) => input[paramId] = value;

        public uint getParamInt(int paramId) => Convert.ToUInt32(output[paramId], CultureInfo.InvariantCulture);
        public string getParamString(int paramId) => Convert.ToString(output[paramId], CultureInfo.InvariantCulture);
        public byte[] getParamByteArray(int paramId) => (byte[])output[paramId];

        public int queryData()
        {
            if (!opened) return Fail(2, "Соединение с ККТ не установлено");
            // Only the shift-state query is answered, and it always reports an open shift. The
            // real driver reads the register and can report a closed or expired shift.
            if (Take(DataType) is uint type && type == DataTypeShiftState)
            {
                output[ShiftState] = ShiftOpen;
                return Ok();
            }
            return Fail(3, "Неподдерживаемый тип запроса");
        }

        public int fnQueryData()
        {
            if (!opened) return Fail(2, "Соединение с ККТ не установлено");
            if (Take(FnDataType) is uint type && type == FnDataTypeLastDocument)
            {
                output[DocumentNumber] = (uint)lastDocumentNumber;
                output[FiscalSign] = lastFiscalSign;
                return Ok();
            }
            return Fail(3, "Неподдерживаемый тип запроса к ФН");
        }

        public int operatorLogin()
        {
            cashier = new Dictionary<int, object>(input);
            input.Clear();
            return Ok();
        }

        public int openReceipt()
        {
            if (!opened) return Fail(2, "Соединение с ККТ не установлено");
            if (receipt != null) return Fail(68, "Чек уже открыт");
            receipt = new List<string> { "  Cashier " + Describe(cashier), "  Receipt " + Describe(input) };
            positionsTotal = paymentsTotal = 0;
            input.Clear();
            return Ok();
        }

        public int registration()
        {
            if (receipt == null) return Fail(67, "Чек не открыт");
            positionsTotal += Convert.ToDouble(input.GetValueOrDefault(PositionSum, 0d), CultureInfo.InvariantCulture);
            receipt.Add("  Position " + Describe(input));
            input.Clear();
            return Ok();
        }

        public int payment()
        {
            if (receipt == null) return Fail(67, "Чек не открыт");
            paymentsTotal += Convert.ToDouble(input.GetValueOrDefault(PaymentSum, 0d), CultureInfo.InvariantCulture);
            receipt.Add("  Payment " + Describe(input));
            input.Clear();
            return Ok();
        }

        /// <summary>Gives the receipt the next document number and a fiscal sign from its content.</summary>
        public int closeReceipt()
        {
            if (receipt == null) return Fail(67, "Чек не открыт");
            if (Math.Round(paymentsTotal, 2) < Math.Round(positionsTotal, 2))
                return Fail(80, $"Сумма оплат {paymentsTotal:0.00} меньше итога чека {positionsTotal:0.00}");

            var number = lastDocumentNumber + 1;
            var body = string.Join(Environment.NewLine, receipt);
            // A real fiscal sign comes from the fiscal drive. Here it is the first four bytes of a
            // SHA-256 hash of the number and the receipt text, read as an unsigned integer.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(number + body));
            var sign = BitConverter.ToUInt32(hash, 0).ToString(CultureInfo.InvariantCulture);
            File.AppendAllText(JournalFile,
                $"Receipt {number} FPD {sign} {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{body}{Environment.NewLine}");

            lastDocumentNumber = number;
            lastFiscalSign = sign;
            receipt = null;
            input.Clear();
            return Ok();
        }

        public int cancelReceipt()
        {
            receipt = null;
            input.Clear();
            return Ok();
        }

        /// <summary>Packs the parameters set so far into TLV records (tag, length, value; little endian).</summary>
        public int utilFormTlv()
        {
            var tlv = new List<byte>();
            foreach (var pair in input.OrderBy(p => p.Key))
            {
                var value = pair.Value switch
                {
                    string s => Encoding.UTF8.GetBytes(s),
                    DateTime d => BitConverter.GetBytes((uint)(d - DateTime.UnixEpoch).TotalSeconds),
                    uint u => BitConverter.GetBytes(u),
                    byte[] b => b,
                    _ => Encoding.UTF8.GetBytes(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)),
                };
                tlv.AddRange(BitConverter.GetBytes((ushort)pair.Key));
                tlv.AddRange(BitConverter.GetBytes((ushort)value.Length));
                tlv.AddRange(value);
            }
            output[TagValue] = tlv.ToArray();
            input.Clear();
            return Ok();
        }

        private object Take(int paramId)
        {
            input.Remove(paramId, out var value);
            input.Clear();
            return value;
        }

        private static string Describe(Dictionary<int, object> parameters) =>
            string.Join("; ", parameters.OrderBy(p => p.Key).Select(p => p.Key + "=" + (p.Value is byte[] b
                ? Convert.ToHexString(b)
                : Convert.ToString(p.Value, CultureInfo.InvariantCulture))));

        private int Ok()
        {
            lastError = 0;
            lastErrorDescription = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string description)
        {
            lastError = code;
            lastErrorDescription = description;
            return -1;
        }
    }
}
