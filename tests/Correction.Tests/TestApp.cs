using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Atol.Drivers10.Fptr;
using Correction.Db;
using Correction.Kontur;
using Correction.Ofd;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Correction.Tests
{
    /// <summary>
    /// Runs the program's own start and menu jobs on the test host's documents.db, with the
    /// console read from and written to strings, in a working directory of the test run.
    /// </summary>
    public static class TestApp
    {
        public const string Fn = "9960440300123456";
        public static readonly string WorkDir = Directory.CreateTempSubdirectory("correction-tests").FullName;
        private static readonly Type ProgramType = typeof(Database).Assembly.GetType("Correction.Program");

        /// <summary>The program's start (menu 0) on an emptied documents table.</summary>
        public static void Start()
        {
            Environment.CurrentDirectory = WorkDir;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var database = new Database();
            database.Initialize();
            database.UpdateScript1();
            Sql("DELETE FROM documents");
        }

        /// <summary>Runs one of Program's job methods.</summary>
        public static string Run(string job, string input, params object[] args) =>
            WithConsole(input, () => ProgramType.GetMethod(job, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, args));

        /// <summary>Menu 3 for the operator named, against the stand-in server.</summary>
        public static string Load(string ofd, string input)
        {
            StartServer();
            return WithConsole(input, () => OfdAdapterFactory.Create(ofd).LoadCheques());
        }

        private static string WithConsole(string input, Func<object> job)
        {
            var output = new StringWriter();
            var (stdin, stdout) = (Console.In, Console.Out);
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                (job() as Task)?.GetAwaiter().GetResult();
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        private static WebApplication server;

        /// <summary>The operators' stand-in server with its sample data, on the port of the tests' settings.</summary>
        public static void StartServer()
        {
            if (server != null)
                return;
            server = OfdServer.OfdServer.Create(new[] { "--urls", "http://127.0.0.1:5081" });
            server.StartAsync().GetAwaiter().GetResult();
        }

        /// <summary>A new server knows none of the tokens the old one issued.</summary>
        public static void RestartServer()
        {
            server?.StopAsync().GetAwaiter().GetResult();
            server = null;
            StartServer();
        }

        public static object Sql(string sql, params (string, object)[] parameters)
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(Database).Assembly.Location), "documents.db");
            using var connection = new SQLiteConnection($"Data Source=\"{path}\"; Version=3;");
            connection.Open();
            using var command = new SQLiteCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            return command.ExecuteScalar();
        }

        /// <summary>fd_number:need_correction:error_flags:document_status of every document.</summary>
        public static string Flags() =>
            (string)Sql("SELECT group_concat(r) FROM (SELECT fd_number || ':' || need_correction || ':' || error_flags || ':' || document_status AS r FROM documents ORDER BY fd_number)");

        public static long Number(string sql, params (string, object)[] parameters) =>
            Convert.ToInt64(Sql(sql, parameters));

        /// <summary>
        /// Stores receipts through the Kontur insert: one position of 100.50 for each, paid in cash
        /// (short of the total when underpaid), needing correction when failed.
        /// </summary>
        public static void Seed(params (int fd, int shift, string dateTime, bool failed, bool underpaid)[] receipts)
        {
            var transaction = Database.Instance.StartNewTransaction();
            foreach (var r in receipts)
            {
                var receipt = new ReceiptDto
                {
                    FiscalDriveNumber = Fn, KktRegId = "0001234567012345", ReceiptCode = 3, OperationType = 1,
                    DateTime = r.dateTime, ShiftNumber = r.shift, RequestNumber = r.fd.ToString(),
                    FiscalDocumentNumber = r.fd, FiscalSign = "40000" + r.fd, TaxationType = 2,
                    RetailPlaceAddress = "Москва, ул. Тверская, 1", TotalSum = 10050, CashTotalSum = r.underpaid ? 5000 : 10050,
                    Items = new List<ReceiptItemDto>
                    {
                        new ReceiptItemDto
                        {
                            ItemName = "Кофе", Price = 10050, Quantity = 1, Sum = 10050, PaymentMode = 4, PaymentSubject = 1,
                            AdditionalData = new Dictionary<string, Newtonsoft.Json.Linq.JToken>()
                        }
                    }
                };
                Database.Instance.AddKonturOfdDocument(transaction, receipt, new ProcessedDocumentInfo
                {
                    DocumentStatus = (int)(r.failed ? Status.Error : Status.Success),
                    ErrorFlags = r.failed ? (int)ErrorFlags.UploadToFnsFailed : 0,
                    NeedCorrection = r.failed ? 1 : 0
                });
            }
            Database.Instance.CommitTransaction(transaction);
        }

        /// <summary>Menu 6 for the queue: what it wrote and what the register's journal gained.</summary>
        public static (string output, string printed) Print(int queue)
        {
            var journal = Path.Combine(WorkDir, Fptr.JournalFile);
            var length = File.Exists(journal) ? File.ReadAllText(journal).Length : 0;
            var output = Run("PrintCheques", $"{queue}\ny\n");
            return (output, File.Exists(journal) ? File.ReadAllText(journal).Substring(length) : "");
        }

        /// <summary>Menu 4 by document numbers; returns the new queue's number.</summary>
        public static int Enqueue(int fdFrom, int fdTo)
        {
            Run("EnqueueCheques", $"3\n{fdFrom}\n{fdTo}\ny\n");
            return (int)Number("SELECT MAX(queue_number) FROM documents");
        }
    }
}
