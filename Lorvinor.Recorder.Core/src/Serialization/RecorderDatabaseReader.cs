using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Properties;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// Event reader that can read from a <see cref="DbConnection" />.
/// </summary>
public class RecorderDatabaseReader : IRecorderReader, IDisposable
{
    private readonly DbConnection _connection;

    private readonly string _tableName;

    /// <summary>
    /// Creates a new RecorderDatabaseReader instance.
    /// </summary>
    /// <param name="connection">The connection to read from.</param>
    /// <param name="tableName">The name of the table to read from.</param>
    protected RecorderDatabaseReader(DbConnection connection, string tableName)
    {
        _connection = connection;
        _tableName = tableName;
    }

    /// <summary>
    /// Creates a <see cref="RecorderDatabaseReader" /> from a database provider factory type name and connection string.
    /// </summary>
    /// <param name="dbProviderFactoryTypename">
    /// The full type name of a DbProviderFactory compatible type for the database in question.
    /// </param>
    /// <param name="assemblyName">
    /// The name of the Assembly containing the DbProviderFactory type. Only necessary if that type is not accessible
    /// from the current AppDomain.
    /// </param>
    /// <param name="connectionString">The connection string to use.</param>
    /// <param name="tableName">The name of the table to read from.</param>
    /// <returns>The newly created <see cref="RecorderDatabaseReader" />.</returns>
    /// <exception cref="InvalidOperationException">Is thrown when the DbProviderFactory could not be retrieved.</exception>
    public static RecorderDatabaseReader Create(string dbProviderFactoryTypename, string assemblyName, string connectionString, string tableName)
    {
        var dbProviderFactoryType = Type.GetType(dbProviderFactoryTypename);
        if (dbProviderFactoryType == null)
        {
            dbProviderFactoryType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(asm => asm.GetType(dbProviderFactoryTypename)).FirstOrDefault(t => t != null);
            if (dbProviderFactoryType == null && !string.IsNullOrEmpty(assemblyName))
            {
                var implementingAssembly = System.Reflection.Assembly.Load(assemblyName);
                if (implementingAssembly != null)
                {
                    dbProviderFactoryType = implementingAssembly.GetType(dbProviderFactoryTypename);
                }
            }
        }
        if (dbProviderFactoryType == null)
        {
            throw new InvalidOperationException(string.Format(Resources.UnableToRetrieveDbProviderFactoryFrom, dbProviderFactoryTypename, assemblyName));
        }

        object instance = null;
        try
        {
            instance = dbProviderFactoryType.InvokeMember("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, dbProviderFactoryType, null);
        }
        catch
        {
        }
        if (instance == null)
        {
            throw new InvalidOperationException(string.Format(Resources.UnableToRetrieveDbProviderFactoryFrom, dbProviderFactoryTypename, assemblyName));
        }

        return Create((DbProviderFactory)instance, connectionString, tableName);
    }

    /// <summary>
    /// Creates a <see cref="RecorderDatabaseReader" /> from a <see cref="DbProviderFactory" /> implementation instance
    /// and a connection string.
    /// </summary>
    /// <param name="factory">A factory implementation for the database in question.</param>
    /// <param name="connectionString">The connection string to use.</param>
    /// <param name="tableName">The name of the table to read from.</param>
    /// <returns>The newly created <see cref="RecorderDatabaseReader" />.</returns>
    public static RecorderDatabaseReader Create(DbProviderFactory factory, string connectionString, string tableName)
    {
        var connection = factory.CreateConnection();
        connection.ConnectionString = connectionString;
        return new RecorderDatabaseReader(connection, tableName);
    }

    /// <summary>
    /// The connection to read from.
    /// </summary>
    protected DbConnection Connection => _connection;

    /// <inheritdoc />
    public void Dispose()
    {
        _connection?.Dispose();
    }

    /// <inheritdoc />
    public virtual IEnumerable<LoggerEvent> Read()
    {
        Connection.Open();
        using (var command = Connection.CreateCommand())
        {
            command.CommandText = "SELECT [TimeStamp],[Interface],[Type],[Data] FROM [" + _tableName?.Replace("]", "]]") + "]";
            command.CommandType = System.Data.CommandType.Text;
            using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
            {
                var stringPool = new Dictionary<string, string>();
                while (reader.Read())
                {
                    var timeStamp = Convert.ToDateTime(reader[0]);
                    var interfaceName = Convert.ToString(reader[1]) ?? "";
                    if (stringPool.TryGetValue(interfaceName, out var sPoolVal))
                    {
                        interfaceName = sPoolVal;
                    }
                    else
                    {
                        stringPool.Add(interfaceName, interfaceName);
                    }

                    var type = Convert.ToString(reader[2]);
                    var data = Convert.ToString(reader[3]);
                    if (type is not { Length: >= 1 } || data == null)
                    {
                        continue;
                    }

                    switch (type[0])
                    {
                        // META
                        case 'M':
                            yield return new MetaEvent(timeStamp, interfaceName, (MetaEventType)Enum.Parse(typeof(MetaEventType), data), null);
                            break;
                        // BUSLOAD
                        case 'L':
                            yield return new BusloadEvent(timeStamp, interfaceName, data, null);
                            break;
                        // FRAME
                        case 'T':
                            yield return new FrameEvent(timeStamp, interfaceName, Convert.FromHexString(data), null);
                            break;
                    }
                }
            }
        }

        Connection.Close();
    }
}
