using System;
using System.ComponentModel;
using System.Data.Common;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.RecorderUI.Properties;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class DatabaseSinkViewModel : SinkViewModel
    {
        private DatabaseProvider _provider;
        private DbConnectionStringBuilder _connectionStringBuilder;

        public DatabaseSinkViewModel(DatabaseSinkConfiguration sink)
            : base(sink)
        {
            var connectionString = sink.ConnectionString;
            if (sink.ProviderTypeName == "Microsoft.Data.Sqlite.SqliteFactory")
                Provider = DatabaseProvider.SQLite;
            else if (sink.ProviderTypeName == "System.Data.SqlServerCe.SqlCeProviderFactory")
                Provider = DatabaseProvider.SqlServerCe;
            else if (sink.ProviderTypeName == "MySql.Data.MySqlClient.MySqlClientFactory")
                Provider = DatabaseProvider.MySql;
            else if (sink.ProviderTypeName == "System.Data.SqlClient.SqlClientFactory")
                Provider = DatabaseProvider.SqlServer;
            if (_connectionStringBuilder != null)
                ConnectionString.ConnectionString = Sink.ConnectionString = connectionString;
        }

        protected DatabaseSinkConfiguration Sink
        {
            get { return (DatabaseSinkConfiguration)base.Sink; }
        }

        public override string Type
        {
            get { return Resources.SinkType_Database; }
        }

        [LocalizedDisplayName("PropName_Sink_DatabaseProvider")]
        [LocalizedDescription("PropDesc_Sink_DatabaseProvider")]
        [TypeConverter(typeof(LocalizedEnumConverter))]
        [ItemsSource(typeof(LocalizedEnumItemsSource<DatabaseProvider>))]
        public DatabaseProvider Provider
        {
            get { return _provider; }
            set
            {
                if (value != _provider)
                {
                    _provider = value;
                    RaisePropertyChanged(() => Provider);

                    switch (value)
                    {
                        case DatabaseProvider.SQLite:
                            {
                                Sink.ProviderTypeName = "Microsoft.Data.Sqlite.SqliteFactory";
                                Sink.ProviderAssemblyName = "Microsoft.Data.Sqlite";
                                break;
                            }
                        case DatabaseProvider.SqlServerCe:
                            {
                                Sink.ProviderTypeName = "System.Data.SqlServerCe.SqlCeProviderFactory";
                                Sink.ProviderAssemblyName = "System.Data.SqlServerCe";
                                break;
                            }
                        case DatabaseProvider.SqlServer:
                            {
                                Sink.ProviderTypeName = "System.Data.SqlClient.SqlClientFactory";
                                Sink.ProviderAssemblyName = "System.Data";
                                break;
                            }
                        case DatabaseProvider.MySql:
                            {
                                Sink.ProviderTypeName = "MySql.Data.MySqlClient.MySqlClientFactory";
                                Sink.ProviderAssemblyName = "MySql.Data";
                                break;
                            }
                        default:
                            throw new ArgumentOutOfRangeException(nameof(value), value, null);
                    }
                    var connectionStringBuilder = new DbConnectionStringBuilder();
                    if (!string.IsNullOrEmpty(Sink.ProviderTypeName))
                    {
                        try
                        {
                            connectionStringBuilder = RecorderDatabaseWriter.GetDbProviderFactory(Sink.ProviderTypeName, Sink.ProviderAssemblyName).CreateConnectionStringBuilder();
                        }
                        catch (Exception)
                        {
                            // Well, we could not create an instance ...we will fail later, but for now a missing sink is OK.
                        }
                    }
                    try
                    {
                        connectionStringBuilder.ConnectionString = Sink.ConnectionString;
                    }
                    catch (ArgumentException)
                    {
                        // A keyword the new provider does not know leaves its builder empty.
                    }
                    _connectionStringBuilder = connectionStringBuilder;
                    Sink.ConnectionString = _connectionStringBuilder?.ConnectionString;
                    RaisePropertyChanged(() => ConnectionString);
                }
            }
        }

        [LocalizedDisplayName("PropName_Sink_ConnectionString")]
        [LocalizedDescription("PropDesc_Sink_ConnectionString")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [ReadOnly(true)]
        public DbConnectionStringBuilder ConnectionString
        {
            get { return _connectionStringBuilder; }
            set
            {
                if (value != this.ConnectionString)
                {
                    _connectionStringBuilder = value;
                    Sink.ConnectionString = value.ToString();
                    RaisePropertyChanged(() => ConnectionString);
                }
            }
        }

        [LocalizedDisplayName("PropName_Sink_TableName")]
        [LocalizedDescription("PropDesc_Sink_TableName")]
        public string TableName
        {
            get { return Sink.TableName; }
            set
            {
                if (value != this.TableName)
                {
                    Sink.TableName = value;
                    RaisePropertyChanged(() => TableName);
                }
            }
        }

        [LocalizedDisplayName("PropName_Sink_FlushPeriod")]
        [LocalizedDescription("PropDesc_Sink_FlushPeriod")]
        public TimeSpan FlushPeriod
        {
            get { return Sink.FlushPeriod; }
            set
            {
                if (value != FlushPeriod)
                {
                    Sink.FlushPeriod = value;
                    RaisePropertyChanged(() => FlushPeriod);
                }
            }
        }
    }
}
