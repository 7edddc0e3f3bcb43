/*
 * Plain property bag for form layout: splitter distance, sort column and direction, column widths,
 * and window position.
 */
using EzeScan.Connectors.Sdk.Client.Tools;

namespace ImapConnector.Forms
{
    public class SelectEmailsFormSettings
    {
        public int SplitterDistance { get; set; }
        public int SortColumn { get; set; }
        public bool SortAscending { get; set; }
        public int[] ColumnWidths { get; set; }
        public WindowPosition FormPosition { get; set; }
    }
}
