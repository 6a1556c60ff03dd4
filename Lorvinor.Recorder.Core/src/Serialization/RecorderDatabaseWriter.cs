using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Properties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// An event writer that writes to a <see cref="IDbConnection" />.
/// </summary>
public class RecorderDatabaseWriter : IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<RecorderDatabaseWriter> _logger;

    private readonly IDbConnection _connection;
    private readonly DbProvider _provider;
    private readonly string _tableName;

    private readonly List<LoggerEvent> _events = new List<LoggerEvent>();

    /// <summary>
    /// Creates a new RecorderDatabaseWriter instance.
    /// </summary>
    /// <param name="connection">The connection to write to.</param>
    /// <param name="tableName">The name of the table to write to.</param>
    /// <param name="serviceProvider">A service provider to use for DI services (logging).</param>
    protected RecorderDatabaseWriter(IDbConnection connection, string tableName, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = serviceProvider.GetService<ILogger<RecorderDatabaseWriter>>() ?? new NullLogger<RecorderDatabaseWriter>();
        _connection = connection;
        _provider = DbProvider.FromConnection(connection);
        _tableName = tableName;
    }

    /// <summary>
    /// The connection to write to.
    /// </summary>
    protected IDbConnection Connection => _connection;

    /// <summary>
    /// The table to write to.
    /// </summary>
    protected string TableName => _tableName;

    /// <inheritdoc />
    public void Dispose()
    {
        try
        {
            OnClose();
        }
        finally
        {
            _connection?.Dispose();
        }
    }

    /// <summary>
    /// Returns the <see cref="Type" /> of a <see cref="DbProviderFactory" /> by its <see cref="Type" /> name and <see cref="Assembly" /> name.
    /// </summary>
    /// <param name="dbProviderFactoryTypeName">
    /// The full type name of a DbProviderFactory compatible type for the database in question.
    /// </param>
    /// <param name="assemblyName">
    /// The name of the Assembly containing the DbProviderFactory type. Only necessary if that type is not accessible
    /// from the current AppDomain.
    /// </param>
    /// <returns>The retrieved DbProviderFactory <see cref="Type" />.</returns>
    /// <exception cref="InvalidOperationException">Is thrown when the type could not be retrieved.</exception>
    public static Type GetDbProviderFactoryType(string dbProviderFactoryTypeName, string assemblyName)
    {
        var dbProviderFactoryType = Type.GetType(dbProviderFactoryTypeName);
        if (dbProviderFactoryType == null)
        {
            dbProviderFactoryType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(asm => asm.GetType(dbProviderFactoryTypeName)).FirstOrDefault(t => t != null);
            if (dbProviderFactoryType == null && !string.IsNullOrEmpty(assemblyName))
            {
                var implementingAssembly = System.Reflection.Assembly.Load(assemblyName);
                if (implementingAssembly != null)
                {
                    dbProviderFactoryType = implementingAssembly.GetType(dbProviderFactoryTypeName);
                }
            }
        }

        if (dbProviderFactoryType == null)
        {
            throw new InvalidOperationException(string.Format(Resources.UnableToRetrieveDbProviderFactoryFrom, dbProviderFactoryTypeName, assemblyName));
        }

        return dbProviderFactoryType;
    }

    /// <summary>
    /// Returns a <see cref="DbProviderFactory" /> by its <see cref="Type" /> name and <see cref="Assembly" /> name.
    /// </summary>
    /// <param name="dbProviderFactoryTypeName">
    /// The full type name of a DbProviderFactory compatible type for the database in question.
    /// </param>
    /// <param name="assemblyName">
    /// The name of the Assembly containing the DbProviderFactory type. Only necessary if that type is not accessible
    /// from the current AppDomain.
    /// </param>
    /// <returns>The retrieved DbProviderFactory.</returns>
    /// <exception cref="InvalidOperationException">Is thrown when the type could not be retrieved.</exception>
    public static DbProviderFactory GetDbProviderFactory(string dbProviderFactoryTypeName, string assemblyName)
    {
        var dbProviderFactoryType = GetDbProviderFactoryType(dbProviderFactoryTypeName, assemblyName);

        object instance = null;
        try
        {
            instance = dbProviderFactoryType.InvokeMember("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField | BindingFlags.GetProperty, null, dbProviderFactoryType, null);
        }
        catch
        {
        }
        if (instance == null)
        {
            throw new InvalidOperationException(string.Format(Resources.UnableToRetrieveDbProviderFactoryFrom, dbProviderFactoryTypeName, assemblyName));
        }

        return (DbProviderFactory)instance;
    }

    /// <summary>
    /// Creates a new <see cref="RecorderDatabaseWriter" /> from a database provider factory type name and connection string.
    /// </summary>
    /// <param name="dbProviderFactoryTypeName">
    /// The full type name of a DbProviderFactory compatible type for the database in question.
    /// </param>
    /// <param name="assemblyName">
    /// The name of the Assembly containing the DbProviderFactory type. Only necessary if that type is not accessible
    /// from the current AppDomain.
    /// </param>
    /// <param name="connectionString">The connection string to use.</param>
    /// <param name="tableName">The name of the table to write to.</param>
    /// <param name="serviceProvider">A service provider to use for DI services (logging).</param>
    /// <returns>The newly created <see cref="RecorderDatabaseWriter" />.</returns>
    /// <exception cref="InvalidOperationException">Is thrown when the DbProviderFactory could not be retrieved.</exception>
    public static RecorderDatabaseWriter Create(string dbProviderFactoryTypeName, string assemblyName, string connectionString, string tableName, IServiceProvider serviceProvider)
    {
        return Create(GetDbProviderFactory(dbProviderFactoryTypeName, assemblyName), connectionString, tableName, serviceProvider);
    }

    /// <summary>
    /// Creates a <see cref="RecorderDatabaseWriter" /> from a <see cref="DbProviderFactory" /> implementation instance
    /// and a connection string.
    /// </summary>
    /// <param name="factory">A factory implementation for the database in question.</param>
    /// <param name="connectionString">The connection string to use.</param>
    /// <param name="tableName">The name of the table to write to.</param>
    /// <param name="serviceProvider">A service provider to use for DI services (logging).</param>
    /// <returns>The newly created <see cref="RecorderDatabaseWriter" />.</returns>
    public static RecorderDatabaseWriter Create(DbProviderFactory factory, string connectionString, string tableName, IServiceProvider serviceProvider)
    {
        var connection = factory.CreateConnection();
        if (connection == null)
        {
            throw new NotSupportedException();
        }
        connection.ConnectionString = connectionString;
        return new RecorderDatabaseWriter(connection, tableName, serviceProvider);
    }

    /// <summary>
    /// Writes a single <see cref="LoggerEvent" />.
    /// </summary>
    /// <param name="loggerEvent">The event to write.</param>
    public void Write(LoggerEvent loggerEvent)
    {
        this.Write(new[] { loggerEvent });
    }

    /// <inheritdoc />
    public virtual void OnOpen()
    {
        try
        {
            this._connection.Open();
        }
        catch (DbException exc)
        {
            if (!this.HandleOpenException(exc))
            {
                throw;
            }
        }
        catch (Exception exc)
        {
            this._logger.LogError(exc, "Failed to connect");
            throw;
        }

        // write table if needed
        if (!TableExists())
        {
            CreateTable();
        }
    }

    /// <inheritdoc />
    public virtual void OnClose()
    {
        if (_connection is { State: ConnectionState.Open })
        {
            Flush();
            this._connection.Close();
        }
    }

    /// <inheritdoc />
    public virtual void Flush()
    {
        if (_connection != null && this._events.Any())
        {
            var transaction = this.Connection.BeginTransaction();

            try
            {
                using var command = this.Connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"INSERT INTO {_provider.QuoteIdentifierIfNecessary(_tableName)} \r\n({_provider.QuoteIdentifierIfNecessary("TimeStamp")},{_provider.QuoteIdentifierIfNecessary("Interface")},{_provider.QuoteIdentifierIfNecessary("Type")},{_provider.QuoteIdentifierIfNecessary("Data")})\r\nVALUES(@ts,@i,@t,@d)";
                command.CommandType = CommandType.Text;
                var pTimeStamp = command.CreateParameter();
                pTimeStamp.ParameterName = "@ts";
                pTimeStamp.DbType = DbType.DateTime;
                command.Parameters.Add(pTimeStamp);
                var pInterface = command.CreateParameter();
                pInterface.ParameterName = "@i";
                pInterface.DbType = DbType.String;
                command.Parameters.Add(pInterface);
                var pType = command.CreateParameter();
                pType.ParameterName = "@t";
                pType.DbType = DbType.String;
                command.Parameters.Add(pType);
                var pData = command.CreateParameter();
                pData.ParameterName = "@d";
                pData.DbType = DbType.String;
                command.Parameters.Add(pData);

                foreach (var e in this._events)
                {
                    try
                    {
                        pTimeStamp.Value = e.Timestamp;
                        pInterface.Value = e.Interface;
                        switch (e)
                        {
                            case FrameEvent frameEvent:
                                pType.Value = "T";
                                pData.Value = Convert.ToHexString(frameEvent.RawData);
                                break;
                            case MetaEvent metaEvent:
                                pType.Value = "M";
                                pData.Value = metaEvent.Type.ToString();
                                break;
                            case BusloadEvent busloadEvent:
                                pType.Value = "L";
                                pData.Value = busloadEvent.MeanMaximum;
                                break;
                        }

                        command.ExecuteNonQuery();
                    }
                    catch (DbException exc)
                    {
                        if (!HandleInsertException(e, exc))
                        {
                            _logger.LogError(exc, "Failed to insert");
                            throw;
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.LogError(exc, "Failed to insert");
                        throw;
                    }
                }

                transaction.Commit();
                this._events.Clear();
            }
            catch (Exception exc)
            {
                transaction.Rollback();
                _logger.LogError(exc.Message);
                throw;
            }
        }
    }

    /// <inheritdoc />
    public virtual void Write(IEnumerable<LoggerEvent> loggerEvents)
    {
        this._events.AddRange(loggerEvents);
    }

    /// <summary>
    /// Checks whether the table to write to already exists.
    /// </summary>
    /// <returns><c>true</c> when table exists, <c>false</c> if it doesn't.</returns>
    protected virtual bool TableExists() => TableExists(this.Connection, this._tableName);

    /// <summary>
    /// Checks whether the table to write to already exists.
    /// </summary>
    /// <param name="connection">The IDbConnection on which to check.</param>
    /// <param name="tableName">The name of the table.</param>
    /// <returns><c>true</c> when table exists, <c>false</c> if it doesn't.</returns>
    public static bool TableExists(IDbConnection connection, string tableName)
    {
        var provider = DbProvider.FromConnection(connection);
        var retVal = false;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT * FROM " + provider.QuoteIdentifierIfNecessary(tableName);
            command.CommandType = CommandType.Text;
            try
            {
                using (command.ExecuteReader())
                {
                    retVal = true;
                }
            }
            catch (DbException)
            {
            }
        }

        return retVal;
    }

    /// <summary>
    /// Creates the table that will be written to if it doesn't exist yet.
    /// </summary>
    protected virtual void CreateTable()
    {
        CreateTable(_connection, _tableName, new[] { _provider.QuoteIdentifierIfNecessary("TimeStamp") + " " + _provider.GetSqlTypeName(DbType.DateTime) + " NOT NULL", _provider.QuoteIdentifierIfNecessary("Interface") + " " + _provider.GetSqlTypeName(DbType.String) + "(80)", _provider.QuoteIdentifierIfNecessary("Type") + " " + _provider.GetSqlTypeName(DbType.String) + "(1)", _provider.QuoteIdentifierIfNecessary("Data") + " " + _provider.GetSqlTypeName(DbType.String) + "(512)" });
    }

    /// <summary>
    /// Creates a table in the provided IDbConnection.
    /// </summary>
    /// <param name="connection">The IDbConnection in which to add the new table.</param>
    /// <param name="tableName">The name of the table to add.</param>
    /// <param name="columns">The columns to add as defined by SQL CREATE TABLE syntax.</param>
    public static void CreateTable(IDbConnection connection, string tableName, string[] columns)
    {
        var provider = DbProvider.FromConnection(connection);
        var transaction = connection.BeginTransaction();

        try
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = $"CREATE TABLE {provider.QuoteIdentifierIfNecessary(tableName)} ({string.Join(", ", columns)})";
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch (Exception)
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Can be overriden by inheriting classes to handle exceptions occuring in <see cref="OnOpen" />, e.g. to handle
    /// errors occuring when the database connection could not be opened, or the table doesn't exist.
    /// </summary>
    /// <param name="exc">The origin of the exception.</param>
    /// <returns>
    /// <c>true</c> if the exception was successfully handled and processing should not readily be interrupted,
    /// <c>false</c> if processing reading should be interrupted and the exception should be rethrown.
    /// </returns>
    protected virtual bool HandleOpenException(DbException exc) => false;

    /// <summary>
    /// Can be overriden by inheriting classes to handle exceptions occuring in <see cref="Flush" />, e.g. to handle
    /// errors occuring when the database cannot write because of insufficient space or similar problems.
    /// </summary>
    /// <param name="loggerEvent">The event whose writing caused an exception.</param>
    /// <param name="exc">The origin of the exception.</param>
    /// <returns>
    /// <c>true</c> if the exception was successfully handled and processing should not readily be interrupted,
    /// <c>false</c> if processing writing should be interrupted and the exception should be rethrown.
    /// </returns>
    protected virtual bool HandleInsertException(LoggerEvent loggerEvent, DbException exc) => false;
}
