/*
 * Reads and writes character-separated warehouse documents (';' by default) through a line-based
 * exchanger and the CsvParser state machine. On import, ReadSourceDocument pulls raw lines until
 * the exchanger returns null. Lines starting with '#' switch sections, and the importer either
 * follows a given template or builds one from the section names and header rows it sees, passing
 * each data row to SetDocumentValues. On export, WriteSectionHeader and WriteDocElements emit
 * rows, while ConvertDocumentDownload renders a template file against values published in the
 * active session. CheckLine is shared by both sides: rows starting with it are skipped on read,
 * and a closing row carrying it and a line count ends each download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using Alnotor.Data;
using Alnotor.Warehouse;
using Alnotor.Parsing;
using Alnotor.DataCollection;

namespace Alnotor.ZalvaVik
{
/// <summary>
/// Overrides ConverterBase hooks to supply the exchanger, row parsing, row validation and the CSV
/// layout of section headers and data rows.
/// </summary>
public class CsvConverter : ConverterBase
{

    #region Constants
    private const int COUNT_PARTIAL = 100;
    #endregion

    #region Members
    /// <summary>
    /// Marker compared with the first field of a row. Matching rows are rejected by IsReadedValid
    /// and skipped when a download template is read. When it is set, a closing row holding it and
    /// the written-line count ends each downloaded file. Null or empty turns all of this off.
    /// </summary>
    private string checkLine;
    /// <summary>
    /// Set once the exchanger is missing or returns null, which ends the loop in
    /// ReadSourceDocument; only DisposeExchanger and ResetExchanger clear it again.
    /// </summary>
    private bool endOfSource = false;
    /// <summary>
    /// Field delimiter for both parsing and writing; ConvertNewDocument still decides quoting by
    /// ';' and ',' whatever its value.
    /// </summary>
    private char separator = ';';
    /// <summary>
    /// Values holding any of these characters or the Separator get wrapped in double quotes on
    /// write, and their inner quotes are doubled first.
    /// </summary>
    private char[] dangerousChars = {'\"', ',', ';', '\r', '\n'};
    #endregion

    #region Constructors
    /// <summary>
    /// Passes the storage provider straight to the base; CheckLine and Separator keep their
    /// defaults until assigned.
    /// </summary>
    public CsvConverter(IStorageAccessProvider exchangeProvider)
        : base(exchangeProvider)
    {
    }
    #endregion

    public override string GetExtension()
    {
        return "csv";
    }

    public string CheckLine
    {
        get
        {
            return checkLine;
        }
        set
        {
            checkLine = value;
        }
    }
    public char Separator
    {
        get
        {
            return separator;
        }
        set
        {
            separator = value;
        }
    }
    /// <summary>
    /// Each exchanger is a fresh CsvDataProvider using the encoding GetEncoding returns at creation
    /// time.
    /// </summary>
    protected override IDataProvider CreateExchanger()
    {
        return new CsvDataProvider()
        {
            Encoding = GetEncoding()
        };
    }

    /// <summary>
    /// A null raw line (end of source) parses to an empty list, because ParseLine returns an empty
    /// ArrayList for null input; '#' lines give an empty list too.
    /// </summary>
    protected override IList GeneralReadNextRow(bool readNull = true)
    {
        return ParseItems((string)ReadNextExchangerRawData(readNull));
    }

    /// <summary>
    /// fieldsCount pads the result with nulls up to that length, so "a;b" with 4 gives a, b, null,
    /// null and callers indexing by template item position never run past the end.
    /// </summary>
    private ArrayList ParseItems(string strValue, int fieldsCount = 0)
    {
        return CsvParser.ParseLine(strValue, this.Separator, fieldsCount);
    }

    /// <summary>
    /// Blank lines come back as empty strings, not null. Only a missing exchanger, the end of the
    /// file or a read error in the provider (which also returns null) marks the end of the source.
    /// </summary>
    protected override object ReadNextExchangerRawData(bool readNull = true)
    {
        if (mainExchanger != null)
        {
            object val = mainExchanger.RetrieveData(readNull);
            if (val != null)
                return val;
        }
        endOfSource = true;
        return null;
    }

    /// <summary>
    /// Clears the end flag before the base disposes, so the next exchanger starts unfinished.
    /// </summary>
    protected override void DisposeExchanger()
    {
        endOfSource = false;
        base.DisposeExchanger();
    }

    /// <summary>
    /// Clearing the flag first lets ReadSourceDocument loop again after the base reset.
    /// </summary>
    protected override bool  ResetExchanger()
    {
        endOfSource = false;
        return base.ResetExchanger();
    }

    protected override bool EndOfSource
    {
        get
        {
            return endOfSource;
        }
    }

    /// <summary>
    /// Adds the CheckLine rule on top of the base check: a row the base accepts is rejected when
    /// its first field equals CheckLine exactly, case included. A null or empty first field never
    /// matches, and with no CheckLine the base result is returned unchanged.
    /// </summary>
    protected override bool IsReadedValid(IList array)
    {
        bool res = base.IsReadedValid(array);
        if (!String.IsNullOrEmpty(this.CheckLine))
        {
            if (res)
            {
                string s = array[0] as string;
                if (!String.IsNullOrEmpty(s))
                    if (s == CheckLine)
                        res = false;
            }
       }
        return res;
    }

    /// <summary>
    /// Walks the source line by line until EndOfSource. With a non-empty template the sections are
    /// fixed and looked up by name. Without one, the template is built on the fly: each '#{Name}'
    /// line adds a section, the first data line after it becomes the section's field list, and
    /// later lines are data. sectionCounter starts at 0 with a template and at -1 without, and only
    /// ever grows.
    /// </summary>
    protected override void ReadSourceDocument(DocumentType docType, IDocumentImportProcessor docImporter, DocumentTemplateInfo docTemplate, ref Document doc)
    {
        DocumentTemplateSectionInfo section = null;
        int sectionCounter = -1;
        bool isTemplate = false;
        if (docTemplate != null && docTemplate.Sections.Count > 0)
        {
            section = docTemplate.Sections[0];
            sectionCounter = 0;
            isTemplate = true;
        }

        string strValue = null;
        int rowCounter = 0;
        while (!EndOfSource)
        {
            strValue = (string)ReadNextExchangerRawData();
            // Empty lines are skipped; a null line has already set EndOfSource and ends the loop.
            if (!String.IsNullOrEmpty(strValue))
            {
                if (strValue.StartsWith("#"))
                {
                    // A bare '#' selects the section at sectionCounter and then increments it.
                    // With a template the first '#' re-selects Sections[0] and the next selects
                    // Sections[1]. While sectionCounter is -1 the line is ignored.
                    if (strValue.Length == 1)
                    {
                        if (sectionCounter >= 0)
                            section = docTemplate.Sections[sectionCounter++];
                    }
                    else if (!isTemplate) //строим шаблон по увиденным секциям
                    {
                        // For "#{Items}" the stored original name keeps the braces ("{Items}"), so
                        // WriteSectionHeader can write it back as read, while the section name has
                        // them trimmed ("Items").
                        string names = strValue.Substring(1);
                        string sectioname = names.TrimStart('{').TrimEnd('}');
                        DocumentTemplateSectionInfo newsection = new DocumentTemplateSectionInfo(sectioname);
                        newsection.OriginalNameValue = names;
                        docTemplate.Sections.Add(newsection);
                        section = newsection;
                        sectionCounter++;
                    }
                    else //определяем что это значит
                    {
                        // Names are matched with braces trimmed, and an unknown name aborts the
                        // import. sectionCounter counts sections seen, not the found section's
                        // index, and a later bare '#' selects by that count.
                        string sectioname = strValue.Substring(1).TrimStart('{').TrimEnd('}');
                        DocumentTemplateSectionInfo foundsection = docTemplate.Sections[sectioname];
                        if (foundsection != null)
                        {
                            section = foundsection;
                            sectionCounter++;
                        }
                        else
                        {
                            throw new Exception(String.Format("В файле шаблона отсутствует секция: {0}", sectioname));
                        }
                    }
                }
                else
                {
                    // Data lines before any section is chosen are ignored.
                    if (section == null)
                        continue;
                    // Rows are padded to the template width so SetDocumentValues can index every
                    // item; rows IsReadedValid rejects, such as the CheckLine row, are dropped.
                    if (section.Items.Count > 0) //аккуратно проверяем соответствие шаблону
                    {
                        ArrayList array = ParseItems(strValue, section.Items.Count);
                        if (IsReadedValid(array))
                        {
                            SetDocumentValues(doc, docType, docImporter, section, array);
                        }
                    }
                    else if (!isTemplate) //если мы строим шаблон, то читаем наименования полей и заполняем
                    {
                        // In build mode the first data line of a section is its header. Once its
                        // names fill section.Items, the following lines take the branch above and
                        // are read as data.
                        List<string> items = ReadAndFormatFieldsString(strValue);
                        if ((items == null) || (items.Count == 0))
                            continue;
                        foreach (string val in items)
                        {
                            // An empty name, as the middle field of "a;;b" gives, aborts the
                            // import.
                            if (String.IsNullOrEmpty(val))
                                throw new ArgumentException("Наименование поля не может быть пустым.");
                            //removing braces and quotes if there are any
                            string newval = ExchangeHelper.TrimBracesAndQuotes(val);
                            //translating old header names
                            if (docTemplate.Sections.Count > 1)
                                newval = DocumentColumnNames.TranslateObsoleteFieldName(newval);
                            else
                                newval = DocumentHeaderNames.TranslateObsoleteHeaderName(newval);
                            // Obsolete names are translated as column names once more than one
                            // section exists, and as header names while only the first does. The
                            // item keeps the raw text as OriginalNameValue for writing back.
                            DocumentTemplateItemInfo info = new DocumentTemplateItemInfo(section, newval);
                            info.OriginalNameValue = val;
                            section.Items.Add(info);
                        }
                    }
                    // мы не первую строку читаем, но при этом нам не хватает информации для работы !!!
                    else
                    {
                        ArrayList array = ParseItems(strValue, section.Items.Count);
                        if (IsReadedValid(array))
                        {
                            DocumentTemplateSectionInfo foundsection = section;
                            if ((foundsection != null) && (array.Count < foundsection.Items.Count))
                            {
                                throw new Exception(String.Format("В заголовке секции: {0} не хватает кол-ва полей", foundsection.Name));
                            }
                        }
                    }
                }

                rowCounter++;
            }
        }
    }

    /// <summary>
    /// Writes the two lines that build-mode import expects for a section: '#' plus the section's
    /// original name, then the items' original names joined by Separator. Names are written as
    /// stored, without quoting.
    /// </summary>
    protected override void WriteSectionHeader(DocumentTemplateSectionInfo section)
    {
        WriteRow("#" + section.OriginalNameValue);
        StringBuilder row = new StringBuilder();
        for (int i = 0; i < section.Items.Count; i++)
        {
            row.Append(((DocumentTemplateItemInfo)section.Items[i]).OriginalNameValue);
            if (i < section.Items.Count - 1)
                row.Append(Separator);
        }
        WriteRow(row.ToString());
    }

    /// <summary>
    /// Throws when value is not an ArrayList. Each cell goes through Convertion.ToString, with null
    /// becoming empty, and is wrapped in quotes only when it holds a quote, comma, semicolon, CR,
    /// LF or the Separator. Example: He said "hi" becomes "He said ""hi""", while 12 stays 12.
    /// </summary>
    protected override void WriteDocElements(DocumentTemplateSectionInfo section, object value)
    {
        ArrayList items = value as ArrayList;
        if (items == null)
            throw new Exception("Данные для записи не должны отсутствовать");
        StringBuilder row = new StringBuilder();
        for (int i = 0; i < items.Count; i++)
        {
            string val = Convertion.ToString(items[i]);
            if (val == null)
                val = String.Empty;

            // Doubling runs before the check, so every value that had a quote is also wrapped,
            // which is the form CsvParser folds back to one quote.
            val = val.Replace("\"", "\"\"");
            if (val.IndexOfAny(dangerousChars)>=0 || val.IndexOf(Separator)>=0)
                row.Append("\""+val+"\"");
            else
                row.Append(val);

            if (i < items.Count - 1)
                row.Append(Separator);
        }
        WriteRow(row.ToString());
    }

    /// <summary>
    /// Renders a download template into the output file. Each '#{Tag}' line selects a session value
    /// and is not copied. The first data line after it is copied as the column header and followed
    /// by generated rows: one row per element when the value is a DocumentItemCollection or no tag
    /// has been seen yet, otherwise one row of the record's fields. Later data lines of the same
    /// section are dropped, and lines that parse to nothing are copied unchanged.
    /// </summary>
    private void ConvertDocumentWithTemplate(Document doc, string templateFileName)
    {
        string _docName = doc.Name;
        // An unnamed document gets a timestamped name. Otherwise invalid path characters plus
        // '\\', ':' and '/' become '.', so "In/2:1" turns into "In.2.1".
        if (_docName == null || _docName == String.Empty)
            _docName = String.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
        else
        {
            char[] chrs = new char[System.IO.Path.InvalidPathChars.Length + 3];
            System.IO.Path.InvalidPathChars.CopyTo(chrs, 0);
            chrs[System.IO.Path.InvalidPathChars.Length] = '\\';
            chrs[System.IO.Path.InvalidPathChars.Length + 1] = ':';
            chrs[System.IO.Path.InvalidPathChars.Length + 2] = '/';
            foreach (char ch in chrs)
                _docName = _docName.Replace(ch, '.');
        }

        // Publishes the document under "Document" in the active session before any template lookup
        // runs.
        Session.ActiveSession.SetWithoutEvent("Document", doc);


        // codesources and attrcolumnnames hold column index and field name pairs for record
        // sections; specialcolumntags holds one tag per header column, empty for blank headers,
        // for item sections.
        ArrayList codesources = new System.Collections.ArrayList();
        ArrayList codesourcesnames = new System.Collections.ArrayList();
        ArrayList attrcolumnnames = new System.Collections.ArrayList();
        ArrayList specialcolumntags = new System.Collections.ArrayList();

        string outputfilename;

        // A "FileName" field on the document replaces the sanitized name as given;
        // ResolveInsideFolder still rejects any result outside DownloadConvertFolder.
        if (((Expandable)doc).Fields.FindByFieldName("FileName")!=null)
            outputfilename = ((Expandable)doc).GetField("FileName") as string;
        else
            outputfilename = _docName;

        // The output file is created or truncated, and both files use GetEncoding.
        using (StreamWriter streamWriter = new StreamWriter(ResolveInsideFolder(DownloadConvertFolder, outputfilename+".csv"), false, GetEncoding()))
        using (StreamReader readStream = new StreamReader(templateFileName, GetEncoding()))
        {
            // rowCounter stays -1 until the first counted data line of a section and is reset by
            // each '#{...}' line, so only row 0 of each section produces output.
            int rowCounter = -1;
            int totalWriten = 0; // totalWriten = writen + command strings
            int strCounter = 0;
            string outputstr;
            string linestr;
            string actiontag = null;
            bool __emptyvalues;
            // Output row width starts at 1, or at 2 with CheckLine so the closing row has room for
            // its count. It grows to the widest template row seen so far, so earlier sections may
            // be narrower than later ones.
            int maxfieldscount = 1;
            if (!String.IsNullOrEmpty(checkLine))
                maxfieldscount = 2;

            while ((linestr = readStream.ReadLine()) != null)
            {
                strCounter++;
                // '#' lines count in totalWriten but are never written. Only the first '{' and the
                // first '}' are used: "#{Document}" gives actiontag "{Document}" with the braces
                // kept. A '#' line without a well-formed pair leaves the previous tag and
                // rowCounter in force.
                if (linestr.TrimStart().StartsWith("#"))
                {
                    totalWriten++; 
                    int ind1 = linestr.IndexOf('{');
                    int ind2 = linestr.IndexOf('}');
                    if (ind1 != -1 && ind2 > ind1)
                    {
                        actiontag = linestr.Substring(ind1, ind2 - ind1 + 1);
                        rowCounter = -1;
                    }
                    continue;
                }
                // Lines that parse to no fields, whether blank or rejected by the parser, are
                // copied as they are.
                ArrayList array = CsvParser.ParseLine(linestr.Trim(), this.Separator);
                if (array == null || array.Count == 0)
                {
                    streamWriter.WriteLine(linestr);
                    totalWriten++;
                    continue;
                }
                // A template row starting with CheckLine is skipped entirely, so it neither
                // reaches the output nor counts as a section's header.
                if (!String.IsNullOrEmpty(checkLine))
                    if ((array[0] as string) == checkLine)
                        continue;
                rowCounter++;

                if (array.Count > maxfieldscount)
                    maxfieldscount = array.Count;

                if (rowCounter == 0)
                {
                    streamWriter.WriteLine(linestr);
                    totalWriten++;
                    __emptyvalues = false;

                    // Item mode (__emptyvalues true) applies when no tag has been seen or the tag
                    // resolves to a DocumentItemCollection; any other value, null included,
                    // selects record mode.
                    if (actiontag != null)
                    {
                        object tmpval = Session.ActiveSession.FindTemplateValue(actiontag);
                        if (tmpval is DocumentItemCollection)
                            __emptyvalues = true;
                    }
                    else
                        __emptyvalues = true;

                    // Record mode keeps only non-blank header cells together with their column
                    // index; a header reading "Имя" is looked up as the field "Name".
                    if (!__emptyvalues)
                    {
                        codesources.Clear();
                        attrcolumnnames.Clear();
                        for (int k = 0; k < array.Count; k++)
                        {
                            string itemvalue = array[k] as string;
                            itemvalue = itemvalue.Trim();
                            if (itemvalue == "") continue;
                            if (itemvalue == "Имя") itemvalue = "Name";
                            codesources.Add(k);
                            attrcolumnnames.Add(itemvalue);
                        }
                    }
                    else
                    {
                        codesources.Clear();
                        attrcolumnnames.Clear();
                        codesourcesnames.Clear();
                        specialcolumntags.Clear();

                        // Item mode keeps one tag per header column, blank headers included as
                        // empty tags, so tag j lines up with output column j. Captions that
                        // ExchangeHelper.CheckName recognises become item property paths, so the
                        // barcode column becomes "Packing.Barcode". Any other caption is used as
                        // the path itself.
                        for (int k = 0; k < array.Count; k++)
                        {
                            string itemname = array[k] as string;
                            itemname = itemname.Trim();
                            if (itemname == "") { specialcolumntags.Add(""); continue; }
                            codesourcesnames.Add(itemname);
                            if (ExchangeHelper.CheckName(DocumentColumnNames.nameColumn, itemname))
                                specialcolumntags.Add("Product.Name");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.idColumn, itemname))
                                specialcolumntags.Add("ProductId");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.packingIdColumn, itemname))
                                specialcolumntags.Add("PackingId");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.firstCellColumn, itemname))
                                specialcolumntags.Add("FirstCellId");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.secondCellColumn, itemname))
                                specialcolumntags.Add("SecondCellId");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.ssccColumn, itemname))
                                specialcolumntags.Add("SSCC");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.barcodesColumn, itemname))
                                specialcolumntags.Add("Packing.Barcode");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.markingColumn, itemname))
                                specialcolumntags.Add("Packing.Marking");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.unitColumn, itemname))
                                specialcolumntags.Add("Product.UnitId");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.declaredColumn, itemname))
                                specialcolumntags.Add("DeclaredQuantity");
                            else if (ExchangeHelper.CheckName(DocumentColumnNames.currentColumn, itemname))
                                specialcolumntags.Add("CurrentQuantity");
                            else
                            {
                                codesources.Add(k);
                                attrcolumnnames.Add(itemname);
                                specialcolumntags.Add(itemname);
                            }
                        }
                    }

                    // Record mode writes one row for the tagged value. Under "{Document}" a header
                    // "Number" is looked up as "{Document.Number}". A null result falls back to a
                    // zero matching the field's numeric type in the document type's Fields, else
                    // to an empty string. Every value is quoted with its inner quotes doubled.
                    if (!__emptyvalues && actiontag != null && actiontag != "")
                    {
                        outputstr = ""; __emptyvalues = false;
                        string[] rowvalues = new string[maxfieldscount];
                        for (int j = 0; j < codesources.Count; j++)
                        {
                            string tag = attrcolumnnames[j] as string;
                            int ind = (int)codesources[j];
                            outputstr = array[ind] as string;
                            if ( String.IsNullOrEmpty(outputstr) )
                            {
                                outputstr = "\"\"";
                            }
                            else
                            {
                                string templatetag = "{" + actiontag.Trim(new char[] { '{', '}' }) + "." + tag + "}";
                                object valueobj = Session.ActiveSession.FindTemplateValue(templatetag);
                                if (valueobj == null)
                                {
                                    DocumentTypeCollection doctypes = this.GetDocumentTypes();
                                    if (doctypes != null)
                                    {
                                        DocumentType doctype = doctypes.FindByName(doc.DocumentTypeName);
                                        if (doctype != null)
                                        {
                                            FieldInfo fi = doctype.Fields.FindByFieldName(tag);
                                            if (fi != null)
                                            {
                                                // Types are compared after
                                                // ExchangeHelper.ToLowerInternal. An unset int,
                                                // float or double prints "0", while decimal 0.0m
                                                // keeps its one decimal digit in the current
                                                // culture's format.
                                                if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "int32" ||
                                                    ExchangeHelper.ToLowerInternal(fi.FieldType) == "int16" ||
                                                    ExchangeHelper.ToLowerInternal(fi.FieldType) == "int")
                                                {
                                                    valueobj = 0;
                                                }
                                                else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "float")
                                                {
                                                    valueobj = 0.0f;
                                                }
                                                else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "double")
                                                {
                                                    valueobj = 0.0;
                                                }
                                                else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "decimal")
                                                {
                                                    valueobj = 0.0m;
                                                }
                                            }
                                        }
                                    }
                                }
                                if (valueobj == null)
                                    valueobj = "";
                                outputstr = "\"" + valueobj.ToString().Replace("\"", "\"\"") + "\"";
                            }
                            // Values land at the header's original column index; columns skipped
                            // as blank stay null until the padding below.
                            rowvalues[ind] = outputstr;
                        }

                        // Cells left unmapped up to the common width are filled with empty quoted
                        // strings.
                        for (int j = 0; j < rowvalues.Length; j++)
                        {
                            if (rowvalues[j] == null) rowvalues[j] = "\"\"";
                        }

                        streamWriter.WriteLine(String.Join(this.Separator.ToString(), rowvalues));
                        totalWriten++;
                    }
                    else
                    {
                        // Item mode publishes each element as "Item" before its "{Item.<tag>}"
                        // lookups. A tag that does not resolve to an IEnumerable leaves the header
                        // with no rows under it.
                        IEnumerable resultcollection = Session.ActiveSession.FindTemplateValue(actiontag) as IEnumerable;
                        if (resultcollection != null)
                        {
                            foreach (var item in resultcollection)
                            {
                                Session.ActiveSession.SetWithoutEvent("Item", item);
                                string[] rowvalues = new string[maxfieldscount];
                                for (int j = 0; j < specialcolumntags.Count; j++)
                                {
                                    string tag = specialcolumntags[j] as string;
                                    if ((tag != null) && (tag != string.Empty))
                                    {
                                        // Here the null defaults come from the document type's
                                        // Columns, not from its Fields as in record mode.
                                        // Convert.ToString turns a remaining null into an empty
                                        // string before quoting.
                                        string templatetag = "{Item." + tag + "}";
                                        object valueobj = Session.ActiveSession.FindTemplateValue(templatetag);
                                        string rval;
                                            if (valueobj == null)
                                            {
                                                DocumentTypeCollection doctypes = this.GetDocumentTypes();
                                                if (doctypes != null)
                                                {
                                                    DocumentType doctype = doctypes.FindByName(doc.DocumentTypeName);
                                                    if (doctype != null)
                                                    {
                                                        FieldInfo fi = doctype.Columns.FindByFieldName(tag);
                                                        if (fi != null)
                                                        {
                                                            if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "int32" ||
                                                                ExchangeHelper.ToLowerInternal(fi.FieldType) == "int16" ||
                                                                ExchangeHelper.ToLowerInternal(fi.FieldType) == "int")
                                                            {
                                                                valueobj = 0;
                                                            }
                                                            else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "float")
                                                            {
                                                                valueobj = 0.0f;
                                                            }
                                                            else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "double")
                                                            {
                                                                valueobj = 0.0;
                                                            }
                                                            else if (ExchangeHelper.ToLowerInternal(fi.FieldType) == "decimal")
                                                            {
                                                                valueobj = 0.0m;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            rval = Convert.ToString(valueobj);
                                            rval = "\"" + rval.Replace("\"", "\"\"") + "\"";
                                            rowvalues[j] = rval;
                                    }
                                }

                                // Blank-header columns and any columns up to maxfieldscount become
                                // empty quoted cells.
                                for (int j = 0; j < rowvalues.Length; j++)
                                {
                                    if (rowvalues[j] == null) rowvalues[j] = "\"\"";
                                }
                                streamWriter.WriteLine(String.Join(this.Separator.ToString(), rowvalues));
                                totalWriten++;
                            }
                        }
                    }
                }
            }

            //записываем добавленные кодом строки
            if (!String.IsNullOrEmpty(checkLine))
            {
                // The closing row holds CheckLine, then totalWriten + 1 so the count includes this
                // row, then empty cells. With 2 '#' lines, 2 headers and 10 item rows totalWriten
                // is 14, and the row carries 15. maxfieldscount is at least 2 here, so index 1
                // exists.
                string[] rowvalues = new string[maxfieldscount];
                rowvalues[0] = "\"" + checkLine + "\"";
                rowvalues[1] = "\"" + (totalWriten + 1) + "\"";
                for (int j = 2; j < rowvalues.Length; j++)
                {
                    rowvalues[j] = "\"\"";
                }
                streamWriter.WriteLine(String.Join(this.Separator.ToString(), rowvalues));
                totalWriten++;
            }
        }
    }
    /// <summary>
    /// Puts fileName under baseFolder, or under the current directory when baseFolder is empty, and
    /// returns the full path only if it stays inside that folder. The check is case-insensitive and
    /// against the folder plus a trailing separator. Base C:\out with "..\x.csv" resolves to
    /// C:\x.csv and throws. So does C:\out2\x.csv, which the separator keeps from matching C:\out.
    /// A rooted fileName replaces the base in Path.Combine and is checked the same way.
    /// </summary>
    private static string ResolveInsideFolder(string baseFolder, string fileName)
    {
        string root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        string full = Path.GetFullPath(Path.Combine(root, fileName));
        string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new Exception(String.Format("Недопустимое имя файла: '{0}'", fileName));
        return full;
    }

    /// <summary>
    /// Export driven by a two-line template. The first cell of the first non-empty parsed line
    /// names the collection to iterate, and the next such line lists one expression per column;
    /// later lines are ignored. Falls back to "Документ.csv" when no type-specific template exists,
    /// and throws if neither file is found or either line is missing.
    /// </summary>
    private void ConvertNewDocument(Document doc)
    {
        string templatefilename = Path.Combine(DownloadTemplatesFolder, doc.DocumentTypeName + ".csv");

        if (!File.Exists(templatefilename))
        {
            templatefilename = Path.Combine(DownloadTemplatesFolder, "Документ.csv");

            if (!File.Exists(templatefilename))
            {
                throw new System.Exception(String.Format("Файл шаблона не найден по пути '{0}'", templatefilename));
            }
        }

        string line;
        string dataiterator = null;
        string[] columns = null;


        using (StreamReader readStream = new StreamReader(templatefilename, GetEncoding()))
        {
            int readedstrings = 0;

            while ((line = readStream.ReadLine()) != null)
            {
                // '#' lines and blank lines parse to nothing and do not count toward the two
                // lines.
                ArrayList array = CsvParser.ParseLine(line, this.Separator);
                if (array == null || array.Count == 0)
                    continue;

                if (readedstrings == 0)
                {
                    dataiterator = array[0] as string;
                    dataiterator = dataiterator.Trim();
                }
                else
                {
                    columns = array.ToArray(typeof(string)) as string[];

                    break;
                }

                readedstrings++;
            }

        }
        if ((dataiterator == null) || (dataiterator == String.Empty))
            throw new System.Exception("Ошибка обработки шаблона 'Документ.csv'. Не найден источник записей документа. Задайте источник записей в начале шаблона, например, '{Document.CurrentItems}'.");
        if (columns == null)
            throw new System.Exception("Ошибка обработки шаблона 'Документ.csv'. Не найден список полей. Задайте список полей второй строкой шаблона, например, '{Item.Product.Barcode};{Item.CurrentQuantity}'.");

        string _docName = doc.Name;
        if (_docName == null || _docName == String.Empty)
            _docName = String.Format("Документ {0}", DateTime.Now.ToString("dd.MM.yyyy HH.mm"));
        else
        {
            char[] chrs = new char[System.IO.Path.InvalidPathChars.Length + 3];
            System.IO.Path.InvalidPathChars.CopyTo(chrs, 0);
            chrs[System.IO.Path.InvalidPathChars.Length] = '\\';
            chrs[System.IO.Path.InvalidPathChars.Length + 1] = ':';
            chrs[System.IO.Path.InvalidPathChars.Length + 2] = '/';
            foreach (char ch in chrs)
                _docName = _docName.Replace(ch, '.');
        }

        Session.ActiveSession.SetWithoutEvent("Document", doc);


        // The file is only created, and progress only reported, when the iterator expression
        // resolves to an IEnumerable.
        string outputfilename = Path.Combine(DownloadConvertFolder, _docName+".csv");

        IEnumerable resultcollection = Session.ActiveSession.FindTemplateValue(dataiterator) as IEnumerable;
        if (resultcollection != null)
        {
            using (StreamWriter streamWriter = new StreamWriter(outputfilename, false, GetEncoding()))
            {
                foreach (var item in resultcollection)
                {
                    Session.ActiveSession.SetWithoutEvent("Item", item);
                    string[] rowvalues = new string[columns.Length];
                    // Empty column expressions leave a null cell, which String.Join writes as an
                    // empty field.
                    for (int j = 0; j < columns.Length; j++)
                    {
                        string column = columns[j];
                        if ((column != null) && (column != string.Empty))
                        {
                            // A value containing a quote, ';' or ',' is wrapped, with its quotes
                            // doubled, so 1,5 becomes "1,5".
                            string val = Convert.ToString(Session.ActiveSession.FindTemplateValue(column));
                            bool needquotes = false;
                            if (val.IndexOf('\"') >= 0)
                            {
                                needquotes = true;
                                val = val.Replace("\"", "\"\"");
                            }
                            if (val.IndexOf(';') >= 0)
                                needquotes = true;
                            if (val.IndexOf(',') >= 0)
                                needquotes = true;
                            if (needquotes)
                                val = "\"" + val + "\"";
                            rowvalues[j] = val;
                        }
                    }
                    streamWriter.WriteLine(String.Join(this.Separator.ToString(), rowvalues));
                }
            }
            OnProgress(1, String.Format("Документ '{0}' преобразован в файл '{1}'.", doc.Name, Path.GetFileName(outputfilename)), false);
        }
    }

    /// <summary>
    /// Uses the template named after the document type, else the shared "Документ.csv" without
    /// checking that it exists. If it is missing, opening it in ConvertDocumentWithTemplate throws
    /// FileNotFoundException.
    /// </summary>
    public override void ConvertDocumentDownload(Document doc)
    {
        string templatefilename = Path.Combine(DownloadTemplatesFolder, doc.DocumentTypeName + ".csv");
        if (!File.Exists(templatefilename))
        {
            templatefilename = Path.Combine(DownloadTemplatesFolder, "Документ.csv");
        }

        ConvertDocumentWithTemplate(doc, templatefilename);
    }
}
}
