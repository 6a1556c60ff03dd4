using System;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// <see cref="DbProvider"/> implementation for SQLite.
/// </summary>
public class DbProviderSQLite : DbProvider
{
    private static readonly Lazy<DbProviderFactory> SQLiteFactory;

    static DbProviderSQLite()
    {
        SQLiteFactory = new Lazy<DbProviderFactory>(() => (DbProviderFactory)Assembly.Load("Microsoft.Data.Sqlite").GetType("Microsoft.Data.Sqlite.SqliteFactory").GetField("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null));
        // Load the Microsoft.Data.Sqlite assembly to make sure the provider is registered.
        Assembly.Load("Microsoft.Data.Sqlite");
    }

    internal DbProviderSQLite(DbProviderFactory factory) : base(DatabaseProvider.SQLite, factory ?? SQLiteFactory.Value)
    {
    }

    /// <inheritdoc />
    public override string GetSqlTypeName(DbType dataType)
    {
        // https://www.sqlite.org/datatype3.html (Storage Classes and Datatypes)
        switch (dataType)
        {
            case DbType.Currency:
                return "NUMERIC";
            case DbType.Date:
            case DbType.DateTime:
            case DbType.Time:
            case DbType.DateTime2:
            case DbType.DateTimeOffset:
                // https://www.sqlite.org/datatype3.html Section 2.2 "Date and Time Datatype"
                // times are stored in the database as floating point numbers (in Julian day numbers)
                return "NUMERIC";
            case DbType.Decimal:
                return "NUMERIC";
            case DbType.Single:
            case DbType.Double:
                return "REAL";
            case DbType.Boolean:
                // https://www.sqlite.org/datatype3.html Section 2.1 "Boolean Datatype"
                return "NUMERIC";
            case DbType.Byte:
            case DbType.Int16:
            case DbType.Int32:
            case DbType.Int64:
            case DbType.SByte:
            case DbType.UInt16:
            case DbType.UInt32:
            case DbType.UInt64:
                return "INTEGER";
            case DbType.Binary:
            case DbType.Object:
                return "BLOB";
            case DbType.AnsiString:
            case DbType.Guid:
            case DbType.VarNumeric:
            case DbType.AnsiStringFixedLength:
                throw new NotSupportedException();
            case DbType.String:
            case DbType.StringFixedLength:
            case DbType.Xml:
                // https://www.sqlite.org/datatype3.html Section 2.3 "Text Datatype"
                return "TEXT";
            default:
                throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
        }
    }
}
