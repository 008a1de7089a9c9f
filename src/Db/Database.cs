/*
 * Keeps a local SQLite file of fiscal documents fetched from several OFD services and tracks each
 * document through checking, queueing and correction. Kontur and Platforma OFD documents are
 * inserted in batches inside a caller-held transaction from StartNewTransaction, which must be
 * closed with CommitTransaction. Taxcom documents are inserted one by one and get their check
 * results later through UpdateTaxcomProcessedDocumentInfo. EnqueueCorrectionCheques groups
 * not-queued documents under a new queue number. A worker then moves each one through
 * SetStatusInProgress, then SetStatusCompleted or SetStatusFailed, while GetGeneralStatus and
 * GetQueueStatus count rows per status. Every method except the batch inserts opens and disposes
 * its own pooled connection, so the only shared state is the database file and the static
 * Instance.
 */
using Correction.Helpers;
using Correction.Ofd;
using Correction.PlatformaOfd;
using Correction.Taxcom;
using Correction.Kontur;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Correction.Db
{
    /// <summary>
    /// Документы из фискального накопителя
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Bare file name. The constructor resolves it against the folder of the executing
        /// assembly, so the database sits beside the program rather than in the current working
        /// directory.
        /// </summary>
        private const string dbfile = "documents.db";
        private readonly string fullPathDbFile;
        private readonly string connectionString;

        /// <summary>
        /// База данных
        /// </summary>
        public static Database Instance { get; private set; }

        /// <summary>
        /// Only builds the path and the connection string. No file is opened or created until
        /// Initialize runs.
        /// </summary>
        public Database()
        {
            var appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            fullPathDbFile = Path.Combine(appFolder, dbfile);
            // The path is quoted so folders with spaces or semicolons do not break the connection
            // string. Pooling lets the many short-lived connections opened by the methods below
            // reuse up to ten physical connections.
            connectionString = $"Data Source=\"{fullPathDbFile}\"; Version=3; Pooling=True; Max Pool Size=10;";
        }

        /// <summary>
        /// Создать базу (если еще не создана)
        /// </summary>
        public void Initialize()
        {
            // CreateFile makes an empty database file. Tables come only from the script run below.
            if (!File.Exists(fullPathDbFile))
            {
                SQLiteConnection.CreateFile(fullPathDbFile);
                Console.WriteLine($"Создан файл базы данных: {fullPathDbFile}");
            }
            else
            {
                Console.WriteLine($"Используется файл базы данных: {fullPathDbFile}");
            }

            // The init script runs on every start, whether the file is new or existing, so its
            // statements must tolerate tables that are already there.
            string sql = Resources.ReadEmbeddedResource("Correction.Sql.init.sql");
            ExecuteNonQuery(sql);

            // Instance is published only after the script has succeeded. If the script throws,
            // Instance keeps its previous value.
            Instance = this;
        }

        public void UpdateScript1()
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                string checkSql = "PRAGMA table_info(documents)";
                bool columnExists = false;

                using (var command = new SQLiteCommand(checkSql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string columnName = reader.GetString(1);
                        if (columnName == "kkt_reg_number")
                        {
                            columnExists = true;
                            break;
                        }
                    }
                }

                // Once the column exists, the method stops here, so the backfill below runs only
                // on the call that adds the column.
                if (columnExists)
                    return;

                // NOT NULL with a default lets ALTER TABLE succeed on a table that already has
                // rows, because every existing row gets the default.
                string alterSql = "ALTER TABLE documents ADD COLUMN kkt_reg_number TEXT NOT NULL DEFAULT \"\"";
                using (var command = new SQLiteCommand(alterSql, connection))
                {
                    command.ExecuteNonQuery();
                }

                // The UPDATE has no WHERE clause, so every existing row gets the single
                // registration number from the configuration.
                string updateSql = "UPDATE documents SET kkt_reg_number=@kkt_reg_number";
                using (var command = new SQLiteCommand(updateSql, connection))
                {
                    command.Parameters.AddWithValue("@kkt_reg_number", Config.Instance.KktRegNumber);
                    command.ExecuteNonQuery();
                }
            }
        }

        #region transaction

        /// <summary>
        /// Начать новую транзакцию
        /// </summary>
        public (SQLiteConnection, SQLiteTransaction) StartNewTransaction()
        {
            // The caller owns both the open connection and the transaction. They are released only
            // by CommitTransaction.
            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            var transaction = connection.BeginTransaction();
            return (connection, transaction);
        }

        /// <summary>
        /// Подтвердить изменения в наборе исполенных действий
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        public void CommitTransaction((SQLiteConnection connection, SQLiteTransaction transaction) transaction)
        {
            // Commit comes first, then the transaction is disposed before the connection that
            // carries it.
            transaction.transaction.Commit();
            transaction.transaction.Dispose();
            transaction.connection.Dispose();
        }

        #endregion

        #region server

        /// <summary>
        /// Проверка наличия документа в базе
        /// </summary>
        /// <param name="fpd">ФПД</param>
        /// <returns>true - документ есть</returns>
        public bool CheckDocumentExistsByFpd(string fpd)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Matches the fiscal sign across all fiscal drives, with no serial number in
                    // the filter.
                    cmd.CommandText = "SELECT COUNT(*) FROM documents WHERE fpd = @fpd";
                    cmd.Parameters.AddWithValue("@fpd", fpd);
                    // System.Data.SQLite returns COUNT(*) as a 64-bit integer, hence the cast to
                    // long.
                    return (long)cmd.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Проверка наличия документа в базе
        /// </summary>
        /// <param name="fnSerialNumber">ФН</param>
        /// <param name="documentNumber">ФД</param>
        /// <returns>true - документ есть</returns>
        public bool CheckDocumentExistsByDocumentNumber(string fnSerialNumber, long documentNumber)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // A document number is only meaningful together with its drive, so both
                    // columns are matched.
                    cmd.CommandText = "SELECT COUNT(*) FROM documents WHERE fn_serial_number=@fn_serial_number AND fd_number = @fd_number";
                    cmd.Parameters.AddWithValue("@fn_serial_number", fnSerialNumber);
                    cmd.Parameters.AddWithValue("@fd_number", documentNumber);
                    return (long)cmd.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Проверка наличия записи в базе с/н ФН которого нет в переданном списке
        /// </summary>
        public bool ContainsMismatchedRecords(string[] fnSerialNumbers)
        {
            // An empty list returns false without querying, even if the table holds rows.
            if (fnSerialNumbers.Length == 0)
                return false;

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // For ["A","B"] the text becomes "not in (@fn0,@fn1)". The loop below must
                    // bind exactly the names that FnParameterNames generates. The result is true
                    // as soon as one stored row belongs to a drive outside the list.
                    cmd.CommandText = $"SELECT COUNT(*) FROM documents WHERE fn_serial_number not in ({FnParameterNames(fnSerialNumbers)})";
                    for (int i = 0; i < fnSerialNumbers.Length; i++)
                        cmd.Parameters.AddWithValue($"@fn{i}", fnSerialNumbers[i]);
                    return (long)cmd.ExecuteScalar() > 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Добавить документ фискального накопителя
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <param name="document">Документ</param>
        /// <param name="processedDocumentInfo">Данные обработанного документа из ФН</param>
        public void AddKonturOfdDocument(
            (SQLiteConnection connection, SQLiteTransaction transaction) transaction,
            Kontur.ReceiptDto document,
            ProcessedDocumentInfo processedDocumentInfo
        )
        {
            // The command joins the caller's transaction; the caller must finish the batch with
            // CommitTransaction, which also closes the connection.
            using var cmd = transaction.connection.CreateCommand();
            cmd.Transaction = transaction.transaction;
            // OR IGNORE makes a row that would violate a uniqueness constraint of the table be
            // skipped silently, so re-importing the same documents inside one batch does not abort
            // the transaction.
            cmd.CommandText = @"INSERT OR IGNORE INTO documents 
                (ofd, raw_document, fn_serial_number, kkt_reg_number, document_type, accounting_type, date_time, shift_number,
                fd_number, number_in_shift, fpd, 
                invariant_document, error_flags, need_correction, document_status)
            VALUES 
                (@ofd, @raw_document, @fn_serial_number, @kkt_reg_number, @document_type, @accounting_type, @date_time, @shift_number, 
                @fd_number, @number_in_shift, @fpd, 
                @invariant_document, @error_flags, @need_correction, @document_status)";

            // The raw Kontur DTO and its converted invariant form are both kept as JSON text, in
            // raw_document and invariant_document respectively.
            string rawDocument = JsonConvert.SerializeObject(document);
            InvariantDocument invariantDocument = KonturOfdConverter.ToInvariantDocument(document);
            string invariantDocumentSerialized = JsonConvert.SerializeObject(invariantDocument);
            cmd.Parameters.AddWithValue("@ofd", "KonturOfd");
            cmd.Parameters.AddWithValue("@raw_document", rawDocument);
            cmd.Parameters.AddWithValue("@invariant_document", invariantDocumentSerialized);
            cmd.Parameters.AddWithValue("@fn_serial_number", document.FiscalDriveNumber);
            cmd.Parameters.AddWithValue("@kkt_reg_number", document.KktRegId);
            cmd.Parameters.AddWithValue("@document_type", document.ReceiptCode);
            cmd.Parameters.AddWithValue("@accounting_type", document.OperationType);
            // The Kontur timestamp is parsed and written back through Utils.DateTimeToString, so
            // the column gets the application's own text format. Range filters and
            // ReadProcessedDocumentInfo rely on that format.
            cmd.Parameters.AddWithValue("@date_time", Utils.DateTimeToString(Utils.ParseDateTime(document.DateTime)));
            cmd.Parameters.AddWithValue("@shift_number", document.ShiftNumber);
            cmd.Parameters.AddWithValue("@fd_number", document.FiscalDocumentNumber);
            cmd.Parameters.AddWithValue("@number_in_shift", document.RequestNumber);
            cmd.Parameters.AddWithValue("@fpd", document.FiscalSign);
            cmd.Parameters.AddWithValue("@error_flags", processedDocumentInfo.ErrorFlags);
            cmd.Parameters.AddWithValue("@need_correction", processedDocumentInfo.NeedCorrection);
            cmd.Parameters.AddWithValue("@document_status", processedDocumentInfo.DocumentStatus);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Добавить документ фискального накопителя
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <param name="document">Документ</param>
        /// <param name="processedDocumentInfo">Данные обработанного документа из ФН</param>
        public void AddPlatformaOfdDocument(
            (SQLiteConnection connection, SQLiteTransaction transaction) transaction,
            PlatformaOfd.ReceiptDto document,
            ProcessedDocumentInfo processedDocumentInfo
        )
        {
            // Same flow as the Kontur insert, but with Platforma field names. The command is bound
            // to the caller's connection and transaction, and it is not committed here.
            using var cmd = transaction.connection.CreateCommand();
            cmd.Transaction = transaction.transaction;
            // OR IGNORE again skips rows that would clash with a uniqueness constraint, rather
            // than throwing inside the batch.
            cmd.CommandText = @"INSERT OR IGNORE INTO documents 
                (ofd, raw_document, fn_serial_number, kkt_reg_number, document_type, accounting_type, date_time, shift_number,
                fd_number, number_in_shift, fpd, 
                invariant_document, error_flags, need_correction, document_status)
            VALUES 
                (@ofd, @raw_document, @fn_serial_number, @kkt_reg_number, @document_type, @accounting_type, @date_time, @shift_number, 
                @fd_number, @number_in_shift, @fpd, 
                @invariant_document, @error_flags, @need_correction, @document_status)";

            string rawDocument = JsonConvert.SerializeObject(document);
            InvariantDocument invariantDocument = PlatformaOfdConverter.ToInvariantDocument(document);
            string invariantDocumentSerialized = JsonConvert.SerializeObject(invariantDocument);
            cmd.Parameters.AddWithValue("@ofd", "PlatformaOfd");
            cmd.Parameters.AddWithValue("@raw_document", rawDocument);
            cmd.Parameters.AddWithValue("@invariant_document", invariantDocumentSerialized);
            cmd.Parameters.AddWithValue("@fn_serial_number", document.FnSerialNumber);
            cmd.Parameters.AddWithValue("@kkt_reg_number", document.KktRegId);
            cmd.Parameters.AddWithValue("@document_type", document.ReceiptCode);
            cmd.Parameters.AddWithValue("@accounting_type", document.OperationType);
            // ReceiptDate is written as it arrives, without the parse-and-format step used for
            // Kontur.
            cmd.Parameters.AddWithValue("@date_time", document.ReceiptDate);
            cmd.Parameters.AddWithValue("@shift_number", document.ShiftNumber);
            cmd.Parameters.AddWithValue("@fd_number", document.FiscalDocumentNumber);
            cmd.Parameters.AddWithValue("@number_in_shift", document.NumberInShift);
            cmd.Parameters.AddWithValue("@fpd", document.Fpd);
            cmd.Parameters.AddWithValue("@error_flags", processedDocumentInfo.ErrorFlags);
            cmd.Parameters.AddWithValue("@need_correction", processedDocumentInfo.NeedCorrection);
            cmd.Parameters.AddWithValue("@document_status", processedDocumentInfo.DocumentStatus);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Добавить документ ОФД Такском
        /// </summary>
        /// <param name="shortDocumentInfo">Короткие данные</param>
        /// <param name="documentInfo">Полные данные документа</param>
        public bool AddTaxcomDocument(ShortDocumentInfo shortDocumentInfo, DocumentInfoResponse documentInfo)
        {
            // Unlike the other OFDs, Taxcom rows are written one at a time on their own
            // connection, with no batch transaction.
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // The statement leaves out invariant_document, error_flags, need_correction
                    // and document_status, so those start with the column defaults.
                    // UpdateTaxcomProcessedDocumentInfo fills them once the document has been
                    // checked.
                    cmd.CommandText = @"INSERT INTO documents 
            (ofd, raw_document, fn_serial_number, kkt_reg_number, document_type, accounting_type, date_time, shift_number, fd_number, number_in_shift, fpd)
            VALUES 
                (@ofd, @raw_document, @fn_serial_number, @kkt_reg_number, @document_type, @accounting_type, @date_time, @shift_number, @fd_number, @number_in_shift, @fpd)";
                    // Only the tag collection of the full response is stored as the raw document.
                    string rawDocument = JsonConvert.SerializeObject(documentInfo.Tags);
                    cmd.Parameters.AddWithValue("@ofd", "Taxcom");
                    cmd.Parameters.AddWithValue("@raw_document", rawDocument);
                    cmd.Parameters.AddWithValue("@fn_serial_number", shortDocumentInfo.FnFactoryNumber);
                    // The registration number starts empty and is set later by
                    // UpdateTaxcomProcessedDocumentInfo.
                    cmd.Parameters.AddWithValue("@kkt_reg_number", string.Empty);
                    cmd.Parameters.AddWithValue("@document_type", shortDocumentInfo.DocumentType);
                    cmd.Parameters.AddWithValue("@accounting_type", shortDocumentInfo.AccountingTypeNum);
                    cmd.Parameters.AddWithValue("@date_time", shortDocumentInfo.DateTime);
                    cmd.Parameters.AddWithValue("@shift_number", shortDocumentInfo.ShiftNumber);
                    cmd.Parameters.AddWithValue("@fd_number", shortDocumentInfo.FdNumber);
                    cmd.Parameters.AddWithValue("@number_in_shift", shortDocumentInfo.NumberInShift);
                    cmd.Parameters.AddWithValue("@fpd", shortDocumentInfo.Fpd);
                    // A constraint violation, such as a repeated document, is turned into false so
                    // the caller can skip it. Any other SQLite error still propagates.
                    try
                    {
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == (int)SQLiteErrorCode.Constraint) // ошибка вставки дубля
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Обновить информацию о документе
        /// </summary>
        /// <param name="shortDocumentInfo">Короткие данные</param>
        /// <param name="processedDocumentInfo">Данные обработанного документа из ФН</param>
        public bool UpdateTaxcomProcessedDocumentInfo(ShortDocumentInfo shortDocumentInfo, ProcessedDocumentInfo processedDocumentInfo)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Rows are found by drive serial number plus fiscal sign. If nothing matches,
                    // the method still returns true, because the affected-row count is not
                    // checked.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                kkt_reg_number=@kkt_reg_number,
                error_flags=@error_flags, 
                invariant_document=@invariant_document,
                need_correction=@need_correction,
                document_status=@document_status
            WHERE
                fn_serial_number=@fn_serial_number and fpd=@fpd";
                    cmd.Parameters.AddWithValue("@kkt_reg_number", processedDocumentInfo.KktRegNumber);
                    cmd.Parameters.AddWithValue("@error_flags", processedDocumentInfo.ErrorFlags);
                    cmd.Parameters.AddWithValue("@invariant_document", processedDocumentInfo.InvariantDocument);
                    cmd.Parameters.AddWithValue("@need_correction", processedDocumentInfo.NeedCorrection);
                    cmd.Parameters.AddWithValue("@document_status", processedDocumentInfo.DocumentStatus);
                    cmd.Parameters.AddWithValue("@fn_serial_number", shortDocumentInfo.FnFactoryNumber);
                    cmd.Parameters.AddWithValue("@fpd", shortDocumentInfo.Fpd);
                    // Only constraint violations map to false; other database errors reach the
                    // caller.
                    try
                    {
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                    catch (SQLiteException ex) when (ex.ErrorCode == (int)SQLiteErrorCode.Constraint) // ошибка вставки дубля
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns counts over all documents in a single round trip, each count as its own scalar
        /// subquery.
        /// </summary>
        public DocumentCountDto GetGeneralStatus()
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // A negative document_status means the document has not been classified yet.
                    // The error count covers documents back in the queue after at least one
                    // attempt: SetStatusInProgress raises correction_attemps_count, and
                    // SetStatusFailed resets the status to Queued.
                    cmd.CommandText = @"
        SELECT
            (SELECT COUNT(*) FROM documents) AS total_documents,
            (SELECT COUNT(*) FROM documents WHERE document_status<0) AS unknown_count,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 0 and document_status>=0) AS valid_documents,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status>=0) AS need_correction_count,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status=@document_status_not_queued) AS not_queued_count,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status=@document_status_queued) AS queued_count,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status=@document_status_in_progress) AS correction_in_progress,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status=@document_status_completed) AS correction_completed_count,
            (SELECT COUNT(*) FROM documents WHERE need_correction = 1 and document_status=@document_status_queued and correction_attemps_count>0) AS correction_error_count";
                    // The enum values are bound as integers so the query compares them with the
                    // integer document_status column.
                    cmd.Parameters.AddWithValue("@document_status_not_queued", (int)AppDocumentStatus.NotQueued);
                    cmd.Parameters.AddWithValue("@document_status_queued", (int)AppDocumentStatus.Queued);
                    cmd.Parameters.AddWithValue("@document_status_in_progress", (int)AppDocumentStatus.CorrectionInProgress);
                    cmd.Parameters.AddWithValue("@document_status_completed", (int)AppDocumentStatus.CorrectionCompleted);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new DocumentCountDto()
                            {
                                TotalDocumentsCount = Convert.ToInt32(reader["total_documents"]),
                                UnknownCount = Convert.ToInt32(reader["unknown_count"]),
                                ValidDocumentsCount = Convert.ToInt32(reader["valid_documents"]),
                                NeedCorrectionCount = Convert.ToInt32(reader["need_correction_count"]),
                                NotQueuedCount = Convert.ToInt32(reader["not_queued_count"]),
                                QueuedCount = Convert.ToInt32(reader["queued_count"]),
                                CorrectionInProgressCount = Convert.ToInt32(reader["correction_in_progress"]),
                                CorrectionCompletedCount = Convert.ToInt32(reader["correction_completed_count"]),
                                CorrectionErrorCount = Convert.ToInt32(reader["correction_error_count"]),
                            };

                        }
                        // An aggregate SELECT without FROM yields one row, so this throw is only
                        // reached if the reader returns nothing.
                        throw new InvalidOperationException("No data returned from SQL query.");
                    }
                }
            }
        }

        /// <summary>
        /// Same counts as GetGeneralStatus, but limited to one queue number. UnknownCount,
        /// ValidDocumentsCount, NeedCorrectionCount and NotQueuedCount are not computed and stay 0.
        /// </summary>
        public DocumentCountDto GetQueueStatus(int queueNumber)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // The total counts every row tagged with the queue, whatever its status. The
                    // other columns require need_correction = 1.
                    cmd.CommandText = @"
        SELECT
            (SELECT COUNT(*) FROM documents WHERE queue_number=@queue_number) AS total_documents,
            (SELECT COUNT(*) FROM documents WHERE queue_number=@queue_number AND need_correction = 1 and document_status=@document_status_queued) AS queued_count,
            (SELECT COUNT(*) FROM documents WHERE queue_number=@queue_number AND need_correction = 1 and document_status=@document_status_in_progress) AS correction_in_progress_count,
            (SELECT COUNT(*) FROM documents WHERE queue_number=@queue_number AND need_correction = 1 and document_status=@document_status_in_completed) AS correction_completed_count,
            (SELECT COUNT(*) FROM documents WHERE queue_number=@queue_number AND need_correction = 1 and document_status=@document_status_queued and correction_attemps_count>0) AS correction_error_count";
                    cmd.Parameters.AddWithValue("@queue_number", queueNumber);
                    cmd.Parameters.AddWithValue("@document_status_queued", (int)AppDocumentStatus.Queued);
                    cmd.Parameters.AddWithValue("@document_status_in_progress", (int)AppDocumentStatus.CorrectionInProgress);
                    cmd.Parameters.AddWithValue("@document_status_in_completed", (int)AppDocumentStatus.CorrectionCompleted);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new DocumentCountDto()
                            {
                                TotalDocumentsCount = Convert.ToInt32(reader["total_documents"]),
                                QueuedCount = Convert.ToInt32(reader["queued_count"]),
                                CorrectionInProgressCount = Convert.ToInt32(reader["correction_in_progress_count"]),
                                CorrectionCompletedCount = Convert.ToInt32(reader["correction_completed_count"]),
                                CorrectionErrorCount = Convert.ToInt32(reader["correction_error_count"]),
                            };
                        }
                        // Reached only if the single aggregate row is missing.
                        throw new InvalidOperationException("No data returned from SQL query.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first row found in CorrectionInProgress, or null if there is none. With
        /// several such rows and no ORDER BY, which one comes back is not fixed.
        /// </summary>
        public ProcessedDocumentInfo GetDocumentInProgress()
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"SELECT * FROM documents WHERE document_status=@document_status_in_progress";
                    cmd.Parameters.AddWithValue("@document_status_in_progress", (int)AppDocumentStatus.CorrectionInProgress);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return ReadProcessedDocumentInfo(reader);
                        }
                    }
                    return null;
                }
            }
        }

        public void SetStatusInProgress(string fnSerialNumber, string fpd, int correctionFdNumberBefore, int correctionShiftStateBefore)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // The attempt counter is raised when work starts, not when it fails, so any
                    // document that has been tried carries a count above zero. The FD number and
                    // shift state taken before the attempt are stored with it.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                correction_attemps_count=correction_attemps_count+1,
                document_status=@document_status,
                correction_fd_number_before=@correction_fd_number_before, 
                correction_shift_state_before=@correction_shift_state_before
            WHERE
                fn_serial_number=@fn_serial_number and fpd=@fpd";
                    // The status switch and the counter increment happen in one UPDATE, so they
                    // are never seen apart.
                    cmd.Parameters.AddWithValue("@document_status", (int)AppDocumentStatus.CorrectionInProgress);
                    cmd.Parameters.AddWithValue("@correction_fd_number_before", correctionFdNumberBefore);
                    cmd.Parameters.AddWithValue("@correction_shift_state_before", correctionShiftStateBefore);
                    cmd.Parameters.AddWithValue("@fn_serial_number", fnSerialNumber);
                    cmd.Parameters.AddWithValue("@fpd", fpd);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void SetStatusCompleted(string fnSerialNumber, string fpd, int correctionFdNumber, string correctionFpd)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Records the number and fiscal sign of the correction document produced. The
                    // "before" values saved by SetStatusInProgress are left in place.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                document_status=@document_status,
                correction_fd_number=@correction_fd_number,
                correction_fpd=@correction_fpd
            WHERE
                fn_serial_number=@fn_serial_number and fpd=@fpd";
                    cmd.Parameters.AddWithValue("@document_status", (int)AppDocumentStatus.CorrectionCompleted);
                    cmd.Parameters.AddWithValue("@correction_fd_number", correctionFdNumber);
                    cmd.Parameters.AddWithValue("@correction_fpd", correctionFpd);
                    cmd.Parameters.AddWithValue("@fn_serial_number", fnSerialNumber);
                    cmd.Parameters.AddWithValue("@fpd", fpd);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void SetStatusFailed(string fnSerialNumber, string fpd)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Sends the document back to Queued and clears the saved "before" values.
                    // correction_attemps_count is kept, so GetQueuedDocuments picks the row up
                    // again and the status counts report it as an error.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                document_status=@document_status,
                correction_fd_number_before=NULL, 
                correction_shift_state_before=NULL
            WHERE
                fn_serial_number=@fn_serial_number and fpd=@fpd";
                    cmd.Parameters.AddWithValue("@document_status", (int)AppDocumentStatus.Queued);
                    cmd.Parameters.AddWithValue("@fn_serial_number", fnSerialNumber);
                    cmd.Parameters.AddWithValue("@fpd", fpd);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Maps one documents row into a ProcessedDocumentInfo and is shared by
        /// GetDocumentInProgress and GetQueuedDocuments.
        /// </summary>
        private ProcessedDocumentInfo ReadProcessedDocumentInfo(SQLiteDataReader reader)
        {
            // The correction_* text columns are cast without a NULL check, so they must be filled.
            // EnqueueCorrectionCheques fills them for every row it queues, and a NULL would throw
            // InvalidCastException. A NULL correction_reason becomes -1, and the nullable
            // before/after correction fields become null.
            return new ProcessedDocumentInfo()
            {
                FnFactoryNumber = (string)reader["fn_serial_number"],
                ShiftNumber = Convert.ToInt32(reader["shift_number"]),
                DocumentType = Convert.ToInt32(reader["document_type"]),
                DateTime = Utils.ParseDateTime((string)reader["date_time"]),
                FdNumber = Convert.ToInt32(reader["fd_number"]),
                NumberInShift = Convert.ToInt32(reader["number_in_shift"]),
                Fpd = (string)reader["fpd"],
                AccountingType = Convert.ToInt32(reader["accounting_type"]),
                InvariantDocument = (string)reader["invariant_document"],
                ErrorFlags = Convert.ToInt32(reader["error_flags"]),
                NeedCorrection = Convert.ToInt32(reader["need_correction"]),
                DocumentStatus = Convert.ToInt32(reader["document_status"]),
                CorrectionReason = reader["correction_reason"] == DBNull.Value ? -1 : Convert.ToInt32(reader["correction_reason"]),
                CorrectionDocumentDate = Utils.ParseDateTime((string)reader["correction_document_date"]),
                CorrectionDocumentNumber = (string)reader["correction_document_number"],
                CorrectionCashierName = (string)reader["correction_cashier_name"],
                CorrectionCashierTaxpayerId = (string)reader["correction_cashier_taxpayer_id"],
                CorrectionAttempsCount = Convert.ToInt32(reader["correction_attemps_count"]),
                CorrectionShiftStateBefore = reader["correction_shift_state_before"] == DBNull.Value ? null : Convert.ToInt32(reader["correction_shift_state_before"]),
                CorrectionFdNumberBefore = reader["correction_fd_number_before"] == DBNull.Value ? null : Convert.ToInt32(reader["correction_fd_number_before"]),
                CorrectionFdNumber = reader["correction_fd_number"] == DBNull.Value ? null : Convert.ToInt32(reader["correction_fd_number"]),
                CorrectionFpd = reader["correction_fpd"] == DBNull.Value ? null : (string)reader["correction_fpd"],
            };
        }

        public List<ProcessedDocumentInfo> GetQueuedDocuments(int queueNumber)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Only rows still in Queued are returned, so in-progress and completed
                    // documents of the same queue are skipped. The row order is not fixed.
                    cmd.CommandText = @"SELECT * FROM documents WHERE queue_number = @queue_number and document_status=@document_status_queued";
                    cmd.Parameters.AddWithValue("@document_status_queued", (int)AppDocumentStatus.Queued);
                    cmd.Parameters.AddWithValue("@queue_number", queueNumber);
                    // An empty list, not null, is returned when the queue has nothing left.
                    var list = new List<ProcessedDocumentInfo>();
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(ReadProcessedDocumentInfo(reader));
                        }
                        return list;
                    }
                }
            }
        }

        /// <summary>
        /// Поставить в очередь на исправление
        /// </summary>
        /// <param name="option">Способ задания диапазона чеков</param>
        /// <param name="numberFrom">Номер смены с или ФД с</param>
        /// <param name="numberTo">Номер смены по или ФД по</param>
        /// <param name="dateFrom">Дата с</param>
        /// <param name="dateTo">Дата по</param>
        /// <param name="fnSerialNumber">Номер ФН</param>
        /// <returns>Номер очереди</returns>
        public int EnqueueCorrectionCheques(
            int option,
            int numberFrom,
            int numberTo,
            DateTime dateFrom,
            DateTime dateTo,
            string fnSerialNumber,
            int correctionReason,
            string correctionDocumentNumber,
            string correctionCashierName,
            string correctionCashierTaxpayerId
            )
        {
            // With no queue assigned yet, MAX is NULL, COALESCE turns it into 0, and the first
            // queue is 1. The maximum is read on a separate connection before the update, so the
            // number is unique only while enqueue calls do not overlap.
            int queueNumber = GetMaxQueueNumber() + 1;

            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Picks the range filter. Option 1 uses shift numbers and option 3 uses
                    // document numbers, both inclusive. For example, numberFrom 5 and numberTo 7
                    // with option 1 covers shifts 5, 6 and 7. Any other option throws before the
                    // database is changed.
                    string addCondition = option switch
                    {
                        1 => "AND shift_number >= @shift_number_from AND shift_number <= @shift_number_to",
                        2 => "AND date_time >= @date_from AND date_time <= @date_to",
                        3 => "AND fd_number >= @fd_number_from AND fd_number <= @fd_number_to",
                        _ => throw new InvalidOperationException(),
                    };
                    // Only rows of the given drive that are in NotQueued are taken. Rows already
                    // queued, in progress or completed keep their queue, and rows with an unknown
                    // status are not touched. correction_document_date is copied from each row's
                    // own date_time.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                queue_number=@queue_number,
                document_status=@document_status_queued,
                correction_reason=@correction_reason,                
                correction_document_date=date_time,
                correction_document_number=@correction_document_number,
                correction_cashier_name=@correction_cashier_name,
                correction_cashier_taxpayer_id=@correction_cashier_taxpayer_id
            WHERE
                fn_serial_number=@fn_serial_number 
                AND document_status = @document_status_not_queued " + addCondition;
                    // Only the parameters used by the chosen filter are bound. The unused pair,
                    // numbers or dates, is ignored.
                    cmd.Parameters.AddWithValue("@queue_number", queueNumber);
                    cmd.Parameters.AddWithValue("@document_status_queued", (int)AppDocumentStatus.Queued);
                    cmd.Parameters.AddWithValue("@correction_reason", correctionReason);
                    cmd.Parameters.AddWithValue("@correction_document_number", correctionDocumentNumber);
                    cmd.Parameters.AddWithValue("@correction_cashier_name", correctionCashierName);
                    cmd.Parameters.AddWithValue("@correction_cashier_taxpayer_id", correctionCashierTaxpayerId);
                    cmd.Parameters.AddWithValue("@fn_serial_number", fnSerialNumber);
                    cmd.Parameters.AddWithValue("@document_status_not_queued", (int)AppDocumentStatus.NotQueued);
                    if (option == 1)
                    {
                        cmd.Parameters.AddWithValue("@shift_number_from", numberFrom);
                        cmd.Parameters.AddWithValue("@shift_number_to", numberTo);
                    }
                    else if (option == 2)
                    {
                        // Option 2 compares date_time as text with the bound parameters; every
                        // operator stores it as "yyyy-MM-dd HH:mm:ss", the form the provider
                        // renders DateTime values in.
                        cmd.Parameters.AddWithValue("@date_from", dateFrom);
                        cmd.Parameters.AddWithValue("@date_to", dateTo);
                    }
                    else if (option == 3)
                    {
                        cmd.Parameters.AddWithValue("@fd_number_from", numberFrom);
                        cmd.Parameters.AddWithValue("@fd_number_to", numberTo);
                    }


                    // The number is returned even if no row matched. In that case no row carries
                    // it, so the next call computes the same number again.
                    cmd.ExecuteNonQuery();
                    return queueNumber;
                }
            }
        }

        /// <summary>
        /// Установить информацию - есть ошибки на кассе или нет
        /// </summary>
        /// <param name="fpd">ФПД документа</param>
        /// <param name="errorFlags">Список ошибок</param>
        /// <param name="needCorrection">Требуется выполнить корректировку</param>
        /// <param name="documentStatus">Состояние документа</param>
        public void PlatformaOfdSetDocumentStatus(string fpd, int errorFlags, int needCorrection, int documentStatus)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    // Matches by fiscal sign alone, across every drive and OFD. The status filter
                    // makes this update act only on rows still DocumentStateUnknown, so a document
                    // that already has a status is not overwritten.
                    cmd.CommandText = @"UPDATE 
                documents 
            SET
                error_flags=@error_flags,
                need_correction=@need_correction,
                document_status=@document_status
            WHERE
                fpd=@fpd and document_status=@document_status_unknown";
                    cmd.Parameters.AddWithValue("@error_flags", errorFlags);
                    cmd.Parameters.AddWithValue("@need_correction", needCorrection);
                    cmd.Parameters.AddWithValue("@document_status", documentStatus);
                    // Rows in any other status are left as they are, and the method does not
                    // report how many rows it changed.
                    cmd.Parameters.AddWithValue("@document_status_unknown", (int)AppDocumentStatus.DocumentStateUnknown);
                    cmd.Parameters.AddWithValue("@fpd", fpd);
                    cmd.ExecuteNonQuery();
                }
            }
        }


        #region private

        /// <summary>
        /// Highest queue number assigned so far, or 0 when no row has one.
        /// </summary>
        private int GetMaxQueueNumber()
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"
        SELECT
            COALESCE(MAX(queue_number), 0) AS max_queue_number
        FROM
            documents";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return Convert.ToInt32(reader["max_queue_number"]);
                        }
                        // MAX over a table yields one row even when the table is empty, so this
                        // throw is only a guard.
                        throw new InvalidOperationException("No data returned from SQL query.");
                    }
                }
            }
        }

        /// <summary>
        /// Used for the init script. The whole script text is passed to a single command on a fresh
        /// connection.
        /// </summary>
        private void ExecuteNonQuery(string sql)
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private string FnParameterNames(string[] values)
        {
            return string.Join(",", values.Select((v, i) => $"@fn{i}"));
        }

        #endregion

        /// <summary>
        /// Result of GetGeneralStatus and GetQueueStatus. Counts that a method does not query keep
        /// the default 0.
        /// </summary>
        public class DocumentCountDto
        {
            public int TotalDocumentsCount { get; set; }

            /// <summary>
            /// Rows whose document_status is negative, meaning not yet classified. Filled only by
            /// GetGeneralStatus.
            /// </summary>
            public int UnknownCount { get; set; }

            /// <summary>
            /// Rows with a known status that need no correction.
            /// </summary>
            public int ValidDocumentsCount { get; set; }

            /// <summary>
            /// Rows with a known status that need correction, whatever their queue state.
            /// </summary>
            public int NeedCorrectionCount { get; set; }

            /// <summary>
            /// Rows needing correction that have not been put in any queue yet. Filled only by
            /// GetGeneralStatus.
            /// </summary>
            public int NotQueuedCount { get; set; }

            public int QueuedCount { get; set; }

            public int CorrectionInProgressCount { get; set; }

            public int CorrectionCompletedCount { get; set; }

            /// <summary>
            /// Rows back in Queued after at least one attempt, which SetStatusFailed produces.
            /// </summary>
            public int CorrectionErrorCount { get; set; }
        }
    }

}
