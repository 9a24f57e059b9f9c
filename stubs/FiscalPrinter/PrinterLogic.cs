// Stand-in for the fiscal printer (a device, not rebuilt here): the printer's state and the answer
// to each command line. Every answer is worked out from what the printer was sent before: the
// claim, the receipt and its totals, the stored settings, the journal of what it printed, the
// fiscal memory records of its day reports and its clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Telbetec.Stubs
{
    public sealed class PrinterLogic
    {
        /// <summary>Error codes of the printer, named in the bundle's Defs\ErrorList.</summary>
        public const int Ok = 0, UnknownCommand = 1, WrongState = 2, WrongValue = 3, NotFound = 4;

        enum eReceipt { None, Fiscal, NonFiscal }

        static readonly CultureInfo s_Inv = CultureInfo.InvariantCulture;

        readonly object m_Lock = new object();
        bool m_bClaimed;
        bool m_bTraining;
        eReceipt m_Receipt;
        decimal m_Total, m_Paid;
        int m_ReceiptNo, m_ZNumber, m_DayReceipts;
        decimal m_DayTotal, m_GrandTotal;
        TimeSpan m_ClockOffset;
        string m_FiscalId;
        bool m_bInspection;
        int m_LogRead;
        int m_SegmentFrom = 1, m_SegmentTo;
        int m_BackupLine;
        readonly Dictionary<string, string> m_Settings = new Dictionary<string, string>();
        readonly Dictionary<string, decimal> m_VatTotals = new Dictionary<string, decimal>();
        readonly List<string> m_Log = new List<string>();
        readonly List<string[]> m_FiscalMemory = new List<string[]>();
        readonly List<int> m_ReceiptStart = new List<int>();
        readonly List<int> m_DayStart = new List<int> { 1 };

        /// <summary>The journal: every line the printer printed, as "kind\tvalue\t…".</summary>
        public List<string> Journal { get; } = new List<string>();

        /// <summary>What the customer display shows.</summary>
        public string Display { get; private set; } = "";

        DateTime Now { get { return DateTime.Now + m_ClockOffset; } }

        /// <summary>Answers one request line (without its trailer) with one reply line.</summary>
        public string Answer(string f_Request)
        {
            string[] fields = f_Request.Split('\t');
            if (fields.Length < 2 || fields[1] != "REQ")
                return fields[0] + "\tRSP\t" + WrongValue;
            string[] values = fields.Skip(2).ToArray();
            List<string> result = new List<string>();
            int error;
            lock (m_Lock)
            {
                try
                {
                    error = (fields[0] == "Claim" || m_bClaimed) ? Execute(fields[0], values, result) : WrongState;
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    error = WrongValue;
                }
            }
            if (error != Ok)
                result.Clear();
            return fields[0] + "\tRSP\t" + error + (result.Count > 0 ? "\t" + string.Join("\t", result) : "");
        }

        static decimal Amount(string f_Value) { return decimal.Parse(f_Value, NumberStyles.Number, s_Inv); }
        static string Amount(decimal f_Value) { return f_Value.ToString("0.00", s_Inv); }
        string Stamp() { return Now.ToString("ddMMyyyyHHmmss", s_Inv); }

        void Print(string f_Kind, params string[] f_Values)
        {
            Journal.Add(f_Kind + (f_Values.Length > 0 ? "\t" + string.Join("\t", f_Values) : ""));
        }

        void AddToReceipt(decimal f_Amount, string f_Vat)
        {
            m_Total += f_Amount;
            m_VatTotals[f_Vat] = (m_VatTotals.TryGetValue(f_Vat, out decimal sum) ? sum : 0) + f_Amount;
        }

        int BeginReceipt(eReceipt f_Kind, List<string> f_Result)
        {
            if (m_Receipt != eReceipt.None)
                return WrongState;
            m_Receipt = f_Kind;
            m_Total = m_Paid = 0;
            m_ReceiptNo++;
            m_ReceiptStart.Add(Journal.Count + 1);
            Print("Header", m_ReceiptNo.ToString(s_Inv), Now.ToString("ddMMyyyy", s_Inv), Now.ToString("HHmmss", s_Inv));
            if (f_Kind == eReceipt.Fiscal)
                f_Result.Add(m_ReceiptNo.ToString(s_Inv));
            return Ok;
        }

        int EndReceipt(List<string> f_Result)
        {
            if (m_Receipt != eReceipt.Fiscal || m_Paid < m_Total)
                return WrongState;
            Print("End", m_ReceiptNo.ToString(s_Inv));
            m_Receipt = eReceipt.None;
            m_DayTotal += m_Total;
            m_GrandTotal += m_Total;
            m_DayReceipts++;
            f_Result.Add(m_ReceiptNo.ToString(s_Inv));
            return Ok;
        }

        /// <summary>A journal line in the form the journal type asks for: D decoded fields, T text
        /// with two flag characters, R the text's bytes in hex, X plain text.</summary>
        string JournalLine(string f_Type, int f_nLine)
        {
            string entry = Journal[f_nLine - 1];
            string text = entry.Replace('\t', ' ');
            switch (f_Type)
            {
                case "D": return entry;
                case "T": return (entry.StartsWith("Item") ? "01" : "00") + text;
                case "R": return Convert.ToHexString(Encoding.UTF8.GetBytes(text));
                case "X": return text;
            }
            throw new FormatException();
        }

        int ReadLine(string f_Type, int f_nLine, int f_nFirst, int f_nLast, List<string> f_Result)
        {
            if (f_nLine < f_nFirst || f_nLine > f_nLast || f_nLine > Journal.Count)
                return NotFound;
            f_Result.Add(JournalLine(f_Type, f_nLine));
            return Ok;
        }

        int Boundary(List<int> f_Starts, int f_nIndex, List<string> f_Result)
        {
            if (f_nIndex < 1 || f_nIndex > f_Starts.Count)
                return NotFound;
            int last = f_nIndex < f_Starts.Count ? f_Starts[f_nIndex] - 1 : Journal.Count;
            f_Result.Add(f_Starts[f_nIndex - 1].ToString(s_Inv));
            f_Result.Add(last.ToString(s_Inv));
            return Ok;
        }

        int Store(string f_Key, string f_Value)
        {
            m_Settings[f_Key] = f_Value;
            return Ok;
        }

        int Read(string f_Key, List<string> f_Result, params string[] f_Before)
        {
            if (!m_Settings.TryGetValue(f_Key, out string value))
                return NotFound;
            f_Result.AddRange(f_Before);
            f_Result.AddRange(value.Split('\t'));
            return Ok;
        }

        int Execute(string f_Cmd, string[] v, List<string> r)
        {
            bool fiscal = m_Receipt == eReceipt.Fiscal;
            bool idle = m_Receipt == eReceipt.None;
            switch (f_Cmd)
            {
                case "Claim":
                    m_bClaimed = true;
                    m_Log.Add("Claim\t" + Stamp() + "\t");
                    return Ok;
                case "Release":
                    m_bClaimed = false;
                    return Ok;
                case "ResetPrinter":
                    m_Receipt = eReceipt.None;
                    return Ok;

                // receipts
                case "BeginFiscalReceipt":
                    return BeginReceipt(eReceipt.Fiscal, r);
                case "PrintRecItem":
                case "PrintRecItemBatch":
                case "PrintRecItemVoid":
                    if (!fiscal) return WrongState;
                    decimal price = Amount(v[1]) * Amount(v[2]);
                    AddToReceipt(f_Cmd == "PrintRecItemVoid" ? -price : price, v[3]);
                    Print(f_Cmd == "PrintRecItemVoid" ? "ItemVoid" : "Item", v[0], v[1], v[2], v[3]);
                    return Ok;
                case "PrintRecItemRefund":
                case "PrintRecItemRefundVoid":
                    if (!fiscal) return WrongState;
                    AddToReceipt(f_Cmd == "PrintRecItemRefund" ? -Amount(v[1]) : Amount(v[1]), v[2]);
                    Print("Refund", v[0], v[1], v[2]);
                    return Ok;
                case "PrintRecItemAdjustment":
                case "PrintRecItemAdjustmentVoid":
                    if (!fiscal) return WrongState;
                    // Adjustment type 1 is a discount, 2 a surcharge; the void reverses it.
                    decimal adjust = (v[0] == "1" ? -1 : 1) * (f_Cmd.EndsWith("Void") ? -1 : 1) * Amount(v[2]);
                    AddToReceipt(adjust, v[3]);
                    Print("Adjustment", v[1], Amount(adjust), v[3]);
                    return Ok;
                case "PrintRecPackageAdjustment":
                case "PrintRecPackageAdjustmentVoid":
                    if (!fiscal) return WrongState;
                    // The last value holds the VAT blocks "vat,amount;vat,amount".
                    foreach (string block in v[v.Length - 1].Split(';'))
                    {
                        string[] data = block.Split(',');
                        AddToReceipt((v[0] == "1" ? -1 : 1) * (f_Cmd.EndsWith("Void") ? -1 : 1) * Amount(data[1]), data[0]);
                    }
                    Print("PackageAdjustment", v[v.Length - 1]);
                    return Ok;
                case "PrintRecSubtotal":
                    if (!fiscal) return WrongState;
                    r.Add(Amount(m_Total));
                    return Ok;
                case "PrintRecTotal":
                    if (!fiscal) return WrongState;
                    if (Amount(v[0]) != m_Total) return WrongValue;
                    m_Paid += Amount(v[1]);
                    Print("Total", Amount(m_Total), v[1], v[2]);
                    r.Add(Amount(Math.Max(m_Total - m_Paid, 0)));
                    r.Add(Amount(Math.Max(m_Paid - m_Total, 0)));
                    return Ok;
                case "PrintRecMessage":
                    if (idle) return WrongState;
                    Print("Text", v[0]);
                    return Ok;
                case "PrintRecVoid":
                    if (!fiscal) return WrongState;
                    Print("Void", v[0]);
                    m_Receipt = eReceipt.None;
                    return Ok;
                case "EndFiscalReceipt":
                case "EndFiscalReceiptBatch":
                    return EndReceipt(r);
                case "GetTransactionStatus":
                    r.Add(((int)m_Receipt).ToString(s_Inv));
                    r.Add(Amount(m_Total));
                    return Ok;
                case "PrintRecCash":
                case "PrintRecCashType":
                    if (!idle) return WrongState;
                    Print("Cash", Amount(Amount(v[0])), v.Length > 1 ? v[1] : "");
                    return Ok;
                case "BeginNonFiscal":
                    return BeginReceipt(eReceipt.NonFiscal, r);
                case "EndNonFiscal":
                    if (m_Receipt != eReceipt.NonFiscal) return WrongState;
                    m_Receipt = eReceipt.None;
                    return Ok;
                case "PrintNormal":
                    if (m_Receipt != eReceipt.NonFiscal) return WrongState;
                    Print("Text", v[0]);
                    return Ok;
                case "PrintNonFiscal":
                    if (!idle) return WrongState;
                    Print("Text", v[0]);
                    return Ok;
                case "BeginTraining":
                case "EndTraining":
                    if (!idle || m_bTraining == (f_Cmd == "BeginTraining")) return WrongState;
                    m_bTraining = !m_bTraining;
                    return Ok;
                case "PrintBarCode":
                    Print("BarCode", v[0]);
                    return Ok;
                case "PrintDuplicateReceipt":
                    if (!idle) return WrongState;
                    if (m_ReceiptNo == 0) return NotFound;
                    Print("Duplicate", m_ReceiptNo.ToString(s_Inv));
                    return Ok;
                case "PrintCashInReceipt":
                case "PrintCashOutReceipt":
                    if (!idle) return WrongState;
                    Print(f_Cmd == "PrintCashInReceipt" ? "CashIn" : "CashOut", Amount(Amount(v[0])), v[1]);
                    r.Add((++m_ReceiptNo).ToString(s_Inv));
                    return Ok;

                // reports
                case "MakeDayReport":
                    if (!idle) return WrongState;
                    m_ZNumber++;
                    m_FiscalMemory.Add(new[] { m_ZNumber.ToString(s_Inv), m_bTraining ? "5" : "1", Stamp(),
                                               Amount(m_DayTotal) + ";" + m_DayReceipts.ToString(s_Inv) });
                    m_Log.Add("DayReport\t" + Stamp() + "\t" + m_ZNumber.ToString(s_Inv));
                    Print("DayReport", m_ZNumber.ToString(s_Inv), Amount(m_DayTotal));
                    r.Add(m_ZNumber.ToString(s_Inv));
                    r.Add(Amount(m_DayTotal));
                    m_DayTotal = 0;
                    m_DayReceipts = 0;
                    m_VatTotals.Clear();
                    m_DayStart.Add(Journal.Count + 1);
                    return Ok;
                case "PrintDayXReport":
                    if (!idle) return WrongState;
                    Print("XReport", Amount(m_DayTotal));
                    r.Add(Amount(m_DayTotal));
                    return Ok;
                case "PrintReport":
                    if (!idle) return WrongState;
                    if (int.Parse(v[1]) > int.Parse(v[2])) return WrongValue;
                    Print("Report", v[0], v[1], v[2]);
                    return Ok;
                case "CancelReport":
                case "CancelRest":
                    return Ok;
                case "ObtainProgress":
                    r.Add("100");
                    return Ok;

                // settings
                case "SetDate":
                    if (!idle) return WrongState;
                    m_ClockOffset = DateTime.ParseExact(v[0], "ddMMyyyyHHmmss", s_Inv) - DateTime.Now;
                    return Ok;
                case "GetDate":
                    r.Add(Stamp());
                    return Ok;
                case "SetHeader":
                case "SetTrailer":
                case "SetPaymentTypes":
                    // The printer has eight payment types.
                    if (f_Cmd == "SetPaymentTypes" && int.Parse(v[0]) > 8) return NotFound;
                    int.Parse(v[0]);
                    return Store(f_Cmd.Substring(3) + v[0], v[1]);
                case "GetHeaderLines":
                case "GetTrailerLines":
                    return Read((f_Cmd == "GetHeaderLines" ? "Header" : "Trailer") + v[0], r, v[0]);
                case "GetPaymentTypes":
                    return Read("PaymentTypes" + v[0], r, v[0]);
                case "SetUnique":
                case "SetPOSID":
                    return Store(f_Cmd, v[0]);
                case "SetVatTable":
                    if (!idle) return WrongState;
                    // Each value is one entry "code, type, rate".
                    foreach (string entry in v)
                    {
                        string[] data = entry.Split(", ");
                        if (data.Length != 3) return WrongValue;
                        Store("Vat" + data[0], data[1] + "\t" + data[2]);
                    }
                    return Ok;
                case "GetVatEntry":
                    return Read("Vat" + v[0], r, v[0]);
                case "SetProperty":
                    return Store("Property" + v[0], v[1]);
                case "GetProperty":
                    return Read("Property" + v[0], r);
                case "SetFontAttribute":
                    return Store("Font" + v[0], v[1] + "\t" + v[2]);
                case "GetFontAttribute":
                    return Read("Font" + v[0], r, v[0]);
                case "SetBitmap":
                    // "H" starts a bitmap (index, width, height), "D" adds a line of its data.
                    if (v[0] == "H")
                        return Store("Bitmap", string.Join("\t", v.Skip(1)));
                    if (v[0] != "D" || !m_Settings.ContainsKey("Bitmap")) return WrongState;
                    Convert.FromHexString(v[1]);
                    return Store("Bitmap", m_Settings["Bitmap"] + "\t" + v[1]);
                case "StoreAllBitmaps":
                    return m_Settings.Remove("Bitmap") ? Ok : NotFound;

                // counters and totals
                case "GetAcumulators":
                    r.Add(Amount(m_GrandTotal));
                    r.Add(Amount(m_DayTotal));
                    r.Add(m_DayReceipts.ToString(s_Inv));
                    return Ok;
                case "GetData":
                case "GetCounter":
                    // 1 receipt number, 2 day report number, 3 receipts today, 4 (data only) the date
                    string[] items = { m_ReceiptNo.ToString(s_Inv), m_ZNumber.ToString(s_Inv),
                                       m_DayReceipts.ToString(s_Inv), Now.ToString("ddMMyyyy", s_Inv) };
                    int item = int.Parse(v[0]);
                    if (item < 1 || item > (f_Cmd == "GetData" ? 4 : 3)) return NotFound;
                    if (f_Cmd == "GetData") r.Add(v[0]);
                    r.Add(items[item - 1]);
                    return Ok;
                case "GetTotalizer":
                    r.Add(v[0]);
                    r.Add(Amount(m_VatTotals.TryGetValue(v[0], out decimal vatSum) ? vatSum : 0));
                    return Ok;

                // inspection and log
                case "AffirmInspectionRequest":
                case "ResetInspectionRequest":
                    m_bInspection = f_Cmd == "AffirmInspectionRequest";
                    return Ok;
                case "GetInspectionRequest":
                    r.Add(m_bInspection ? "1" : "0");
                    return Ok;
                case "GetNextLogRecord":
                    if (m_LogRead >= m_Log.Count) return NotFound;
                    r.Add((m_LogRead + 1).ToString(s_Inv));
                    r.AddRange(m_Log[m_LogRead++].Split('\t'));
                    return Ok;

                // fiscal memory
                case "StoreFiscalID":
                    if (m_FiscalId != null) return WrongState;
                    m_FiscalId = v[0];
                    return Ok;
                case "SetFiscalMode":
                    m_bTraining = v[0] == "0";
                    return Ok;
                case "ReplaceFM":
                case "EraseFM":
                    if (m_FiscalId != null && f_Cmd == "EraseFM") return WrongState;
                    m_FiscalMemory.Clear();
                    return Ok;
                case "GetFmTableHeader":
                    // Flags: 1 fiscalized, 2 training, 4 memory holds records.
                    r.Add(((m_FiscalId != null ? 1 : 0) | (m_bTraining ? 2 : 0) | (m_FiscalMemory.Count > 0 ? 4 : 0)).ToString(s_Inv));
                    r.Add((m_FiscalId ?? "") + ";" + m_FiscalMemory.Count.ToString(s_Inv));
                    return Ok;
                case "GetFmTableRecord":
                    int record = int.Parse(v[0]);
                    if (record < 1 || record > m_FiscalMemory.Count) return NotFound;
                    r.AddRange(m_FiscalMemory[record - 1]);
                    return Ok;

                // journal
                case "ExportJournal":
                case "GetJournalLinesData":
                    return ReadLine(v[0], int.Parse(v[1]), 1, Journal.Count, r);
                case "PrintJournalContent":
                    // printed again, so nothing comes back
                    return ReadLine("X", int.Parse(v[0]), 1, Journal.Count, new List<string>());
                case "GetJournalSegmentLine":
                    return ReadLine(v[0], m_SegmentFrom + int.Parse(v[1]) - 1, m_SegmentFrom, m_SegmentTo, r);
                case "OpenJournalSegment":
                    m_SegmentFrom = int.Parse(v[0]);
                    m_SegmentTo = int.Parse(v[1]);
                    return m_SegmentFrom < 1 || m_SegmentTo < m_SegmentFrom ? WrongValue : Ok;
                case "CloseJournalSegment":
                    m_SegmentTo = 0;
                    return Ok;
                case "ClearJournal":
                    if (!idle) return WrongState;
                    Journal.Clear();
                    m_ReceiptStart.Clear();
                    m_DayStart.Clear();
                    m_DayStart.Add(1);
                    return Ok;
                case "ConfirmJournalStorageContent":
                case "AsyncExportJournal":
                    m_BackupLine = Journal.Count;
                    return Ok;
                case "SyncExportJournal":
                    m_BackupLine = Journal.Count;
                    r.Add(m_BackupLine.ToString(s_Inv));
                    return Ok;
                case "GetJournalStorageInfo":
                    r.Add(Journal.Count.ToString(s_Inv));
                    r.Add((10000 - Journal.Count).ToString(s_Inv));
                    return Ok;
                case "GetJournalBackupInfo":
                    r.Add(m_BackupLine.ToString(s_Inv));
                    return Ok;
                case "GetBusinessDayJournalInfo":
                    return Boundary(m_DayStart, int.Parse(v[0]), r);
                case "GetDocumentJournalInfo":
                    return Boundary(m_ReceiptStart, int.Parse(v[0]), r);
                case "RetrieveRecBoundary":
                    return Boundary(m_ReceiptStart, m_ReceiptStart.Count, r);

                // display and device
                case "ClearDisplay":
                    Display = "";
                    return Ok;
                case "DisplayTextAt":
                    int.Parse(v[0]);
                    int.Parse(v[1]);
                    Display = v[2];
                    return Ok;
                case "CutPaper":
                    Print("Cut");
                    return Ok;
                case "OpenDrawer":
                case "SoundImmediate":
                    return Ok;
            }
            return UnknownCommand;
        }
    }
}
