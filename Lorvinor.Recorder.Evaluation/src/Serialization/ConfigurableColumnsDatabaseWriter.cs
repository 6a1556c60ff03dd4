/*
 * Writes LoggerEvents as rows of a database table whose columns are described by
 * ColumnSpecification objects. Open must come first: it connects, retrying once with a password on
 * one specific failure, and creates the table if it is missing. BeginWrite then prepares one
 * transaction and one parameterised INSERT, which Write reuses for every event. Disposing the
 * context that BeginWrite returns commits those rows. Write applies the optional filter, converts
 * each extracted value and counts inserted rows against the licence limit. Dispose closes the
 * connection.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Evaluation.Serialization;

public class ConfigurableColumnsDatabaseWriter : IDisposable
{
    private readonly ILogger<ConfigurableColumnsDatabaseWriter> _logger;
    
    private readonly DbProvider _provider;
    private readonly string _connectionString;
    private readonly string _tableName;

    private readonly ColumnSpecification[] _columns;
    private readonly Func<LoggerEvent, bool>? _filter;
    private readonly IServiceProvider? _serviceProvider;
    private readonly IFormatProvider? _formatProvider;

    /// <summary>
    /// Null until Open succeeds, and null again after Dispose or a failed table creation.
    /// BeginWrite throws while it is null.
    /// </summary>
    private IDbConnection? _connection;

    /// <summary>
    /// Read once at construction. When it is false, Write refuses rows past a fixed count.
    /// </summary>
    private readonly bool _licensed;
    private long _written;
    
    public ConfigurableColumnsDatabaseWriter(DbProvider provider, string connectionString, string tableName, ColumnSpecification[] columns, Func<LoggerEvent, bool>? filter, IServiceProvider? serviceProvider)
    {
        _provider = provider;
        _connectionString = connectionString;
        _tableName = tableName;
        _columns = columns;
        _filter = filter;
        _serviceProvider = serviceProvider;

        _licensed = Licensing.IsComponentLicenced("RECORDER");
        // Falls back to the current culture when there is no service provider or no registered
        // IFormatProvider. It is used only to format values for string columns.
        _formatProvider = _serviceProvider?.GetService<IFormatProvider>() ?? System.Globalization.CultureInfo.CurrentCulture;
        _logger = _serviceProvider?.GetService<ILogger<ConfigurableColumnsDatabaseWriter>>() ?? NullLogger<ConfigurableColumnsDatabaseWriter>.Instance;
    }

    [MemberNotNull(nameof(_connection))]
    public void Open(Func<string>? getPassword)
    {
        // A factory that yields no connection is reported as NotSupportedException.
        var connection = _provider.Factory.CreateConnection();
        if (connection == null)
        {
            throw new NotSupportedException();
        }

        try
        {
            connection.ConnectionString = _connectionString;
            try
            {
                connection.Open();
            }
            catch (DbException e)
            {
                // A second attempt is made only for a DbException with this HResult and only when
                // a password callback was supplied. That attempt appends the password as a Pwd
                // key. Any other DbException is rethrown unchanged.
                if (e.HResult == unchecked((int)0x80004005) && getPassword != null)
                {
                    var password = getPassword();
                    if (password != null)
                    {
                        connection.ConnectionString = connection.ConnectionString + ";Pwd=" + password;
                        connection.Open();
                    }
                }
                else
                {
                    throw;
                }
            }
            _connection = connection;
        }
        catch
        {
            // Disposes the new connection when it was never stored in _connection, so a failed
            // open does not leave it behind.
            if (_connection == null && connection != null)
            {
                connection.Dispose();
            }
            throw;
        }

        // If table creation fails, the connection is closed and cleared before the exception is
        // rethrown, which returns the writer to its unopened state.
        if (!RecorderDatabaseWriter.TableExists(_connection, _tableName))
        {
            _logger.LogInformation("Table {0} not found; creating", _tableName);
            try
            {
                RecorderDatabaseWriter.CreateTable(_connection, _tableName, _columns.Select(c => c.ToSqlColumnSpec(_provider)).ToArray());
            }
            catch
            {
                _connection.Close();
                _connection = null;
                throw;
            }
        }
    }

    public void Dispose()
    {
        if (_connection != null)
        {
            _connection.Close();
            _connection = null;
        }
    }

    public IDbConnection? Connection => _connection;

    public IDisposable BeginWrite()
    {
        if (_connection == null)
        {
            throw new InvalidOperationException();
        }

        var tr = _connection.BeginTransaction();
        IDbCommand? command = null;
        try
        {
            command = _connection.CreateCommand();
            command.Transaction = tr;
            var columnNames = string.Join(",", _columns.Select(c => _provider.QuoteIdentifierIfNecessary(c.Caption)));
            var columnValues = string.Join(",", _columns.Select((c, i) => "@c" + i));
            command.CommandText = $"INSERT INTO {_provider.QuoteIdentifierIfNecessary(_tableName)} ({columnNames}) VALUES({columnValues})";
            command.CommandType = CommandType.Text;
            var paramArray = new IDataParameter[_columns.Length];
            for (var i = 0; i < _columns.Length; i++)
            {
                paramArray[i] = command.CreateParameter();
                paramArray[i].ParameterName = "@c" + i;
                // Each parameter's DbType is fixed here from its column; Write only assigns
                // values.
                paramArray[i].DbType = _columns[i].DataType;
                command.Parameters.Add(paramArray[i]);
            }

            return new WriteContext(tr, command, paramArray);
        }
        catch
        {
            // If preparation fails, the command and the transaction are disposed without a commit.
            command?.Dispose();
            tr.Dispose();
            throw;
        }
    }

    private class WriteContext : IDisposable
    {
        private readonly IDbTransaction _transaction;
        private readonly IDbCommand _command;
        private readonly IDataParameter[] _parameters;

        public WriteContext(IDbTransaction transaction, IDbCommand command, IDataParameter[] parameters)
        {
            _transaction = transaction;
            _command = command;
            _parameters = parameters;
        }

        public IDbTransaction Transaction => _transaction;

        public IDbCommand Command => _command;

        public IDataParameter[] Parameters => _parameters;

        /// <summary>
        /// The command is disposed first, then every row written through this context is committed
        /// as one transaction.
        /// </summary>
        public void Dispose()
        {
            _command.Dispose();
            _transaction.Commit();
            _transaction.Dispose();
        }
    }

    public void Write(IDisposable context, LoggerEvent loggerEvent)
    {
        var writeContext = (WriteContext)context;
        // The event is given the writer's service provider before the filter runs.
        loggerEvent.ServiceProvider = _serviceProvider;
        if (_filter == null || _filter(loggerEvent))
        {
            // Only rows that passed the filter and were inserted are counted. Once _written
            // exceeds 10000 on an unlicensed writer, every further event that passes the filter
            // throws. Events rejected by the filter never reach this check.
            if (!_licensed && _written > 10000)
            {
                throw new NotLicensedException();
            }

            try
            {
                for (var i = 0; i < _columns.Length; i++)
                {
                    var value = _columns[i].Extractor(loggerEvent, _serviceProvider);
                    if (value == null)
                    {
                        value = DBNull.Value;
                    }
                    else if (_columns[i].DataType == DbType.String && value is not string)
                    {
                        if (_columns[i].Format != null && value is IFormattable formattable)
                        {
                            value = formattable.ToString(_columns[i].Format, _formatProvider);
                        }
                        else
                        {
                            value = value.ToString();
                        }
                    }

                    writeContext.Parameters[i].Value = value;
                }

                writeContext.Command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Failures are logged and rethrown. In that case _written is not incremented,
                // because the increment follows a successful insert.
                _logger.LogError(e, "Failed to insert");
                throw;
            }

            _written++;
        }
    }
}
