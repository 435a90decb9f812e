/*
 * Holds one autostart entry as mutable fields. SrcText turns its StartSrc source into a fixed
 * display label.
 */
namespace WinFreshPro.Core
{
    public sealed class StartupItem
    {
        public string Name = "";
        public string Command = "";
        public bool Enabled = true;
        public StartSrc Src;
        public string RegPath = "";
        public string ValueName = "";
        public string FilePath = "";

        /// <summary>
        /// Any StartSrc value not listed here falls through to the generic "Diğer" label.
        /// </summary>
        public string SrcText => Src switch
        {
            StartSrc.HkcuRun => "HKCU \\ Run",
            StartSrc.HklmRun => "HKLM \\ Run",
            StartSrc.HklmWowRun => "HKLM32 \\ Run",
            StartSrc.StartupFolder => "Başlangıç Klasörü",
            StartSrc.CommonStartupFolder => "Ortak Başlangıç Klasörü",
            _ => "Diğer"
        };
    }
}
