/*
 * The program's settings: the tray icon's blink interval in milliseconds and the address of the
 * messages web service, which Informator sets from the registry before any call.
 */
using System.Configuration;

namespace DrameLix.APP.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("500")]
        public int Interwal
        {
            get { return (int)this["Interwal"]; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        [DefaultSettingValue("https://informator.example/Informator/DrameLix.asmx")]
        public string DrameLix_KomunikatorWS_Komunikator
        {
            get { return (string)this["DrameLix_KomunikatorWS_Komunikator"]; }
            set { this["DrameLix_KomunikatorWS_Komunikator"] = value; }
        }
    }
}
