/*
 * Fills Word merge fields in a WordprocessingDocument. Field codes are gathered from the body,
 * headers and footers, and each one's name is read from its code text. A field is filled by
 * removing the runs around its result run and writing the value into that run. For table data, the
 * first row that holds a "TableStart:title" field is copied once for each dictionary, and each
 * copy is filled with its own values.
 */
using OpenXmlPowerTools;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Security.Cryptography;
namespace EvreTix.Core.Common.PDFEngine
{
    internal static class PDFExtensionMethod
    {
        public static IEnumerable<FieldCode> GetMergeFields(this WordprocessingDocument doc)
        {
            var result = new List<FieldCode>();
            if (doc == null)
            {
                // A null document gives null rather than an empty list, so callers must check for
                // null before they enumerate.
                return null;
            }

            // Collect from main document
            result = doc.MainDocumentPart.RootElement.Descendants<FieldCode>().ToList();


            // Collect from headers
            foreach (var header in doc.MainDocumentPart.HeaderParts)
            {
                result.AddRange(header.RootElement.Descendants<FieldCode>());
            }

            // Collect from footers
            foreach (var footer in doc.MainDocumentPart.FooterParts)
            {
                result.AddRange(footer.RootElement.Descendants<FieldCode>());
            }
            return result;
        }
        public static void ReplaceWithText(this FieldCode field, string replacementText)
        {
            if (field == null) return;

            // The runs are found by position, not by FieldChar type. The code expects this order:
            // begin run, code run, separate run, result run, end run, and sometimes a closing "»"
            // run after the result.
            var currentRun = field.Parent as Run;
            var beginFieldRun = currentRun?.PreviousSibling<Run>();
            var separateFieldRun = currentRun?.NextSibling<Run>();
            var fieldResultRun = separateFieldRun?.NextSibling<Run>();
            var afterResultRun = fieldResultRun?.NextSibling<Run>();
            var nextRun = afterResultRun?.NextSibling<Run>();

            currentRun?.Remove();
            separateFieldRun?.Remove();

            // The field's end run follows the result run, or a separate closing » run.
            (afterResultRun?.InnerText == "»" ? nextRun : afterResultRun)?.Remove();

            if (!string.IsNullOrEmpty(fieldResultRun?.InnerText) && fieldResultRun.InnerText.Contains("«") && fieldResultRun.InnerText.Contains("»"))
            {
                beginFieldRun?.Remove();
            }
            else if (afterResultRun?.InnerText == "»")
            {
                afterResultRun?.Remove();
            }

            // Only the result run's first Text element gets the value, and a null value is written
            // as an empty string. If the result run has no Text, the field leaves no visible text.
            var fieldResultText = fieldResultRun?.GetFirstChild<Text>();
            if (fieldResultText != null)
                fieldResultText.Text = replacementText ?? string.Empty;
        }
        public static string GetMergeFieldTitle(this FieldCode field)
        {
            string? fieldText = field.Text;
            // For " MERGEFIELD Name \* MERGEFORMAT " the first backslash is at 17, so
            // Substring(11, 6) gives " Name ", which trims to "Name".
            var switchIndex = fieldText.IndexOf("\\");
            var endIndex = 0;
            if (switchIndex == -1)
            {
                endIndex = fieldText.Length;
            }
            else
            {
                endIndex = switchIndex;
            }
            // Skips the first 11 characters of the field code, " MERGEFIELD", before the name. A code
            // that ends or has its switch within them, such as " PAGE \* MERGEFORMAT ", is no merge
            // field and gets an empty title. Without a backslash switch the name runs to the end.
            return endIndex < 11 ? string.Empty : fieldText.Substring(11, endIndex - 11).Trim();
        }
        public static void UpdateRowData(this TableRow row, Dictionary<string, string>? parameters)
        {
            if (parameters != null)
            {
                // The list is copied first because ReplaceWithText removes runs from the row while
                // the loop runs.
                foreach (var field in row.Descendants<FieldCode>().ToList())
                {
                    string title = field.GetMergeFieldTitle();
                    if (parameters.ContainsKey(title))
                    {
                        // A key whose value is null leaves its field as it is.
                        parameters.TryGetValue(title, out string? t);
                        if (t != null)
                            field.ReplaceWithText(t);
                    }
                    // The TableStart and TableEnd markers are blanked in every filled row, so no
                    // marker text is left in the output.
                    if (title.StartsWith("TableStart"))
                    {
                        field.ReplaceWithText("");
                    }
                    if (title.StartsWith("TableEnd"))
                    {
                        field.ReplaceWithText("");
                    }
                }
            }
        }
        public static void InsertTableStart(this WordprocessingDocument doc, string title, List<Dictionary<string, string>>? parameters)
        {
            // A null or empty list leaves the template row and its fields unchanged.
            if (parameters == null || parameters.Count() == 0)
                return;

            Body? body = doc.MainDocumentPart.Document.Body;
            bool isInsert = false;
            foreach (Table t in body.Descendants<Table>())
            {
                // Once a row has been expanded, both loops stop, so only the first matching row in
                // the body is repeated.
                if (isInsert) break;
                foreach (TableRow tr in t.Elements<TableRow>())
                {
                    if (isInsert) break;
                    if (tr.Descendants<FieldCode>().ToList().Any(x => x.GetMergeFieldTitle() == $"TableStart:{title}"))
                    {
                        isInsert = true;
                        // With three dictionaries, entries 0 and 1 each fill a fresh copy that
                        // goes straight before the template row, and entry 2 fills the template
                        // row itself. The rows come out in list order.
                        int j = 0;
                        while (j < parameters.Count())
                        {
                            var p = parameters[j];
                            j++;
                            if (j == parameters.Count())
                            {
                                tr.UpdateRowData(p);
                            }
                            else
                            {
                                // The copy is made before the template row is filled, so each copy
                                // still has its merge fields.
                                var clonedRow = (TableRow)tr.CloneNode(true);
                                clonedRow.UpdateRowData(p);
                                tr.InsertBeforeSelf(clonedRow);
                            }
                        }
                    }
                }
            }

        }
        
    }
}
