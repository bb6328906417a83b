using System.Collections.Generic;
using System.Configuration;

namespace TinyTaskbar
{
    internal sealed class UserSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public List<(int ProcessId, int WindowHandle)> SavedButtonInfos
        {
            get { return (List<(int ProcessId, int WindowHandle)>)this["SavedButtonInfos"]; }
            set { this["SavedButtonInfos"] = value; }
        }
    }
}
