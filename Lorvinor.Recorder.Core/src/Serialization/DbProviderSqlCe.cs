/*
 * Adapts the generic database provider to SQL Server Compact without a compile-time reference to
 * it. The provider factory and engine types are looked up by name through reflection. The static
 * helpers let the database writer classify a DbException as a bad file format, a missing file or a
 * duplicate key. They also create or upgrade a database file through the engine type that
 * reflection loaded.
 */
using System;
using System.Data;
using System.Reflection;

namespace Lorvinor.Recorder.Core.Serialization
{
    using System.Data.Common;

    public class DbProviderSqlCe : DbProvider
    {
        private const int DB_E_NOTABLE = -2147217865;
        private const int SSCE_M_FILENOTFOUND = 25046;
        private const int SSCE_M_KEYDUPLICATE = 25016;

        /// <summary>
        /// The factory is only loaded on first use, which happens when a caller passes no factory
        /// of its own. It reads the public static Instance field of the provider factory type.
        /// </summary>
        private static readonly Lazy<DbProviderFactory> _factory = new Lazy<DbProviderFactory>(()
            => (DbProviderFactory)Assembly.Load("System.Data.SqlServerCe")
                .GetType("System.Data.SqlServerCe.SqlCeProviderFactory")
                .GetField("Instance", BindingFlags.Public | BindingFlags.Static)
                .GetValue(null));

        private static Type SqlCeInvalidDatabaseFormatException;
        private static Type SqlCeException;
        private static Type SqlCeEngine;
        
        /// <summary>
        /// Resolves the engine and exception types once for all the static helpers.
        /// Assembly.GetType returns null for a name it doesn't find, which is why the exception
        /// checks below test for null first.
        /// </summary>
        static DbProviderSqlCe()
        {
            var asm = Assembly.Load("System.Data.SqlServerCe");
            SqlCeEngine = asm.GetType("System.Data.SqlServerCe.SqlCeEngine");
            SqlCeException = asm.GetType("System.Data.SqlServerCe.SqlCeException");
            SqlCeInvalidDatabaseFormatException = asm.GetType("System.Data.SqlServerCe.SqlCeInvalidDatabaseFormatException");
        }

        /// <summary>
        /// A factory passed in takes precedence over the reflected factory; only null falls back to
        /// the lazy default.
        /// </summary>
        internal DbProviderSqlCe(DbProviderFactory factory) : base(DatabaseProvider.SqlServerCe, factory ?? _factory.Value)
        {
        }

        public override string GetSqlTypeName(DbType dataType)
        {
            // Unsigned and signed CLR types map to the SQL type of the same width, so UInt32
            // becomes int. The listed types throw NotSupportedException, and any other value is
            // reported as out of range.
            switch (dataType)
            {
                case DbType.Binary: return "varbinary";
                case DbType.Boolean: return "bit";
                case DbType.Byte: return "tinyint";
                case DbType.Currency: return "money";
                case DbType.DateTime: return "datetime";
                case DbType.Decimal: return "numeric";
                case DbType.Double: return "float";
                case DbType.Guid: return "uniqueidentifier";
                case DbType.Int16: return "smallint";
                case DbType.Int32: return "int";
                case DbType.Int64: return "bigint";
                case DbType.SByte: return "tinyint";
                case DbType.Single: return "real";
                case DbType.String: return "nvarchar";
                case DbType.StringFixedLength: return "nchar";
                case DbType.UInt16: return "smallint";
                case DbType.UInt32: return "int";
                case DbType.UInt64: return "bigint";
                case DbType.AnsiString:
                case DbType.Date:
                case DbType.Object:
                case DbType.Time:
                case DbType.VarNumeric:
                case DbType.AnsiStringFixedLength:
                case DbType.Xml:
                case DbType.DateTime2:
                case DbType.DateTimeOffset:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException("dataType", dataType, null);
            }
        }

        public static Boolean IsInvalidDatabaseFormatException(DbException exc)
        {
            return SqlCeInvalidDatabaseFormatException != null && 
                SqlCeInvalidDatabaseFormatException.IsInstanceOfType(exc);
        }

        /// <summary>
        /// Opens an engine on the connection string, runs its parameterless Upgrade, and disposes
        /// the engine through IDisposable.
        /// </summary>
        public static void UpdateDatabase(String connectionString)
        {
            using (IDisposable engine = (IDisposable)Activator.CreateInstance(SqlCeEngine, connectionString))
            {
                SqlCeEngine.GetMethod("Upgrade", Type.EmptyTypes).Invoke(engine, null);
            }
        }

        /// <summary>
        /// Matching the exception type alone isn't enough here, so the engine's NativeError
        /// property is read by reflection and compared with the file-not-found code.
        /// </summary>
        public static Boolean IsFileNotFoundException(DbException exc)
        {
            return SqlCeException != null && 
                SqlCeException.IsInstanceOfType(exc) &&
                (Int32)SqlCeException.GetProperty("NativeError").GetValue(exc, null) == SSCE_M_FILENOTFOUND;
		}

		public static void CreateDatabase(String connectionString)
		{
			using (IDisposable engine = (IDisposable)Activator.CreateInstance(SqlCeEngine, connectionString))
			{
				SqlCeEngine.GetMethod("CreateDatabase", Type.EmptyTypes).Invoke(engine, null);
			}
		}

        public static Boolean IsDuplicateKeyException(DbException exc)
        {
            return SqlCeException != null && 
                SqlCeException.IsInstanceOfType(exc) &&
                (Int32)SqlCeException.GetProperty("NativeError").GetValue(exc, null) == SSCE_M_KEYDUPLICATE;
        }
    }
}
