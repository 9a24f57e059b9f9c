using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Codes are grouped by device range: 1xxxx service point, 2xxxx fiscal printer, 3xxxx fiscal
	/// memory, 4xxxx journal, 5xxxx display and printer devices. The values are the numeric command
	/// codes matched in the child configuration, so they must not change.
	/// </summary>
	internal enum ReqRspCode
	{
		None =             0,
		
		ConnectServicePoint =       10001,
		DisconnectServicePoint =    10002,
		
		//FiscalPrinter classes and requests
		PrinterState =              10100,
		Claim =          10101,
		Release =           10102,
		ReleaseWithForce =          10103,
		GetGranted =                10104,
		
		GetVersionInfo =                       10201,
		
		/// <summary>
		/// Marks the start of the fiscal printer command range; its value sits just below
		/// ResetPrinter.
		/// </summary>
		FiscalPrinterCmdStart =             20000,
		ResetPrinter =                      20001,  //20001
		
		// FiscalReceipt class requests
		FiscalReceipt =               20100,
		BeginFiscalReceipt =              20101,
		EndFiscalReceipt =                   20102, //20102
		PrintRecItem =                    20103, //20103
		PrintRecTotal =                   20104,
		PrintRecMessage =                 20105, //20105
		PrintRecItemVoid =                20106,
		PrintRecItemRefund =              20107,
		PrintRecItemRefundVoid =          20108,
		PrintRecSubtotal =                20109, //20109
		PrintRecVoid =                    20110, //20110
		GetTransactionStatus =            20111, //20111
		PrintRecItemAdjustment =          20112, //20112
		PrintRecItemAdjustmentVoid =      20113, //20113
		PrintRecPackageAdjustment =       20114, //20114
		PrintRecPackageAdjustmentVoid =   20115, //20115
		PrintRecCash =                    20116, //20116
		
		BeginNonFiscal =     20117,
		EndNonFiscal =       20118,
		
		BeginTraining =      20119,
		EndTraining =        20120,
		
		PrintBarCode =        20121,
		PrintDuplicateReceipt =           20122, //20122
		
		PrintNormal =                     20123, //20123
		PrintRecCashType =                20124, //20124
		
		
		PrintNonFiscal =               20190,
		PrintCashInReceipt =          20191,
		PrintRecItemBatch =              20192, //20192 (the request code values changed)
		EndFiscalReceiptBatch =              20193, //20193
		
		PrintCashOutReceipt =              20194, //20194
		
		// FP class requests
		MakeDayReport =                    20201, //20201
		PrintDayXReport =                  20202, //20202
		PrintReport =                    20203, //20203
		
		CancelReport =                 20204, //20204
		
		ObtainProgress =                 20205, //20205
		
		CancelRest =                       20206, // 20206
		
		SetUnique =                          20301, //20301
		SetDate =                       20302,  //20302
		SetHeader =                       20303, //20303
		SetPOSID =                       20304,  //20304
		SetVatTable =                    20305, //20305
		GetVatEntry =                       20306, //20306
		GetDate =                        20307,  //20307
		SetProperty =                       20308, //20308
		GetProperty =                       20309, //20309
		
		SetTrailer =                    20310, //20310
		SetBitmap =                         20311,
		GetFontAttribute =              20312,
		SetFontAttribute =              20313,
		StoreAllBitmaps =                    20314, //20314
		
		GetHeaderLines =                20315,
		GetTrailerLines =                20316,
		
		SetPaymentTypes =               20317,
		GetPaymentTypes =             20318,
		
		GetAcumulators =                 20400,
		
		GetData =                      20401,
		GetCounter =                    20402,
		GetTotalizer =                     20403, //20403
		
		AffirmInspectionRequest =          20901, //20901
		ResetInspectionRequest =           20902,
		GetInspectionRequest =             20903,
		GetNextLogRecord =                 20912, //20912
		
		// FiscalMemory class requests
		StoreFiscalID =                    30001, //30001
		SetFiscalMode =               30002,
		ReplaceFM =                       30003,
		EraseFM =                       30004,
		
		GetFmTableHeader =                 30101,
		GetFmTableRecord =                 30102, //30102
		
		// EJournal class request codes
		ExportJournal =                      40001, //40001
		ClearJournal =                 40002,
		ConfirmJournalStorageContent =     40003, //CorrectFreeSpace
		AsyncExportJournal =                 40004, //40004
		SyncExportJournal =                  40005,
		GetJournalStorageInfo =            40101,
		GetBusinessDayJournalInfo =        40102,
		GetJournalLinesData =              40103,
		GetDocumentJournalInfo =           40104,
		PrintJournalContent =              40105,
		RetrieveRecBoundary =              40106, // added 25.9.2009
		
		GetJournalBackupInfo =            40201,
		OpenJournalSegment =               40202,
		CloseJournalSegment =              40203,
		GetJournalSegmentLine =            40204,
		
		//CDisplay class request
		ClearDisplay =                  50001,
		DisplayTextAt =              50002,
		
		//PrinterDevice class request
		CutPaper =                     50101,
		OpenDrawer =                    50102,
		SoundImmediate =             50103,
		
		/// <summary>
		/// Upper bound marker placed after all real request codes.
		/// </summary>
		LastPrinterRequest =          70000
	}
	
	
	/// <summary>
	/// Selects whether the request name or the response name is looked up for a code.
	/// </summary>
	internal enum eReqRspQstType {None = 0, Request = 1, Response = 2}
	
	internal interface IRspItem: IDisposable
	{
		bool HasChildren{get;}
		
		/// <summary>
		/// fills the response XML
		/// </summary>
		/// <param name="f_SrcDoc">the destination document
		/// to create a new node</param>
		/// <param name="f_Node">output xml node</param>
		void FillXml(XmlDocument f_SrcDoc, out XmlNode f_Node);
		
		/// <summary>
		/// Returns request code
		/// </summary>
		ReqRspCode RspCode{get;}
		
		/// <summary>
		/// The method initiates the class instance
		/// </summary>
		/// <param name="f_Message">a message string with binary protocol</param>
		/// <param name="f_ReqItem">a request to which a response must be initiated</param>
		void Init(string f_Message, IReqItem f_ReqItem);
		/// <summary>
		/// Property indicates whether there is a data
		/// that must be set in the result xml
		/// </summary>
		bool ContainsData{get;}
		
		/// <summary>
		/// Lets a parent take in a failed child response so its error travels up with the group.
		/// </summary>
		void SetErrorItem(IRspItem f_RspItem);
		/// <summary>
		/// Position of the failing child in the group, or -1 when there are no children.
		/// </summary>
		int GetChildErrorPos();
		int ErrorCode{get;}
		Exception ErrorExcept{get;}
		bool IsError{get;}
		/// <summary>
		/// When set, a group with fewer than two children is reported as failed.
		/// </summary>
		bool BreakGroup{get;}
	}
	
	
	internal enum eStateResponse
	{
		Free = 0,
		Occupied = 1,
		Busy = 2,
		Ready = 3,
		TimeOut = 4,
		Broken = 5
	}
	
	/// <summary>
	/// A request from the till, split into request items that are read by index.
	/// </summary>
	internal interface IRtlRequest: IDisposable
	{
		int Count{get;}
		/// <summary>
		/// Property returns the requestCode
		/// The code in the node doesn't mean it - all internal Dvc Request
		/// has Device code!
		/// </summary>
		ReqRspCode RequestCode{get;}
		IReqItem GetRequestItem(int Index);
		void Init(XmlNodeList f_NodeList);
	}
	
	/// <summary>
	/// Collects the response items for one request and turns them into the response document.
	/// </summary>
	internal interface IRtlResponse: IDisposable
	{
		/// <summary>
		/// The method fills the response stream with
		/// </summary>
		/// <param name="f_RspDocument"></param>
		void FillResponse(out string f_RspDocument);
		int Count{get;}
		bool IsError{get;}
		ReqRspCode ResponseCode{get;}
		IRspItem GetResponseItem(int Index);
		void AddResponseItem(IRspItem f_RspItem);
		DeviceCode DeviceType{get;}
	}
}
