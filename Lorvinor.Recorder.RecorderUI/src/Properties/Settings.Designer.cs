namespace Lorvinor.Recorder.RecorderUI.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruFilters {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruFilters"]));
            }
            set {
                this["MruFilters"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ActivePanel {
            get {
                return ((string)(this["ActivePanel"]));
            }
            set {
                this["ActivePanel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_SqlCe {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_SqlCe"]));
            }
            set {
                this["MruConnectionStrings_SqlCe"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_SQLite {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_SQLite"]));
            }
            set {
                this["MruConnectionStrings_SQLite"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_MySql {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_MySql"]));
            }
            set {
                this["MruConnectionStrings_MySql"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_SqlServer {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_SqlServer"]));
            }
            set {
                this["MruConnectionStrings_SqlServer"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_OleDb {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_OleDb"]));
            }
            set {
                this["MruConnectionStrings_OleDb"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_Odbc {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_Odbc"]));
            }
            set {
                this["MruConnectionStrings_Odbc"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruConnectionStrings_InfluxDB {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruConnectionStrings_InfluxDB"]));
            }
            set {
                this["MruConnectionStrings_InfluxDB"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruSearches {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruSearches"]));
            }
            set {
                this["MruSearches"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection MruMetaData {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MruMetaData"]));
            }
            set {
                this["MruMetaData"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("HopCount Tags")]
        public string HiddenEventColumns {
            get {
                return ((string)(this["HiddenEventColumns"]));
            }
            set {
                this["HiddenEventColumns"] = value;
            }
        }

    }
}
