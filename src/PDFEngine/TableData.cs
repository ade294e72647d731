namespace EvreTix.Core.Common.PDFEngine
{
    /// <summary>
    /// Defines the <see="TableData" />
    /// </summary>
    public class TableData
    {

        /// <summary>
        /// Gets or sets the Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the Rows
        /// </summary>
        public List<Dictionary<string, string>> Rows { get; set; }
    }
}
