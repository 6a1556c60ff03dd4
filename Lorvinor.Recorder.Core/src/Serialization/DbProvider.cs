using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// Describes the SQL dialect and the ADO.NET factory of a database provider.
/// </summary>
public abstract class DbProvider
{
    private static readonly Regex PlainIdentifier = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

    protected DbProvider(DatabaseProvider provider, DbProviderFactory factory)
    {
        Provider = provider;
        Factory = factory;
    }

    /// <summary>
    /// The kind of database.
    /// </summary>
    public DatabaseProvider Provider { get; }

    /// <summary>
    /// The ADO.NET factory that creates connections, commands and parameters.
    /// </summary>
    public DbProviderFactory Factory { get; }

    /// <summary>
    /// Returns the name of the SQL column type that stores values of <paramref name="dataType"/>.
    /// </summary>
    public abstract string GetSqlTypeName(DbType dataType);

    /// <summary>
    /// Quotes an identifier unless it is a plain one (letters, digits and underscores).
    /// </summary>
    public virtual string QuoteIdentifierIfNecessary(string identifier)
    {
        return PlainIdentifier.IsMatch(identifier) ? identifier : "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns the provider of an open or closed connection.
    /// </summary>
    public static DbProvider FromConnection(IDbConnection connection)
    {
        var factory = connection is DbConnection dbConnection ? DbProviderFactories.GetFactory(dbConnection) : null;
        if (factory?.GetType().FullName == "Microsoft.Data.Sqlite.SqliteFactory")
            return new DbProviderSQLite(factory);
        throw new NotSupportedException(connection.GetType().FullName);
    }

    /// <summary>
    /// Returns the provider of a kind of database.
    /// </summary>
    public static DbProvider FromProviderType(DatabaseProvider provider)
    {
        return provider switch
        {
            DatabaseProvider.SQLite => new DbProviderSQLite(null!),
            _ => throw new NotSupportedException(provider.ToString()),
        };
    }
}
