/*
 * Shared base for reply items: it parses the header of a tab-separated device reply and hands the
 * remaining fields to the subclass's ProcessData. The field count, the command name from
 * CommandInfo and the error code are checked in that order, and any failure throws a
 * FiStoreException tagged with the item's response code.
 */
using System;

using Telbetec.Utils;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
  /// <summary>
  /// IRspItem implementer, it will not be inherited from IRspItem!!
  /// </summary>
  internal abstract class SimpleRspItem
  {
    protected const char c_ItemSeparator = '\t';
    protected const string c_PacketTrailer = "\n";
    protected const string c_FiscalPrnResp = "RSP";
    protected const string c_Namespace = "";

    protected string m_PrnCmdName;
    protected ReqRspCode m_RspCode;
    protected int m_nErrorCode;

    public SimpleRspItem(ReqRspCode f_Code, int f_nErrorCode)
    {
      m_RspCode = f_Code;
      m_PrnCmdName = CommandInfo.GetPrnCmdName(f_Code);
      m_nErrorCode = f_nErrorCode;
    }

		public virtual void Dispose()
		{
      m_RspCode = ReqRspCode.None;
      m_PrnCmdName = null;
    }

    public virtual int ErrorCode
    { get{ return m_nErrorCode; } }

    public virtual Exception ErrorExcept
    { get { return null; } }
    
    public virtual bool IsError
    { get { return ErrorCode != 0; } }

    /// <summary>
    /// Always throws, so callers need no return after it.
    /// </summary>
    protected virtual void ThrowResponseError(eFiStoreExceptErr f_ExceptType, params string[] f_Params)
    { throw new FiStoreException(f_ExceptType, m_RspCode, DeviceCode.Unknown, eFiStoreExceptOperation.ProcessFP_Rsp, f_Params); }

    /// <summary>
    /// Example: for "CMD\tRSP\t0\tA\tB\n", with CMD as this item's command name, the trailing
    /// newline is removed, the error code becomes 0, and fields A and B are passed from index 3. A
    /// reply of exactly three fields skips ProcessData.
    /// </summary>
    public virtual void Init(string f_Message, IReqItem f_ReqItem)
    {
      if (f_Message.EndsWith(c_PacketTrailer))
        f_Message = f_Message.Remove(f_Message.Length - c_PacketTrailer.Length);          

      string[] saData = f_Message.Split(c_ItemSeparator);

      if (saData.Length < 3) ThrowResponseError(eFiStoreExceptErr.FP_Rsp_NotMinDataCnt, saData.Length.ToString());

      if (!saData[0].Equals(m_PrnCmdName))
                ThrowResponseError(eFiStoreExceptErr.FP_Rsp_WrongRspCmd, saData[0]);

      if (!saData[1].Equals(c_FiscalPrnResp))
                ThrowResponseError(eFiStoreExceptErr.FP_Rsp_WrongRSPstr, saData[1]);

      try
      {
        m_nErrorCode = int.Parse(saData[2]);
      }
      catch
      {
        ThrowResponseError(eFiStoreExceptErr.FP_Rsp_WrongErrCode, saData[2]);
      }

      if (saData.Length > 3)
        ProcessData(saData, 3);
    }

    public virtual ReqRspCode RspCode
    { get { return m_RspCode; } }

    public virtual bool HasChildren
    { get { return false; } }
    
    /// <summary>
    /// Always throws, whatever item is passed.
    /// </summary>
    public virtual void SetErrorItem(IRspItem f_RspItem)
    {
      throw new FiStoreException(eFiStoreExceptErr.InitRspError, null, eFiStoreExceptOperation.ProcessFP_Rsp);
    }


    protected abstract void ProcessData(string[] f_RspValues, int f_nProcessed);
  }

}
