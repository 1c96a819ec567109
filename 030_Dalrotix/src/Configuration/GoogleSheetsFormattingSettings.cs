/*
 * Holds styling options for a spreadsheet export. It covers whether the title gets a domain name
 * or date, the colours of the header row and the two row styles, the border colour and font, and
 * whether the header row is bold and frozen.
 */
namespace Dalrotix.Configuration
{
    public class GoogleSheetsFormattingSettings
    {
        public bool AddTitleDomainName { get; set; } = false;
        public  bool AddTitleDate { get; set; } = false;

        /// <summary>
        /// Colours are hex strings in #RRGGBB form, so the defaults give a blue header with black
        /// text.
        /// </summary>
        public string HeaderRowColour { get; set; } = "#1FB6FF";
        public string HeaderFontColour { get; set; } = "#000000";

        public string FirstRowColour { get; set; } = "#FFFFFF";
        public string FirstRowFontColour { get; set; } = "#000000";

        public string SecondRowColour { get; set; } = "#E4F6FF";
        public string SecondRowFontColour { get; set; } = "#000000";

        public string BorderColour { get; set; } = "#545454";
        public string Font { get; set; } = "Arial";

        /// <summary>
        /// The header defaults to bold and frozen, while the title additions above default to off.
        /// </summary>
        public bool BoldHeaderRow { get; set; } = true;
        public bool FreezeHeaderRow { get; set; } = true;
        public bool FreezeFirstColumn { get; set; } = true;
    }
}
