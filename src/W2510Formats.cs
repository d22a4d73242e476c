/*
 * Imports and exports members, rankings, registration templates and club lists. A member import
 * runs in steps: a table is read from XLSX or CSV (or rows come straight from W-MEMBERS-1 JSON),
 * GuessMapping ties headers to the names in Fields, Map and Plan turn rows into one change per row
 * matched against existing members, and Apply writes only changed non-blank values. XLSX is read
 * and written directly as Open XML zip parts. The club CSV import builds its plan against a
 * private copy of the data and applies it to a fresh copy, with a fingerprint to detect changes
 * made in between.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// W formats for members and rankings: XLSX, CSV and the W-MEMBERS-1 JSON.
    /// </summary>
    internal static class W2510FormatsCore
    {
        /// <summary>
        /// The canonical field order; JSON reading, GuessMapping and Apply walk this list, and
        /// MemberFields must supply every name in it.
        /// </summary>
        internal static readonly string[] Fields = { "Id", "FirstName", "LastName", "BirthDate", "Club", "MemberNumber", "FederationNumber", "StateFederationNumber", "Gender", "Email", "Phone", "Active", "Note" };

        internal static Dictionary<string, string> MemberFields(MemberRecord m)
        {
            // Null text becomes empty and Active becomes "1" or "0", the same encoding imports
            // produce, so Plan can compare values as plain strings.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Id", m.Id ?? "" }, { "FirstName", m.FirstName ?? "" }, { "LastName", m.LastName ?? "" }, { "BirthDate", m.BirthDate ?? "" },
                { "Club", m.Club ?? "" }, { "MemberNumber", m.MemberNumber ?? "" }, { "FederationNumber", m.FederationNumber ?? "" },
                { "StateFederationNumber", m.StateFederationNumber ?? "" }, { "Gender", m.Gender ?? "" }, { "Email", m.Email ?? "" },
                { "Phone", m.Phone ?? "" }, { "Active", m.Active ? "1" : "0" }, { "Note", m.Note ?? "" }
            };
        }

        /// <summary>SHA-256 (hex) of the XML form of the whole data.</summary>
        internal static string Fingerprint(AppData data)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            using (var sha = SHA256.Create())
            {
                // The hash is upper-case hex, unlike W2500SyncCore.Hash; any change that reaches
                // the serialised XML changes it.
                new XmlSerializer(typeof(AppData)).Serialize(writer, data);
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(writer.ToString()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes to a temporary file next to the target, checks it, and only then moves it into
        /// place; the temporary file is removed on failure.
        /// </summary>
        internal static void Atomic(string path, Action<string> write, Action<string> verify)
        {
            // The temporary file sits in the target's own directory, so File.Replace and File.Move
            // stay within one folder.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // If write or verify throws, the target is never touched and finally removes the
                // temporary file.
                write(temp);
                verify(temp);
                // File.Replace swaps in the new file when a target exists, and File.Move is used
                // when there is none yet; after either one the temporary name is gone, so finally
                // has nothing left to delete.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Quotes a CSV cell and defuses values a spreadsheet would run as a formula.</summary>
        internal static string SafeCsv(string value)
        {
            string text = value ?? "";
            // Example: "=SUM(A1)" becomes "'=SUM(A1)"; ReadCsv strips the apostrophe again.
            if (text.Length > 0 && "=+-@\t\r".IndexOf(text[0]) >= 0) text = "'" + text;
            // Only a semicolon, a quote or a line break triggers quoting, and quotes inside are
            // doubled: a;"b" becomes "a;""b""".
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        private static readonly XNamespace Sx = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Rx = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Px = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string OfficeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string SheetType = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        internal static List<string> SheetNames(string path)
        {
            // Returns the names in workbook order.
            using (var zip = ZipFile.OpenRead(path)) return WorkbookSheets(zip).Select(x => x.Key).ToList();
        }

        /// <summary>Reads one sheet: the first non-empty row gives the headers; cells come back as stored (dates as serial numbers).</summary>
        internal static W2510Table ReadXlsx(string path, string sheet)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                // Sheet names compare case-insensitively; when nothing matches, the default pair
                // has a null key.
                var part = WorkbookSheets(zip).FirstOrDefault(x => string.Equals(x.Key, sheet, StringComparison.OrdinalIgnoreCase));
                if (part.Key == null) throw new InvalidDataException(string.Format(CultureInfo.CurrentCulture, W2510FormatsText.T("NoSheet"), sheet));
                XDocument shared = Part(zip, "xl/sharedStrings.xml");
                // A workbook without a shared-string part yields an empty list, so every s-typed
                // cell then reads as empty.
                var strings = shared == null ? new List<string>() : shared.Root.Elements(Sx + "si").Select(CellText).ToList();
                XDocument content = Part(zip, part.Value);
                if (content == null) throw new InvalidDataException(W2510FormatsText.T("XlsxInvalid"));
                var lines = new List<List<string>>();
                foreach (XElement row in content.Descendants(Sx + "row"))
                {
                    var line = new List<string>();
                    foreach (XElement cell in row.Elements(Sx + "c"))
                    {
                        string reference = (string)cell.Attribute("r");
                        // The column index comes from the letters of the cell reference. Example:
                        // AB12 gives A=1, B=2, 1*26+2=28, minus 1 is index 27. A cell without a
                        // reference takes the next position in the row.
                        int column = reference == null ? line.Count : reference.TakeWhile(char.IsLetter).Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1) - 1;
                        while (line.Count <= column) line.Add("");
                        // A cell without a v element reads as empty.
                        string type = (string)cell.Attribute("t"), value = (string)cell.Element(Sx + "v") ?? "";
                        // A shared-string index that is not a number or is out of range gives an
                        // empty cell instead of an error; other cell types keep their raw stored
                        // text.
                        if (type == "s") { int index; value = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < strings.Count ? strings[index] : ""; }
                        else if (type == "inlineStr") value = cell.Element(Sx + "is") == null ? "" : CellText(cell.Element(Sx + "is"));
                        line[column] = value;
                    }
                    // Rows whose cells are all blank are skipped, so the first non-empty row
                    // becomes the header row.
                    if (line.Any(x => x.Trim().Length > 0)) lines.Add(line);
                }
                var table = new W2510Table { Name = part.Key };
                if (lines.Count == 0) return table;
                // Headers are trimmed and trailing empty headers dropped; each data row is then
                // cut or padded with empty strings to the header count, so callers can index any
                // header position.
                table.Headers = lines[0].Select(x => x.Trim()).ToList();
                while (table.Headers.Count > 0 && table.Headers[table.Headers.Count - 1].Length == 0) table.Headers.RemoveAt(table.Headers.Count - 1);
                foreach (var line in lines.Skip(1)) table.Rows.Add(Enumerable.Range(0, table.Headers.Count).Select(i => i < line.Count ? line[i] : "").ToList());
                return table;
            }
        }

        /// <summary>A workbook of inline-string sheets; numbers stay numbers, dates become serial numbers with a date format.</summary>
        internal static void WriteXlsx(string path, List<W2510Sheet> sheets)
        {
            // FileMode.Create overwrites an existing file; this method writes in place rather than
            // through Atomic.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
                var types = new XElement(ct + "Types",
                    new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", SheetType + "sheet.main+xml")),
                    new XElement(ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", SheetType + "styles+xml")));
                var workbookRels = new XElement(Px + "Relationships");
                var list = new XElement(Sx + "sheets");
                // Sheet i gets relationship rId i and part sheet i; the styles part takes the next
                // free id, sheets.Count + 1.
                for (int i = 1; i <= sheets.Count; i++)
                {
                    types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + i + ".xml"), new XAttribute("ContentType", SheetType + "worksheet+xml")));
                    workbookRels.Add(Relation("rId" + i, "worksheet", "worksheets/sheet" + i + ".xml"));
                    list.Add(new XElement(Sx + "sheet", new XAttribute("name", Clean(sheets[i - 1].Name)), new XAttribute("sheetId", i), new XAttribute(Rx + "id", "rId" + i)));
                }
                workbookRels.Add(Relation("rId" + (sheets.Count + 1), "styles", "styles.xml"));
                Write(zip, "[Content_Types].xml", types);
                Write(zip, "_rels/.rels", new XElement(Px + "Relationships", Relation("rId1", "officeDocument", "xl/workbook.xml")));
                Write(zip, "xl/workbook.xml", new XElement(Sx + "workbook", new XAttribute(XNamespace.Xmlns + "r", Rx), list));
                Write(zip, "xl/_rels/workbook.xml.rels", workbookRels);
                // Cell styles: 0 plain, 1 bold header, 2 date, 3 date and time.
                Func<int, int, XElement> xf = (format, font) => new XElement(Sx + "xf", new XAttribute("numFmtId", format), new XAttribute("fontId", font), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", format > 0 ? 1 : 0), new XAttribute("applyFont", font));
                // Font 0 is regular and font 1 is bold, matching the fontId values passed to xf.
                Func<bool, XElement> fontOf = bold => new XElement(Sx + "font", bold ? new XElement(Sx + "b") : null, new XElement(Sx + "sz", new XAttribute("val", 11)), new XElement(Sx + "name", new XAttribute("val", "Calibri")));
                // SheetRow refers to the cellXfs entries by position, so their order must stay as
                // it is.
                Write(zip, "xl/styles.xml", new XElement(Sx + "styleSheet",
                    new XElement(Sx + "fonts", new XAttribute("count", 2), fontOf(false), fontOf(true)),
                    new XElement(Sx + "fills", new XAttribute("count", 2), new XElement(Sx + "fill", new XElement(Sx + "patternFill", new XAttribute("patternType", "none"))), new XElement(Sx + "fill", new XElement(Sx + "patternFill", new XAttribute("patternType", "gray125")))),
                    new XElement(Sx + "borders", new XAttribute("count", 1), new XElement(Sx + "border", new XElement(Sx + "left"), new XElement(Sx + "right"), new XElement(Sx + "top"), new XElement(Sx + "bottom"), new XElement(Sx + "diagonal"))),
                    new XElement(Sx + "cellStyleXfs", new XAttribute("count", 1), new XElement(Sx + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                    new XElement(Sx + "cellXfs", new XAttribute("count", 4), xf(0, 0), xf(0, 1), xf(14, 0), xf(22, 0)),
                    new XElement(Sx + "cellStyles", new XAttribute("count", 1), new XElement(Sx + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))));
                for (int i = 0; i < sheets.Count; i++)
                {
                    var sheet = sheets[i];
                    // The headers fill row 1, and data rows follow from row 2.
                    var data = new XElement(Sx + "sheetData", SheetRow(1, sheet.Headers.Cast<object>().ToArray(), true));
                    for (int r = 0; r < sheet.Rows.Count; r++) data.Add(SheetRow(r + 2, sheet.Rows[r], false));
                    var cols = new XElement(Sx + "cols");
                    // Column widths are optional, and Widths may be shorter or longer than the
                    // header list.
                    for (int c = 0; sheet.Widths != null && c < sheet.Widths.Length; c++) cols.Add(new XElement(Sx + "col", new XAttribute("min", c + 1), new XAttribute("max", c + 1), new XAttribute("width", sheet.Widths[c].ToString(CultureInfo.InvariantCulture)), new XAttribute("customWidth", 1)));
                    // The cols element is written only when it has entries, and it comes before
                    // sheetData as the worksheet schema orders them.
                    Write(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", new XElement(Sx + "worksheet", cols.HasElements ? cols : null, data));
                }
            }
        }

        private static XElement SheetRow(int number, object[] values, bool header)
        {
            var row = new XElement(Sx + "row", new XAttribute("r", number));
            for (int c = 0; c < values.Length; c++)
            {
                object value = values[c];
                // A null value leaves the cell out entirely, which leaves a gap at that column.
                if (value == null) continue;
                string name = "";
                // Column letters in bijective base 26: index 0 gives A; index 27 gives n=28, where
                // (28-1)%26=1 gives B, then n=1 gives A, so the result is AB.
                for (int n = c + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
                var cell = new XElement(Sx + "c", new XAttribute("r", name + number));
                if (value is DateTime)
                {
                    DateTime date = (DateTime)value;
                    // A value at midnight gets the date-only style 2, any other value style 3; the
                    // OLE automation serial is written in round-trip form.
                    cell.Add(new XAttribute("s", date.TimeOfDay == TimeSpan.Zero ? 2 : 3), new XElement(Sx + "v", date.ToOADate().ToString("R", CultureInfo.InvariantCulture)));
                }
                else if (value is int || value is long || value is decimal || value is double || value is float)
                    cell.Add(new XElement(Sx + "v", Convert.ToString(value, CultureInfo.InvariantCulture)));
                else
                {
                    // Every other type, including bool, is written as an inline string.
                    string text = Clean(Convert.ToString(value, CultureInfo.InvariantCulture));
                    var t = new XElement(Sx + "t", text);
                    // Marks the text so that its leading or trailing spaces and its line breaks
                    // are kept.
                    if (text.Trim().Length != text.Length || text.Contains("\n")) t.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
                    cell.Add(new XAttribute("t", "inlineStr"), new XElement(Sx + "is", t));
                }
                // Header cells are strings, so the bold style is the only s attribute they get.
                if (header) cell.Add(new XAttribute("s", 1));
                row.Add(cell);
            }
            return row;
        }

        /// <summary>
        /// Drops characters XML cannot hold, such as most control characters, which would otherwise
        /// make saving the part throw.
        /// </summary>
        private static string Clean(string text) { return new string((text ?? "").Where(System.Xml.XmlConvert.IsXmlChar).ToArray()); }

        private static XElement Relation(string id, string type, string target)
        {
            return new XElement(Px + "Relationship", new XAttribute("Id", id), new XAttribute("Type", OfficeRel + type), new XAttribute("Target", target));
        }

        private static void Write(ZipArchive zip, string name, XElement root)
        {
            // Each part is saved as a standalone UTF-8 XML document in its own zip entry.
            using (Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
        }

        private static XDocument Part(ZipArchive zip, string name)
        {
            // Falls back to a case-insensitive match that also accepts backslash separators;
            // returns null when the part is absent.
            ZipArchiveEntry entry = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(x => string.Equals(x.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            using (Stream stream = entry.Open()) return XDocument.Load(stream);
        }

        /// <summary>Sheet name and part path of each sheet, in workbook order.</summary>
        private static List<KeyValuePair<string, string>> WorkbookSheets(ZipArchive zip)
        {
            XDocument workbook = Part(zip, "xl/workbook.xml"), rels = Part(zip, "xl/_rels/workbook.xml.rels");
            if (workbook == null || rels == null) throw new InvalidDataException(W2510FormatsText.T("XlsxInvalid"));
            // Maps relationship id to target path; missing attributes become empty strings.
            var targets = rels.Root.Elements(Px + "Relationship").ToDictionary(x => (string)x.Attribute("Id") ?? "", x => (string)x.Attribute("Target") ?? "");
            var result = new List<KeyValuePair<string, string>>();
            foreach (XElement sheet in workbook.Descendants(Sx + "sheet"))
            {
                string target;
                // Sheets whose relationship id has no target are left out.
                if (!targets.TryGetValue((string)sheet.Attribute(Rx + "id") ?? "", out target)) continue;
                // Absolute targets drop the leading slash, and relative ones are taken relative to
                // the xl folder. Example: worksheets/sheet1.xml becomes xl/worksheets/sheet1.xml.
                result.Add(new KeyValuePair<string, string>((string)sheet.Attribute("name") ?? "", target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : "xl/" + target));
            }
            return result;
        }

        private static string CellText(XElement container)
        {
            // Joins all text runs of a plain or rich string, leaving out t elements whose parent
            // is rPh.
            return string.Concat(container.Descendants(Sx + "t").Where(t => t.Parent.Name != Sx + "rPh").Select(t => t.Value));
        }

        /// <summary>Reads a CSV file (UTF-8, else the system code page) with quoted fields that may hold delimiters and line breaks.</summary>
        internal static W2510Table ReadCsv(string path, char delimiter)
        {
            string text;
            // A strict UTF-8 decoder throws on invalid bytes, which switches the whole file to the
            // system code page.
            try { text = File.ReadAllText(path, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { text = File.ReadAllText(path, Encoding.Default); }
            var records = new List<List<string>>();
            var record = new List<string>();
            var field = new StringBuilder();
            // True while inside quotes, where delimiters and line breaks belong to the field.
            bool quoted = false;
            // A leading ' that SafeCsv put before =, +, -, @, tab or CR is taken off again.
            Action endField = () => { string value = field.ToString(); field.Clear(); record.Add(value.Length > 1 && value[0] == '\'' && "=+-@\t\r".IndexOf(value[1]) >= 0 ? value.Substring(1) : value); };
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote is a literal quote and a single quote ends
                    // quoting; the field may go on after it.
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) endField();
                else if (c == '\r' || c == '\n')
                {
                    // CR LF counts as one line break, and a lone CR or LF also ends the record.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    endField(); records.Add(record); record = new List<string>();
                }
                else field.Append(c);
            }
            // A final record without a trailing line break is still kept.
            if (field.Length > 0 || record.Count > 0) { endField(); records.Add(record); }
            // Records whose values are all blank are dropped, including the empty records that
            // blank lines produce.
            records.RemoveAll(x => x.All(v => v.Trim().Length == 0));
            var table = new W2510Table { Name = Path.GetFileNameWithoutExtension(path) };
            if (records.Count == 0) return table;
            // As in ReadXlsx, rows are padded or cut to the header count; the table is named after
            // the file.
            table.Headers = records[0].Select(x => x.Trim()).ToList();
            foreach (var row in records.Skip(1)) table.Rows.Add(Enumerable.Range(0, table.Headers.Count).Select(i => i < row.Count ? row[i] : "").ToList());
            return table;
        }

        /// <summary>
        /// Example: FirstName becomes firstName.
        /// </summary>
        private static string JsonName(string field) { return char.ToLowerInvariant(field[0]) + field.Substring(1); }

        internal static string MembersJson(IEnumerable<MemberRecord> members, string version, bool demo)
        {
            // Active is written as a JSON boolean, and every other field as a string.
            var list = members.Select(m => MemberFields(m).ToDictionary(x => JsonName(x.Key), x => x.Key == "Active" ? (object)m.Active : x.Value)).ToList();
            // MaxJsonLength raises the serializer's length limit to 16777216 characters, so large
            // member lists fit.
            return new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(new Dictionary<string, object>
            {
                { "schema", "W-MEMBERS-1" }, { "product", "W" }, { "version", version ?? "" },
                { "createdUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }, { "demo", demo }, { "members", list }
            });
        }

        internal static List<W2510ImportRow> ReadMembersJson(string path)
        {
            object parsed;
            // Malformed JSON surfaces as ArgumentException or InvalidOperationException, and both
            // become the same schema error.
            try { parsed = new JavaScriptSerializer { MaxJsonLength = 16777216 }.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)); }
            catch (ArgumentException) { throw new InvalidDataException(W2510FormatsText.T("JsonSchema")); }
            catch (InvalidOperationException) { throw new InvalidDataException(W2510FormatsText.T("JsonSchema")); }
            var root = parsed as Dictionary<string, object>;
            object schema, members;
            // The schema must be exactly W-MEMBERS-1, and members must be a JSON array.
            if (root == null || !root.TryGetValue("schema", out schema) || !Equals(schema, "W-MEMBERS-1") || !root.TryGetValue("members", out members) || !(members is object[]))
                throw new InvalidDataException(W2510FormatsText.T("JsonSchema"));
            var rows = new List<W2510ImportRow>();
            foreach (object item in (object[])members)
            {
                var member = item as Dictionary<string, object>;
                if (member == null) throw new InvalidDataException(W2510FormatsText.T("JsonSchema"));
                // Number is the 1-based position in the array.
                var row = new W2510ImportRow { Number = rows.Count + 1 };
                foreach (string field in Fields)
                {
                    object value;
                    // Fields absent from the object are left out of row.Fields, so Plan and Apply
                    // treat them as blank; booleans become "1"/"0" and numbers become invariant
                    // text.
                    if (member.TryGetValue(JsonName(field), out value)) row.Fields[field] = value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased: "Geburts-Datum " gives "geburtsdatum".
        /// </summary>
        private static string MatchKey(string text) { return new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant(); }

        /// <summary>Maps each field to the first column whose header is the field name or its label (the W CSV marks the Id column "WCSV1:Id").</summary>
        internal static Dictionary<string, int> GuessMapping(W2510Table table)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < table.Headers.Count; i++)
            {
                string header = table.Headers[i] ?? "";
                // Example: "WCSV1:Id:x" is reduced to "Id".
                if (header.StartsWith("WCSV1:", StringComparison.OrdinalIgnoreCase)) header = header.Substring(6).Split(':')[0];
                header = MatchKey(header);
                // A field can match its own name or its translated label, and each field takes
                // only the first matching column; a later column with the same header stays
                // unmapped.
                string field = Fields.FirstOrDefault(x => !result.ContainsKey(x) && (MatchKey(x) == header || MatchKey(W2510FormatsText.T(x)) == header));
                // An empty header never maps to a field.
                if (field != null && header.Length > 0) result[field] = i;
            }
            return result;
        }

        internal static List<W2510ImportRow> Map(W2510Table table, Dictionary<string, int> mapping)
        {
            // Both name columns are required; all other fields are optional.
            if (mapping == null || !mapping.ContainsKey("FirstName") || !mapping.ContainsKey("LastName")) throw new InvalidDataException(W2510FormatsText.T("NameColumns"));
            var rows = new List<W2510ImportRow>();
            for (int r = 0; r < table.Rows.Count; r++)
            {
                // Row numbers start at 2, counting the header as row 1.
                var row = new W2510ImportRow { Number = r + 2 };
                // A column index outside the row gives an empty value; all values are trimmed.
                foreach (var pair in mapping) row.Fields[pair.Key] = pair.Value >= 0 && pair.Value < table.Rows[r].Count ? (table.Rows[r][pair.Value] ?? "").Trim() : "";
                rows.Add(row);
            }
            return rows;
        }

        private static string Get(W2510ImportRow row, string field)
        {
            string value;
            return row.Fields.TryGetValue(field, out value) ? (value ?? "").Trim() : "";
        }

        /// <summary>
        /// Anything other than 0, false, nein or no (in any case) counts as true: "Ja" gives true
        /// and "NO" gives false.
        /// </summary>
        private static bool Flag(string value) { return !new[] { "0", "false", "nein", "no" }.Contains(value.Trim().ToLowerInvariant()); }

        /// <summary>
        /// One change per row: matched by Id, else by first and last name (and club and birth date
        /// where given). Rows that match nothing are new; blank cells change nothing.
        /// </summary>
        internal static W2510MemberPlan Plan(AppData data, List<W2510ImportRow> rows)
        {
            // The fingerprint records the data the plan was built against.
            var plan = new W2510MemberPlan { Fingerprint = Fingerprint(data) };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var members = data.Members.Where(x => x != null).ToList();
            foreach (W2510ImportRow row in rows)
            {
                string id = Get(row, "Id"), first = Get(row, "FirstName"), last = Get(row, "LastName"), club = Get(row, "Club"), birth = Get(row, "BirthDate");
                // A row without first or last name becomes an error and produces no change.
                if (first.Length == 0 || last.Length == 0) { plan.Errors.Add(string.Format(CultureInfo.CurrentCulture, W2510FormatsText.T("RowName"), row.Number)); continue; }
                // An Id that matches nobody falls back to name matching; club and birth date
                // narrow the match only when the row gives them.
                MemberRecord existing = (id.Length == 0 ? null : members.FirstOrDefault(x => x.Id == id))
                    ?? members.FirstOrDefault(x => string.Equals(x.FirstName, first, StringComparison.OrdinalIgnoreCase) && string.Equals(x.LastName, last, StringComparison.OrdinalIgnoreCase)
                        && (club.Length == 0 || string.Equals(x.Club, club, StringComparison.OrdinalIgnoreCase)) && (birth.Length == 0 || string.Equals(x.BirthDate, birth, StringComparison.OrdinalIgnoreCase)));
                // Each target may be used only once: identified by the matched member's Id, else
                // the row's Id, else the tuple of name, club and birth date. A second row for the
                // same target becomes an error.
                if (!seen.Add(existing != null ? existing.Id : id.Length > 0 ? id : first + "|" + last + "|" + club + "|" + birth)) { plan.Errors.Add(string.Format(CultureInfo.CurrentCulture, W2510FormatsText.T("RowTwice"), row.Number)); continue; }
                bool same = false;
                if (existing != null)
                {
                    var before = MemberFields(existing);
                    // Same is true when every non-blank value other than Id equals the existing
                    // one, with Active compared as a flag, so blank cells never count as a
                    // difference. A new member is never Same.
                    same = row.Fields.Where(x => x.Key != "Id" && (x.Value ?? "").Trim().Length > 0).All(x => x.Key == "Active" ? Flag(x.Value) == existing.Active : string.Equals(before[x.Key], x.Value.Trim(), StringComparison.Ordinal));
                }
                // Apply starts as the opposite of Same, and the Apply method reads it again, so it
                // can be cleared per change before then.
                plan.Changes.Add(new W2510MemberChange { Input = row, ExistingId = existing == null ? "" : existing.Id, Same = same, Apply = !same });
            }
            return plan;
        }

        internal static void Apply(AppData data, W2510MemberPlan plan)
        {
            // Only changes still marked Apply and not Same are written.
            foreach (W2510MemberChange change in plan.Changes.Where(x => x.Apply && !x.Same))
            {
                MemberRecord member;
                if (change.ExistingId == "")
                {
                    member = new MemberRecord();
                    string id = Get(change.Input, "Id");
                    // The row's Id is taken only when no member already has it; otherwise the new
                    // member keeps the Id MemberRecord starts with.
                    if (id.Length > 0 && !data.Members.Any(x => x != null && x.Id == id)) member.Id = id;
                    data.Members.Add(member);
                }
                else
                {
                    // The member must still exist as it did when Plan ran; First throws otherwise.
                    member = data.Members.First(x => x != null && x.Id == change.ExistingId);
                    member.ModifiedAt = DateTime.Now;
                    // Revision goes up once per applied change, however many fields it touches.
                    member.Revision++;
                }
                foreach (string field in Fields)
                {
                    string value = Get(change.Input, field);
                    // Blank values never clear a field, and Id has no case in the switch, so it
                    // never changes here.
                    if (value.Length == 0) continue;
                    switch (field)
                    {
                        case "FirstName": member.FirstName = value; break;
                        case "LastName": member.LastName = value; break;
                        case "BirthDate": member.BirthDate = value; break;
                        case "Club": member.Club = value; break;
                        case "MemberNumber": member.MemberNumber = value; break;
                        case "FederationNumber": member.FederationNumber = value; break;
                        case "StateFederationNumber": member.StateFederationNumber = value; break;
                        case "Gender": member.Gender = value; break;
                        case "Email": member.Email = value; break;
                        case "Phone": member.Phone = value; break;
                        case "Active": member.Active = Flag(value); break;
                        case "Note": member.Note = value; break;
                    }
                }
            }
        }
    }

    /// <summary>Excel registration template (2.3) and its read-back (2.4).</summary>
    internal static class XlsxLite
    {
        private static readonly string[] MemberHeaders = { "Melde-ID", "Vorname", "Nachname", "Geburtsdatum", "Geschlecht", "Mitgliedsnummer", "Verbandsnummer", "Landesverbandsnummer", "E-Mail", "Telefon", "Aktiv", "Bemerkung" };
        private static readonly string[] StartHeaders = { "Melde-ID", "Disziplin", "Ausführung", "Visierung", "Mannschaft", "Bemerkung" };

        /// <summary>Sheets "Meldung" (competition, date, host and guest club), "Schützen" and "Starts" (one row each, joined by Melde-ID).</summary>
        internal static void WriteRegistrationTemplate(string path, string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version)
        {
            // A two-column field/value sheet; ReadRegistrationTemplate finds each value by its
            // label in the first column.
            var info = new W2510Sheet { Name = "Meldung", Headers = new[] { "Feld", "Wert" }, Widths = new double[] { 22, 70 } };
            info.Rows.Add(new object[] { "Wettkampf", competitionName ?? "" });
            // Passed as a DateTime, so it is written as a date serial with the date style.
            info.Rows.Add(new object[] { "Datum", competitionDate.Date });
            info.Rows.Add(new object[] { "Ausrichter", hostClub ?? "" });
            info.Rows.Add(new object[] { "Gastverein", guestClub ?? "" });
            info.Rows.Add(new object[] { "Version", version ?? "" });
            info.Rows.Add(new object[] { "Hinweis", "Je Schütze eine Zeile im Blatt Schützen, je Start eine Zeile im Blatt Starts mit derselben Melde-ID." });
            // Demo output gets an extra labelled row.
            if (W6320DemoOutput.IsDemo) info.Rows.Add(new object[] { "DEMO", W2510FormatsText.T("Demo") });
            // Widths follow the order of the headers.
            var members = new W2510Sheet { Name = "Schützen", Headers = MemberHeaders, Widths = new double[] { 12, 18, 20, 14, 12, 16, 16, 20, 28, 18, 8, 30 } };
            var starts = new W2510Sheet { Name = "Starts", Headers = StartHeaders, Widths = new double[] { 12, 14, 18, 18, 16, 30 } };
            W2510FormatsCore.WriteXlsx(path, new List<W2510Sheet> { info, members, starts });
        }

        internal static RegistrationImportFile ReadRegistrationTemplate(string path)
        {
            W2510Table info = W2510FormatsCore.ReadXlsx(path, "Meldung");
            // Takes the first row whose first cell equals the label, ignoring case, and returns
            // empty when there is none.
            Func<string, string> value = label => info.Rows.Where(x => x.Count > 1 && string.Equals(x[0].Trim(), label, StringComparison.OrdinalIgnoreCase)).Select(x => x[1].Trim()).FirstOrDefault() ?? "";
            DateTime date;
            double serial;
            string dateText = value("Datum");
            // A number between 1 and 100000 is taken as an OLE date serial, which is how ReadXlsx
            // returns stored dates; otherwise the text formats are tried, and DateTime.MinValue
            // marks a date that cannot be read.
            if (double.TryParse(dateText, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 1 && serial < 100000) date = DateTime.FromOADate(serial).Date;
            else if (!DateTime.TryParseExact(dateText, new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) date = DateTime.MinValue;
            return new RegistrationImportFile
            {
                CompetitionName = value("Wettkampf"), CompetitionDate = date, GuestClub = value("Gastverein"),
                MemberRows = Rows(W2510FormatsCore.ReadXlsx(path, "Schützen")), StartRows = Rows(W2510FormatsCore.ReadXlsx(path, "Starts"))
            };
        }

        private static List<Dictionary<string, string>> Rows(W2510Table table)
        {
            var rows = new List<Dictionary<string, string>>();
            foreach (List<string> line in table.Rows)
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Empty headers are skipped and a repeated header keeps its first column; line[i]
                // is always in range because ReadXlsx pads each row to the header count.
                for (int i = 0; i < table.Headers.Count; i++) if (table.Headers[i].Length > 0 && !row.ContainsKey(table.Headers[i])) row[table.Headers[i]] = line[i];
                rows.Add(row);
            }
            return rows;
        }
    }

    /// <summary>Offline club CSV import: the plan built against a full snapshot.</summary>
    internal sealed class W2510ClubImportPlan
    {
        /// <summary>
        /// Fingerprint of the data passed to Read; VerifyFingerprint compares the current data with
        /// it.
        /// </summary>
        internal string OriginalFingerprint = "";

        internal static string Fingerprint(AppData data) { return W2510FormatsCore.Fingerprint(data); }

        /// <summary>
        /// A deep copy through an XML round trip, so edits to the copy never reach the source.
        /// </summary>
        internal static AppData Clone(AppData data)
        {
            var serializer = new XmlSerializer(typeof(AppData));
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, data);
                using (var reader = new StringReader(writer.ToString())) return (AppData)serializer.Deserialize(reader);
            }
        }

        internal void VerifyFingerprint(AppData data)
        {
            // Throws when anything in data differs from the data the plan was read from.
            if (!string.Equals(Fingerprint(data), OriginalFingerprint, StringComparison.Ordinal)) throw new InvalidDataException(W2510ClubText.T("Changed"));
        }

        /// <summary>
        /// A private copy taken in Read and never changed, so BuildCandidate can start from it
        /// again.
        /// </summary>
        private AppData snapshot;
        private string sourceFile = "";
        internal readonly List<W2510ClubImportRow> Rows = new List<W2510ClubImportRow>();

        // Template column → club field, in the template's order.
        internal static readonly string[][] Columns = {
            new[] { "Vereinsname", "Name" }, new[] { "Kurzname", "ShortName" }, new[] { "Strasse", "StreetAddress" }, new[] { "PLZ", "PostalCode" },
            new[] { "Ort", "City" }, new[] { "Bundesland", "State" }, new[] { "Verband", "Federation" }, new[] { "Landesverband", "StateFederation" },
            new[] { "Bezirk_Kreis_Landesgruppe", "District" }, new[] { "Website", "Website" }, new[] { "E-Mail", "Email" }, new[] { "Ansprechpartner", "ContactName" },
            new[] { "Funktion", "ContactRole" }, new[] { "Kontakt-E-Mail", "ContactEmail" }, new[] { "Telefon", "Phone" }, new[] { "Weitere_Kontakte", "AdditionalContactsText" },
            new[] { "Bevorzugte_Ausgabe", "PreferredDispatch" }, new[] { "Kontakt_geprueft_am", "LastContactCheck" }, new[] { "Vereinskennung", "OrganizationCode" },
            new[] { "Aliase", "AliasesText" }, new[] { "Datenquelle", "DataSource" } };

        /// <summary>
        /// Reads the club CSV (template layout) against a copy of the full snapshot: each row becomes a new club or
        /// the differences to the club with the same code or name; blank cells keep existing values.
        /// </summary>
        internal static W2510ClubImportPlan Read(AppData snapshot, string path)
        {
            // The clone and the fingerprint come from the same data in one step, so any later
            // change to that data is detected.
            var plan = new W2510ClubImportPlan { snapshot = Clone(snapshot), OriginalFingerprint = Fingerprint(snapshot), sourceFile = Path.GetFileName(path) };
            List<string> lines = File.ReadAllLines(path, Encoding.UTF8).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (lines.Count == 0) throw new InvalidDataException(W2510ClubText.T("Failed"));
            List<string> header = W31ClubDirectoryForm.ParseCsvLine(lines[0]);
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Header lookups ignore case and surrounding spaces; a repeated header keeps its first
            // column.
            for (int i = 0; i < header.Count; i++) if (!map.ContainsKey(header[i].Trim())) map[header[i].Trim()] = i;
            if (!map.ContainsKey("Vereinsname")) throw new InvalidDataException(W2510ClubText.T("Failed") + ": Vereinsname");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int line = 1; line < lines.Count; line++)
            {
                List<string> values = W31ClubDirectoryForm.ParseCsvLine(lines[line]);
                var row = new W2510ClubImportRow { Line = line + 1 };
                // Every template column gets a value, which is empty when the file lacks that
                // column.
                foreach (string[] column in Columns) row.Values[column[1]] = W31ClubDirectoryForm.CsvValue(values, map, column[0]).Trim();
                string name = row.Values["Name"], code = row.Values["OrganizationCode"];
                DateTime check;
                // A contact date is normalised to dd.MM.yyyy; one that cannot be parsed is blanked
                // and so changes nothing.
                if (row.Values["LastContactCheck"].Length > 0)
                    row.Values["LastContactCheck"] = W31ClubDirectoryForm.TryParseImportedDate(row.Values["LastContactCheck"], out check) ? check.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
                // Matches by organisation code first, then by the search key of the name.
                ClubDirectoryRecord existing = plan.snapshot.ClubDirectory.FirstOrDefault(x => x != null && code.Length > 0 && string.Equals(x.OrganizationCode, code, StringComparison.OrdinalIgnoreCase))
                    ?? plan.snapshot.ClubDirectory.FirstOrDefault(x => x != null && name.Length > 0 && W31ClubDirectoryTools.SearchKey(x.Name) == W31ClubDirectoryTools.SearchKey(name));
                // A row is skipped when it has no name and matches nothing, or when an earlier row
                // already targeted the same club or the same new name.
                if (name.Length == 0 && existing == null || !seen.Add(existing != null ? existing.Id : W31ClubDirectoryTools.SearchKey(name))) { row.Skipped = true; plan.Rows.Add(row); continue; }
                // A matched row with a blank name keeps the existing club's name.
                if (existing != null) { row.ExistingId = existing.Id; row.Name = existing.Name; if (name.Length == 0) row.Values["Name"] = existing.Name; }
                else row.Name = name;
                foreach (string[] column in Columns)
                {
                    // Only non-empty values that differ from the current text become differences,
                    // so blank cells keep existing values; for a new club every non-empty value is
                    // a difference.
                    string after = row.Values[column[1]], before = existing == null ? "" : FieldText(existing, column[1]);
                    if (after.Length > 0 && !string.Equals(before, after, StringComparison.Ordinal)) row.Differences.Add(new W2510ClubDifference { Field = column[0], Before = before, After = after });
                }
                plan.Rows.Add(row);
            }
            return plan;
        }

        private static string FieldText(ClubDirectoryRecord club, string field)
        {
            // MinValue stands for no date and compares as empty.
            if (field == "LastContactCheck") return club.LastContactCheck == DateTime.MinValue ? "" : club.LastContactCheck.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // The second entries of Columns must be property names of ClubDirectoryRecord, because
            // they are read by reflection.
            return Convert.ToString(typeof(ClubDirectoryRecord).GetProperty(field).GetValue(club, null), CultureInfo.InvariantCulture) ?? "";
        }

        private static string ClubSections(AppData data)
        {
            var text = new StringBuilder();
            // Serialises each of the four sections and joins the texts, so a change in any of them
            // changes the result.
            foreach (object part in new object[] { data.Clubs, data.ClubDirectory, data.Organizations, data.ImportLogs })
                using (var writer = new StringWriter(CultureInfo.InvariantCulture)) { new XmlSerializer(part.GetType()).Serialize(writer, part); text.Append(writer.ToString()); }
            return text.ToString();
        }

        /// <summary>True while the club lists, directory, organisations and import log of data equal those of the snapshot.</summary>
        internal bool ClubSectionsMatch(AppData data) { return string.Equals(ClubSections(data), ClubSections(snapshot), StringComparison.Ordinal); }

        /// <summary>A fresh copy of the snapshot with the rows applied, the organisations synchronised and an import log entry.</summary>
        internal AppData BuildCandidate()
        {
            // Works on a new copy, so the plan's snapshot stays as read and the candidate can be
            // built again.
            AppData candidate = Clone(snapshot);
            var log = new ImportLogRecord { SourceSystem = "W", SourceFile = sourceFile, ImportType = "Vereins-CSV" };
            foreach (W2510ClubImportRow row in Rows)
            {
                // Skipped rows and rows without differences only add to the skipped count in the
                // log.
                if (row.Skipped || row.Differences.Count == 0) { log.SkippedRecords++; continue; }
                // ExistingId is null, not empty, for a new club.
                ClubDirectoryRecord club = row.ExistingId == null ? new ClubDirectoryRecord { UserDefined = true } : candidate.ClubDirectory.First(x => x != null && x.Id == row.ExistingId);
                foreach (W2510ClubDifference difference in row.Differences)
                {
                    // Differences hold the template column name, which Columns maps back to the
                    // property.
                    string field = Columns.First(x => x[0] == difference.Field)[1];
                    // Read already normalised the date to dd.MM.yyyy, so ParseExact accepts it.
                    if (field == "LastContactCheck") club.LastContactCheck = DateTime.ParseExact(difference.After, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                    else typeof(ClubDirectoryRecord).GetProperty(field).SetValue(club, difference.After, null);
                }
                club.OrganizationCode = W3DataTools.AssignedOrganizationCode(club.Name, club.OrganizationCode);
                // Example revisions: 0 becomes 2, and 3 becomes 4.
                club.ModifiedAt = DateTime.Now; club.Revision = Math.Max(1, club.Revision) + 1; club.SourceSystem = "W"; club.DataStatus = "importiert";
                if (string.IsNullOrWhiteSpace(club.PreferredDispatch)) club.PreferredDispatch = "E-Mail-Programm";
                if (row.ExistingId == null) { candidate.ClubDirectory.Add(club); log.NewRecords++; } else log.UpdatedRecords++;
                // The club name is added to the club list only if no entry matches it ignoring
                // case.
                if (!candidate.Clubs.Any(x => string.Equals(x, club.Name, StringComparison.OrdinalIgnoreCase))) candidate.Clubs.Add(club.Name);
                W31ClubDirectoryTools.SynchronizeOrganization(candidate, club);
            }
            log.Details = Summary();
            candidate.ImportLogs.Add(log);
            return candidate;
        }

        internal string Summary()
        {
            // Counts rows the same way BuildCandidate does; the remainder are skipped or unchanged
            // rows.
            int added = Rows.Count(x => !x.Skipped && x.ExistingId == null && x.Differences.Count > 0), changed = Rows.Count(x => !x.Skipped && x.ExistingId != null && x.Differences.Count > 0);
            return string.Format(CultureInfo.CurrentCulture, W2510FormatsText.T("Summary"), added, changed, Rows.Count - added - changed);
        }
    }

    internal sealed class W2510ClubImportRow
    {
        internal int Line;
        internal string Name = "";
        internal string ExistingId;
        internal bool Skipped;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly List<W2510ClubDifference> Differences = new List<W2510ClubDifference>();
    }

    internal static class W2510ClubImportUi
    {
        /// <summary>Shows every row with its field changes; true only when the user takes them over.</summary>
        internal static bool Review(IWin32Window owner, W2510ClubImportPlan plan)
        {
            using (var form = new Form { Text = W2510ClubText.T("Preview"), StartPosition = FormStartPosition.CenterParent, Size = new System.Drawing.Size(1000, 640), MinimumSize = new System.Drawing.Size(760, 480) })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
                foreach (string key in new[] { "Row", "Name", "Status", "Field", "Before", "After" }) grid.Columns.Add(key, W2510FormatsText.T(key));
                foreach (W2510ClubImportRow row in plan.Rows)
                {
                    // Rows without differences show as Same even when they are skipped, and
                    // matched rows with differences show as Conflict.
                    string status = row.Skipped || row.Differences.Count == 0 ? W2510FormatsText.T("Same") : row.ExistingId == null ? W2510FormatsText.T("New") : W2510FormatsText.T("Conflict");
                    // Such rows appear once with empty change columns; every other row gets one
                    // grid line per difference.
                    if (row.Differences.Count == 0 || row.Skipped) grid.Rows.Add(row.Line, row.Name, status, "", "", "");
                    foreach (W2510ClubDifference difference in row.Skipped ? new List<W2510ClubDifference>() : row.Differences) grid.Rows.Add(row.Line, row.Name, status, difference.Field, difference.Before, difference.After);
                }
                var summary = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), Text = Summary(plan) + "\r\n" + W2510FormatsText.T("BlankRule") };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
                var cancel = new Button { Text = W2510FormatsText.T("Cancel"), DialogResult = DialogResult.Cancel, Width = 140, Height = 38 };
                // Apply is enabled only when at least one row would change something.
                var apply = new Button { Text = W2510FormatsText.T("Apply"), DialogResult = DialogResult.OK, Width = 140, Height = 38, Enabled = plan.Rows.Any(x => !x.Skipped && x.Differences.Count > 0) };
                buttons.Controls.Add(cancel); buttons.Controls.Add(apply);
                form.Controls.Add(grid); form.Controls.Add(summary); form.Controls.Add(buttons);
                form.AcceptButton = apply; form.CancelButton = cancel;
                // Returns true only when the dialog closes with OK.
                return W400ThemeManager.ShowDialogPrepared(form, owner) == DialogResult.OK;
            }
        }

        internal static string Summary(W2510ClubImportPlan plan) { return plan.Summary(); }
    }

    /// <summary>Windows speech recogniser behind the voice input (host component).</summary>
    internal sealed class W2510VoiceWindows : IDisposable
    {
        private readonly System.Speech.Recognition.SpeechRecognitionEngine engine;

        private W2510VoiceWindows(System.Speech.Recognition.SpeechRecognitionEngine engine) { this.engine = engine; }

        /// <summary>Dictation from the default microphone; each phrase goes to recognized, the end (with its error) to completed.</summary>
        internal static W2510VoiceWindows Start(string language, Action<string> recognized, Action<Exception> completed)
        {
            // The language defaults to de, and CreateSpecificCulture turns a neutral language code
            // into a specific culture.
            var engine = new System.Speech.Recognition.SpeechRecognitionEngine(System.Globalization.CultureInfo.CreateSpecificCulture(language ?? "de"));
            // If any setup step throws, the engine is disposed before the exception is passed on.
            try
            {
                engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                engine.SetInputToDefaultAudioDevice();
                engine.SpeechRecognized += (sender, args) => recognized(args.Result.Text);
                engine.RecognizeCompleted += (sender, args) => completed(args.Error);
                // Multiple mode keeps recognising phrases until it is cancelled instead of
                // stopping after the first one.
                engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
            }
            catch { engine.Dispose(); throw; }
            return new W2510VoiceWindows(engine);
        }

        /// <summary>
        /// Recognition is cancelled before the engine is disposed.
        /// </summary>
        public void Dispose() { engine.RecognizeAsyncCancel(); engine.Dispose(); }
    }
}
