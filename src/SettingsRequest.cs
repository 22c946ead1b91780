namespace TalsaDex
{
    public class SettingsRequest
    {
        public string settingName { get; set; }
        /// <summary>
        /// settingValue is a string whatever the setting's type; callers convert it themselves.
        /// </summary>
        public string settingValue { get; set; }
    }
}
