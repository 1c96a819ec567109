/*
 * Holds the styling used for spreadsheet exports: hex colour strings for the header, the
 * alternating rows and borders, flags for a bold or frozen header and a frozen first column, a
 * font name, and title options. Every property has a default, so Settings.SetupDefaults can create
 * one as it is when none is stored.
 */
namespace Dalrotix.Configuration
{
    public class GoogleSheetsFormattingSettings
    {
        public string HeaderRowColour { get; set; } = "#1FB6FF";
        public string HeaderFontColour { get; set; } = "#000000";
        public string FirstRowColour { get; set; } = "#FFFFFF";
        public string FirstRowFontColour { get; set; } = "#000000";
        public string SecondRowColour { get; set; } = "#E4F6FF";
        public string SecondRowFontColour { get; set; } = "#000000";
        public string BorderColour { get; set; } = "#545454";
        public bool BoldHeaderRow { get; set; } = true;
        public bool FreezeHeaderRow { get; set; } = true;
        public bool FreezeFirstColumn { get; set; } = true;
        public string Font { get; set; } = "Arial";
        public bool AddTitleDomainName { get; set; } = false;
        public bool AddTitleDate { get; set; } = false;
    }
}
