using System.Configuration;

namespace RenmeTix.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RenmeTix")]
        [global::System.Configuration.UserScopedSetting()]
        public string Service_Name
        {
            get
            {
                return ((string)(this["Service_Name"]));
            }
            set
            {
                this["Service_Name"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RenmeTix")]
        [global::System.Configuration.UserScopedSetting()]
        public string Service_Display_Name
        {
            get
            {
                return ((string)(this["Service_Display_Name"]));
            }
            set
            {
                this["Service_Display_Name"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RenmeTix")]
        [global::System.Configuration.UserScopedSetting()]
        public string Service_Description
        {
            get
            {
                return ((string)(this["Service_Description"]));
            }
            set
            {
                this["Service_Description"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("600")]
        [global::System.Configuration.UserScopedSetting()]
        public int IntervalAutoReport
        {
            get
            {
                return ((int)(this["IntervalAutoReport"]));
            }
            set
            {
                this["IntervalAutoReport"] = value;
            }
        }
    }
}
