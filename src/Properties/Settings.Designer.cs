using System.Diagnostics;
using System.Configuration;
using System.CodeDom.Compiler;

namespace FixSFCDetailsSvc.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(SettingsBase.Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("1")]
        public int Page {
            get {
                return ((int)(this["Page"]));
            }
            set {
                this["Page"] = value;
            }
        }
        
        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("50")]
        public int Size {
            get {
                return ((int)(this["Size"]));
            }
            set {
                this["Size"] = value;
            }
        }
        
        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("1")]
        public int Num {
            get {
                return ((int)(this["Num"]));
            }
            set {
                this["Num"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public int OsInfoStored
        {
            get
            {
                return ((int)(this["OsInfoStored"]));
            }
            set
            {
                this["OsInfoStored"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("0")]
        public long LastMillis
        {
            get
            {
                return ((long)(this["LastMillis"]));
            }
            set
            {
                this["LastMillis"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string LastMainVersion
        {
            get
            {
                return ((string)(this["LastMainVersion"]));
            }
            set
            {
                this["LastMainVersion"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("")]
        public string LastSvcVersion
        {
            get
            {
                return ((string)(this["LastSvcVersion"]));
            }
            set
            {
                this["LastSvcVersion"] = value;
            }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode()]
        [DefaultSettingValue("True")]
        public bool UpdateRequired {
            get
            {
                return ((bool)(this["UpdateRequired"]));
            }
            set
            {
                this["UpdateRequired"] = value;
            }
        }
    }
}
