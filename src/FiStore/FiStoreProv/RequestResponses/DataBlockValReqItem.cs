/*
 * Wraps a request item that already holds its values, so its printer command can be sent again as
 * a fixed line with extra time allowed. The constructor takes the wrapped item's message once and
 * stores it. FillMessage returns that stored line, data lookups go to the wrapped item, and
 * AddResponseIdent turns the line's tab-separated fields back into XML. The base constructor runs
 * first, so timeouts read from the code's config file get the added time on top.
 */
using System;
using System.Xml;
using System.Diagnostics;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
    [DebuggerDisplay("DataBlockValReqItem: Type = {ReqCode}")]
    class DataBlockValReqItem : SimpleReqItem
    {
        /// <summary>
        /// The line taken from the wrapped item; it stays null after the protected constructor or
        /// when the wrapped item's FillMessage yields null, as GroupReqItem's does.
        /// </summary>
        protected string m_PrinterCommand;
        protected IReqItem m_ReqItem;

        /// <summary>
        /// Leaves no wrapped item and no command, which makes RootRequest true.
        /// </summary>
        protected DataBlockValReqItem(ReqRspCode f_Code) : base(f_Code) { }

        public DataBlockValReqItem(IReqItem f_ReqItem, int f_nAddTime)
            : base(f_ReqItem.ReqCode)
        {
            // The line is captured now, so values the wrapped item receives later never reach this
            // command.
            f_ReqItem.FillMessage(out m_PrinterCommand);
            m_ReqItem = f_ReqItem;
            // Both printer-type timeouts get the extra time, so it applies whichever branch the
            // TimeOut getter takes.
            m_TimeOutMatrix += f_nAddTime;
            m_TimeOutThermo += f_nAddTime;
        }

        public override bool FillMessage(out string Message)
        {
            Message = m_PrinterCommand;
            // An empty or null command reports failure while still handing back the stored string.
            return !String.IsNullOrEmpty(m_PrinterCommand);
        }

        public override bool RootRequest
        {
            get { return m_PrinterCommand == null; }
        }

        public override string GetDataValue(string f_ValueName)
        {
            // Lookups answer from the wrapped item when there is one, otherwise from this item's
            // own values.
            if (m_ReqItem != null)
                return m_ReqItem.GetDataValue(f_ValueName);
            return base.GetDataValue(f_ValueName);
        }

        /// <summary>
        /// Fields are written only for ident mode 1 (attributes) or 2 (elements), and only when the
        /// ident has a Head part. Example: ident "2\tHead:Id;Sum" with command "CMD\tREQ\t7\t9\n"
        /// appends elements Id = 7 and Sum = 9.
        /// </summary>
        public override void AddResponseIdent(XmlNode f_Node, string f_Namespace, string f_IdentType)
        {
            if (RootRequest)
            {
                base.AddResponseIdent(f_Node, f_Namespace, f_IdentType);
                return;
            }
            if (String.IsNullOrEmpty(f_IdentType) || String.IsNullOrEmpty(m_PrinterCommand)) return;
            // Drops the trailing newline, then skips command name and "REQ": Head[i] maps to field
            // i + 2, and names past the last field are not written.
            string[] arrRespText = m_PrinterCommand.Trim('\n').Split('\t');
            if (arrRespText.Length < 3) return;
                
            string[] IdentArray = f_IdentType.Split('\t');
            int[] Values = new int[IdentArray.Length];
            string[] Head = null;
            string Encapsule = null;
            for (int i = 0; i < Values.Length; i++)
            {
                // Every tab part is tried as a number, but only the first part's number picks the
                // mode; Head and Encapsule parts parse as 0.
                try { Values[i] = int.Parse(IdentArray[i]); }
                catch { Values[i] = 0; }
                string[] ary = IdentArray[i].Split(':');
                if (ary.Length == 2)
                {
                    switch (ary[0])
                    {
                        case "Head":
                            Head = ary[1].Split(';');
                            break;
                        case "Encapsule":
                            Encapsule = ary[1];
                            break;
                    }
                }
            }
            if (Head == null) return;
            if (!String.IsNullOrEmpty(Encapsule))
            {
                // Encapsule wraps all written fields in one new element in the given namespace.
                XmlNode newNode = f_Node.OwnerDocument.CreateElement(Encapsule, f_Namespace);
                f_Node.AppendChild(newNode);
                f_Node = newNode;
            }
            for (int i = 0; i < Head.Length && i + 2 < arrRespText.Length; i++)
            {
                if (!String.IsNullOrEmpty(Head[i]))
                {
                    if (Values[0] == 1)
                    {
                        XmlAttribute newAttr = f_Node.OwnerDocument.CreateAttribute(Head[i]);
                        newAttr.Value = arrRespText[i + 2];
                        f_Node.Attributes.Append(newAttr);
                    }
                    else if (Values[0] == 2)
                    {
                        XmlNode newNode = f_Node.OwnerDocument.CreateElement(Head[i], f_Namespace);
                        string strVal = arrRespText[i + 2];
                        if (strVal != null)
                            newNode.InnerText = strVal;
                        f_Node.AppendChild(newNode);
                    }
                }
            }
        }
    }
}
