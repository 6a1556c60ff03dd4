// A database kind offered by the convert panel's export.
using System.Data.Common;
using Lorvinor.Recorder.Core.Serialization;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class DatabaseProviderViewModel(DbProvider provider)
    {
        public DbProvider Provider { get; } = provider;

        /// <summary>Names the provider's list of recent connection strings in the settings (MruConnectionStrings_{Key}).</summary>
        public string Key => Provider.Provider switch
        {
            DatabaseProvider.SqlServerCe => "SqlCe",
            DatabaseProvider.OLEDB => "OleDb",
            DatabaseProvider.ODBC => "Odbc",
            var p => p.ToString(),
        };

        public DbConnectionStringBuilder CreateConnectionStringBuilder() => Provider.Factory.CreateConnectionStringBuilder();
    }
}
