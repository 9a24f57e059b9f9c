/*
 * Tracks which service point has claimed the single device, using static state shared by every
 * ServiceStatus instance. An instance is built for a service point from its POS identification
 * XML. Claim then takes the free slot, and Release gives it back only when the device reports
 * itself free; Remove and ConnectionBroken clear the slot unconditionally. SetDevice must supply
 * the device state before GetState, IsReady or Processing can report on a claimed device.
 */
using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv
{
  internal sealed class ServiceStatus
  {
    /// <summary>
    /// The one claimed instance; null means free.
    /// </summary>
    static ServiceStatus s_ClaimedService = null;
    static IDeviceState s_DeviceState = null;
    /// <summary>
    /// Set when a connection breaks while something was claimed; cleared by the next Claim or by
    /// Dispose.
    /// </summary>
    static bool s_bBroken=false;

    DateTime m_LastActivity;
    object m_ServicePoint;
    int m_nSchemaVersion;
    string m_PosId;
    string m_OperatorId;
		

    public static bool IsFree
    { get{ return (s_ClaimedService==null); } }

    public static bool IsTimeOut
    { get{ return false; } } //for now, reconnect is not implemented

    public static bool IsBroken
    { get{ return s_bBroken; } }

    public static object ClaimedServicePoint
    { get{ return s_ClaimedService==null?null:s_ClaimedService.ServicePoint; } }

    public static int ClaimedSchemaVersion
    { get{ return s_ClaimedService==null?-1:s_ClaimedService.SchemaVersion; } }
    
    public static string ClaimedPosId
    { get{ return s_ClaimedService==null?null:s_ClaimedService.PosId; } }

    public static string ClaimedOperatorId
    { get{ return s_ClaimedService==null?null:s_ClaimedService.OperatorId; } }

    /// <summary>
    /// Broken is recorded only if a service was claimed; the slot is freed either way.
    /// </summary>
    public static void ConnectionBroken()
    {
      s_bBroken = (s_ClaimedService!=null);
      s_ClaimedService = null;
    }

    public static void SetDevice(IDeviceState f_DeviceState)
    { s_DeviceState = f_DeviceState; }

    /// <summary>
    /// Resets all shared state, including the device and the broken flag, so the slot is free
    /// again.
    /// </summary>
    public static void Dispose()
    {
      s_ClaimedService = null;
      s_DeviceState = null;
      s_bBroken = false;
    }



    internal ServiceStatus(object f_ServicePoint, XmlNode f_PosIdent)
    {
      m_ServicePoint = f_ServicePoint;
      SetActive();
      m_nSchemaVersion = -1;
      m_PosId = null;
      m_OperatorId = null;
      SendFreed = false;
      // get POS Ident. and Operator Ident.
      foreach(XmlNode Chld in f_PosIdent)
      {
        // If an element repeats, its last occurrence wins.
        switch (Chld.Name)
        {
          case "PosId": m_PosId = Chld.InnerText;
            break;
          case "OperatorId": m_OperatorId = Chld.InnerText;
            break;
        }
      }
			// check schema version
      foreach(XmlAttribute Attr in f_PosIdent.Attributes)
      {
        if (Attr.Name == "schemaVersion")
					try
					{
						// Example: "2.5" gives 2005 and "3" gives 3; three or more parts leave the
						// value at -1, and non-numeric text also sets it to -1.
						string[] parts = Attr.Value.Split('.');
						if (parts.Length == 2)
              // the correct string schemaVersion="1.xxx" or "2.xxx"
							m_nSchemaVersion = int.Parse(parts[0])*1000 + int.Parse(parts[1]);
						else if (parts.Length == 1)
              // e.g. for frinc. POS schemaVersion == "3"
							m_nSchemaVersion = int.Parse(parts[0]);
					}
					catch
					{
						m_nSchemaVersion = -1;
					} //invalid value, should be an integer
      }

      // test if all needed Params are set
      if (m_OperatorId == null)
        throw new FiStoreException(eFiStoreExceptErr.User_MissingOperatorIdElement, ReqRspCode.ConnectServicePoint, DeviceCode.Controller, eFiStoreExceptOperation.ProcessingXml);

      if (m_PosId == null)
        throw new FiStoreException(eFiStoreExceptErr.User_MissingPosIdElement, ReqRspCode.ConnectServicePoint, DeviceCode.Controller, eFiStoreExceptOperation.ProcessingXml);
    }

    internal int SchemaVersion
    { get{ return m_nSchemaVersion; } }

    internal string PosId
    { get{ return m_PosId; } }

    internal string OperatorId
    { get{ return m_OperatorId; } }

    internal void SetActive()
    { m_LastActivity = System.DateTime.Now; }

    internal object ServicePoint
    { get{ return m_ServicePoint ; } }

    public bool SendFreed
    { get; set; }

    /// <summary>
    /// Compares the stored objects by reference, so two instances made for the same service point
    /// object both count as claimed.
    /// </summary>
    internal bool IsClaimed
    { get{ return ClaimedServicePoint == m_ServicePoint; } }

    /// <summary>
    /// Checks run in priority order: Broken, TimeOut (always false), Free, then Ready or Busy from
    /// the device when this service point holds the claim, otherwise Occupied. Item counts stay 0
    /// except in the claimed case.
    /// </summary>
    internal  eStateResponse GetState(out int f_nCurrentItem, out int f_nItemCount)
    {
      f_nCurrentItem = f_nItemCount = 0;
      if (IsBroken)
        return eStateResponse.Broken;
      if (IsTimeOut)
        return eStateResponse.TimeOut;
      if(IsFree)
        return eStateResponse.Free;
      if (IsClaimed)
      {
        s_DeviceState.GetState(out f_nCurrentItem, out f_nItemCount);
        return s_DeviceState.IsFree ? eStateResponse.Ready : eStateResponse.Busy;
      }
      return eStateResponse.Occupied;
    }

    internal bool IsReady
    { get{ return s_DeviceState!=null && IsClaimed && ClaimedServicePoint == m_ServicePoint && s_DeviceState.IsFree; } }

    internal bool Processing
    { get{ return s_DeviceState!=null && IsClaimed && ClaimedServicePoint == m_ServicePoint && !s_DeviceState.IsFree; } }

    /// <summary>
    /// Fails if any service point, this one included, already holds the claim; success also clears
    /// the broken flag.
    /// </summary>
    internal bool Claim()
    {
      if (!IsFree)
        return false;

      s_bBroken = false;
      s_ClaimedService = this;
      return true;
    }

    /// <summary>
    /// Succeeds only when this service point holds the claim and the device is free, so a busy
    /// device stays claimed.
    /// </summary>
    internal bool Release()
    {
      if (!IsReady)
        return false;
      s_ClaimedService = null;
      return true;
    }

    internal void Remove()
    {
      // process is finishing, but ready for next, the device state does not changes!
      s_ClaimedService = null;
    }

  }
}
