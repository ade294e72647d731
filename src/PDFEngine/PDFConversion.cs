namespace EvreTix.Core.Common.PDFEngine
{
    /// <summary>
    /// Defines the <see="PDFConversion" />
    /// </summary>
    public class PDFConversion
    {
        /// <summary>
        /// Gets or sets the DocPath
        /// </summary>
        public string DocPath { get; set; }

        /// <summary>
        /// Gets or sets the Parameters
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the Images
        /// </summary>
        public Dictionary<string, byte[]> Images { get; set; }

        /// <summary>
        /// Gets or sets the TableDatas
        /// </summary>
        public List<TableData> TableDatas { get; set; }

        /// <summary>
        /// Gets or sets the AdditionalCss
        /// </summary>
        public string AdditionalCss { get; set; }
    }
}
