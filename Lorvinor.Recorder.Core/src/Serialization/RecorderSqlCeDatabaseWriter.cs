/*
 * Specialises the recorder database writer for SQL Server Compact by recovering from open and
 * insert failures that the provider helpers recognise.
 */
using System;
using System.Data;
using System.Data.Common;
using log4net;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization
{
    public class RecorderSqlCeDatabaseWriter : RecorderDatabaseWriter
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RecorderSqlCeDatabaseWriter));

        internal RecorderSqlCeDatabaseWriter(IDbConnection connection, string tableName)
            : base(connection, tableName)
        {
        }

        /// <summary>
        /// An old-format file is upgraded and a missing file is created, and in both cases the
        /// connection is reopened and true is returned. A second Open failure propagates. Any other
        /// exception gives false.
        /// </summary>
        protected override Boolean HandleOpenException(DbException exc)
        {
            if (DbProviderSqlCe.IsInvalidDatabaseFormatException(exc))
            {
                _log.InfoFormat("Updating Database {0}", Connection.ConnectionString);
                DbProviderSqlCe.UpdateDatabase(Connection.ConnectionString);
                Connection.Open();
                return true;
            }
            if (DbProviderSqlCe.IsFileNotFoundException(exc))
            {
                _log.InfoFormat("Creating Database {0}", Connection.ConnectionString);
                DbProviderSqlCe.CreateDatabase(Connection.ConnectionString);
                Connection.Open();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A duplicate key means the event is already stored, so it is only logged at debug level
        /// and reported as handled.
        /// </summary>
        protected override Boolean HandleInsertException(LoggerEvent loggerEvent, DbException exc)
        {
            if (DbProviderSqlCe.IsDuplicateKeyException(exc))
            {
                _log.DebugFormat("AddEntry({0}, {1}): entry already present", loggerEvent.Timestamp, loggerEvent.Interface);
                return true;
            }
            return false;
        }
    }
}
