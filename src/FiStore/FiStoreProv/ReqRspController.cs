/*
 * Runs a single background loop that connects point-of-sale stations to one fiscal printer and
 * carries requests and replies between them. Station requests arrive through m_RemPos, and printer
 * events arrive through m_PrnQueue; both queues signal the same AutoResetEvent to wake the loop.
 * Station requests are validated, dispatched by request and device code, and either answered at
 * once or handed to m_FPrn. The loop writes m_FPrn's pending printer command to the port, feeds
 * printer replies back into m_FPrn, and sends each finished XML result to the station holding the
 * claim. The claim is kept in static ServiceStatus members shared by every connected station.
 */
using System;
using System.Xml;
using System.Threading;
using System.Collections.Generic;

using Telbetec.FiStore.FiServ;
using Telbetec.FiStore.PrinterChannel;
using Telbetec.Utils;

namespace Telbetec.FiStore.FiStoreProv
{
  public sealed class ReqRspController : IDisposable
  {
    /// <summary>
    /// Timeout in milliseconds for each wait on m_ServiceLoopEvent. m_FPrn's AwaitingPrinterCommand
    /// and IsXmlResponseReady are polled rather than signalled, so the loop checks them at least
    /// this often even when no queue fires.
    /// </summary>
    const int c_RefreshTime = 10;
    const int c_TerminateWaitTime = 1000;
    const int c_PosTimeOut = 30000;
    /// <summary>
    /// Both notices are read once by the static constructor and shared by all instances. Every use
    /// checks for null and empty, so a notice that reads as either is simply not sent.
    /// </summary>
    static readonly string s_FreedNtf;
    static readonly string s_ReleasedNtf;

    /// <summary>
    /// Shared wake-up signal: both queues are built with this event, so a station request or a
    /// printer event each ends the loop's wait early.
    /// </summary>
    AutoResetEvent m_ServiceLoopEvent;
    Thread m_ServiceLoopThread;
    bool m_bServiceLoopActive = true;

    /// <summary>
    /// Channel to the stations. Requests are read from it and replies are sent through it; a failed
    /// send removes the station from m_ServiceList.
    /// </summary>
    IRemPos m_RemPos;
    ServQueue m_pServQueue;
    /// <summary>
    /// One entry per connected station, matched by service point. After the constructor it is read
    /// and changed only on the service loop thread.
    /// </summary>
    List<ServiceStatus> m_ServiceList;
    Telbetec.Utils.IDataCommLogMsg m_PosAppLog;

    /// <summary>
    /// Printer port; its write and open results are turned into FiStoreException codes in
    /// SendRequestToPrinter and Connect.
    /// </summary>
    IPrintChannel m_PrinterChannel;
    PrnQueue m_PrnQueue;

    /// <summary>
    /// State of the single printer job: the request being served, its pending printer command, and
    /// its finished XML result.
    /// </summary>
    FiscalPrinterStatus m_FPrn;

    readonly string m_PortName;

    /// <summary>
    /// Loads the freed and released notice texts once for the whole process, before any instance
    /// exists.
    /// </summary>
    static ReqRspController() 
    {
      CConfigFile pConfig = new CConfigFile();
      pConfig.OpenFile("Defs\\FreedNotif.xml");
      pConfig.ReadWholeStr(out s_FreedNtf);
      pConfig.Close();

      pConfig.OpenFile("Defs\\ReleasedNotif.xml");
      pConfig.ReadWholeStr(out s_ReleasedNtf);
      pConfig.Close();
      
      pConfig.Dispose();
    }

    public ReqRspController(IRemPos f_RemPos, string f_PortName)
    {
      CConfigFile pConfig = new CConfigFile();
      // The "#" configuration file must open, or CConfigFile.DataException is thrown before any
      // queue, log, advise or thread exists, so nothing needs undoing.
      if (pConfig.OpenFile("#") != eFileRetVal.AllOk) throw new CConfigFile.DataException();
      pConfig.Close();
      pConfig.Dispose();

      m_PortName = f_PortName;
      // service channel
      if (f_RemPos == null) throw new ArgumentNullException("IRemPos");
      // event
      m_ServiceLoopEvent = new AutoResetEvent(false);
      // Both queues take the same event, so either one can wake ServiceLoop.
      m_pServQueue = new ServQueue(m_ServiceLoopEvent);
      m_PrnQueue = new PrnQueue(m_ServiceLoopEvent);
      // Starts with room for 128 stations; the list grows past that if more connect.
      m_ServiceList = new List<ServiceStatus>(128);
      // log
      m_PosAppLog = LogFactory.CreateDataCommLog("POS_App");

      // service channel
      m_RemPos = f_RemPos;
      // From here on, station activity is posted to m_pServQueue and wakes the loop.
      m_RemPos.AdviseProvider(m_pServQueue);
      // POS printer
      m_FPrn = new FiscalPrinterStatus();
      // ServiceStatus keeps static claim state, so every station's ServiceStatus sees the same
      // printer and the same claimant.
      ServiceStatus.SetDevice(m_FPrn);
      // printer service
      m_PrinterChannel = new PrintChannel(CommandInfo.FLayerEnc);
      m_PrinterChannel.AdviseCommander(m_PrnQueue);
      // start
      m_ServiceLoopThread = new Thread(ServiceLoop);
      // The thread starts last, so every field the loop reads is already assigned.
      m_ServiceLoopThread.Start();
    }

    /// <summary>
    /// Stops the loop before anything it uses is torn down. The loop's finally block still sends
    /// shutdown notices through m_RemPos, so unadvising has to wait until the join or abort is
    /// over.
    /// </summary>
    public void Dispose()
    {
      // stop
      m_bServiceLoopActive = false;
      // Waits up to c_TerminateWaitTime (1000 ms) for the loop to end on its own, then aborts it.
      // Either way the loop's finally block sends the shutdown notices.
      if (m_ServiceLoopThread.IsAlive && !m_ServiceLoopThread.Join(c_TerminateWaitTime))
        m_ServiceLoopThread.Abort();
      // unadvise
      m_RemPos.UnadviseProvider();
      // The printer channel and m_FPrn are disposed only after the loop has stopped, so no pass
      // can still be writing to them.
      m_PrinterChannel.UnadviseCommander();
      // close printer port
      ((IDisposable)m_PrinterChannel).Dispose();
      m_FPrn.Dispose();
      // save
      if (m_PosAppLog != null)
        ((IDisposable)m_PosAppLog).Dispose();
      // close service servicepoint
      ServiceStatus.Dispose();
    }

    /// <summary>
    /// Each pass waits for a signal or c_RefreshTime, then handles station requests, printer
    /// events, a pending printer command and a finished result in that order. A request handed to
    /// m_FPrn in one pass can therefore be written to the port in the same pass.
    /// </summary>
    private void ServiceLoop()
    {
      try
      {
        while(m_bServiceLoopActive)
        {
          // wait event
          m_ServiceLoopEvent.WaitOne(c_RefreshTime, false);

          // POS request queue
          if (m_pServQueue.RequestCount > 0)
          {
            // Runs only when the station queue holds events; requests are then read from m_RemPos
            // until it has no more.
            ProcessServiceRequests();
          }

          // printer request queue
          if (m_PrnQueue.RequestCount > 0)
          {
            // Printer events such as output completed, timeout or wake are handled here, and a
            // printer reply is read back into m_FPrn.
            ProcessPrinterRequests();
          }

          // printer->FP
          if (m_FPrn.AwaitingPrinterCommand)
          {
            // Writes m_FPrn's pending command to the port; write failures end the claim inside
            // SendRequestToPrinter.
            SendRequestToPrinter();  
          }

          // FP->POS
          if (m_FPrn.IsXmlResponseReady)
          {
            // Sends m_FPrn's finished XML result to the claiming station and, for release
            // requests, ends the claim.
            SendResponseToPOS();
          }           
        }
      }
      finally
      {
        // send shutting down notification
        string ShutdownNtf;
        // The shutdown notice is read when it is needed rather than cached. If the file is missing
        // or empty, ShutdownNtf stays null and no station is told.
        CConfigFile pConfig = new CConfigFile();
        pConfig.OpenFile("Defs\\ShutdownNotif.xml");
        pConfig.ReadWholeStr(out ShutdownNtf);
        pConfig.Close();
        pConfig.Dispose();

        if (ShutdownNtf != null)
        {
          if (m_ServiceList!=null)
          while(m_ServiceList.Count>0)
          {
            // Always takes the head of the list, so the loop ends once each station has been tried
            // and removed.
            ServiceStatus pService = m_ServiceList[0];
            try{
              // A failing send is swallowed so the remaining stations are still notified.
              SendResponse(ShutdownNtf, pService.ServicePoint);
            }catch{}
            try
            {
              // The station told is always removed, so the loop moves on even when the send
              // failed, which already removed it.
              m_ServiceList.Remove(pService);
            }catch{}   
          }               
        }
      }
    }

    //* Request from POS -> response to POS
    //  Service loop thread
    private void ProcessServiceRequests()
    {
      // Catches everything, so a failing channel call cannot end the service loop; any requests
      // still unread wait for the next signal.
      try
      {
        // POS request queue
        ChanEventType evt;
        Object servePt;
        // Queue entries are only drained and discarded; they act as a wake-up, and the request
        // texts themselves come from m_RemPos.ReceiveRequest below.
        while (m_pServQueue.RequestCount > 0)
        {
          m_pServQueue.GetFirstRequest(out evt, out servePt);
        }

        // Receive Requests
        string reqTxt;
        // Reads every available request in one pass and stops at the first status other than Ok.
        while ((m_RemPos.ReceiveRequest(out reqTxt, out servePt)) == ServChannelExcept.Ok)
        {
          if (m_PosAppLog != null)
            m_PosAppLog.ReadedData(servePt, reqTxt, true);

          try
          {
            // The station's ServiceStatus is null for a station that has not connected yet, and
            // the validator receives it as it is.
            XmlDocument doc = XmlValidator.GetValidDocument(reqTxt, FindServiceStatus(servePt));
            DoOneServiceRequest(doc, servePt);
          }
          catch (Exception exc)
          {
            // Invalid XML or any failure while dispatching is answered to the sending station as a
            // controller error with request code None.
            SendErrorResponse(servePt, exc, DeviceCode.Controller);
          }
        }
      }
      catch
      {}
    }

    // Service loop thread
    private void DoOneServiceRequest(XmlDocument f_ReqXml, Object f_ServicePoint)
    {
      try
      {
        XmlNodeList pNodeList;
        string strReqCode, strDevCode;
        // Splits the request into its request code, device code and parameter nodes; the codes are
        // then mapped to enums.
        CommandInfo.GetRequestParams(f_ReqXml, out strReqCode, out strDevCode, out pNodeList);

        ReqRspCode reqinfo = CommandInfo.GetCommandCode(strReqCode);
        DeviceCode deviceinfo = CommandInfo.GetDeviceCode(strDevCode);
        ServiceStatus pServStatus = FindServiceStatus(f_ServicePoint);
        // A station with no entry in m_ServiceList may only connect. A second ConnectServicePoint
        // from a connected station goes to DoConnectedRequest, where it is not listed and is
        // rejected as an unknown controller command.
        if (pServStatus == null) //disconected
        {
          DoNotConnectedRequest(reqinfo, deviceinfo, pNodeList, f_ServicePoint);
        }
        else //connected
        {
          DoConnectedRequest(reqinfo, deviceinfo, pNodeList, pServStatus);
        }
      }
      catch (Exception exc)
      {
        SendErrorResponse(f_ServicePoint, exc, DeviceCode.Controller);
      }
    }

    // Service loop thread
    private void DoNotConnectedRequest(ReqRspCode f_ReqCode, DeviceCode f_DevCode, XmlNodeList f_NodeList, Object f_ServicePoint)
    {            
      // For a station that has not connected, only the controller device with ConnectServicePoint
      // succeeds. Controller codes that are not allowed throw User_ errors, and any other known
      // device gets NotConnected.
      switch (f_DevCode)
      {
        case DeviceCode.Unknown:
          throw new FiStoreException(eFiStoreExceptErr.User_UnknownDevice, f_ReqCode, f_DevCode,
                                     eFiStoreExceptOperation.ProcessingRequest);
        
        case DeviceCode.Controller:    
          // Relies on enum order: every code from FiscalPrinterCmdStart upward is a printer code and is
          // rejected for the controller.
          if (f_ReqCode >= ReqRspCode.FiscalPrinterCmdStart) throw new FiStoreException(eFiStoreExceptErr.User_CommandNotAllowed, f_ReqCode,
                                      f_DevCode, eFiStoreExceptOperation.ProcessingRequest);

          if (f_ReqCode == ReqRspCode.None) throw new FiStoreException(eFiStoreExceptErr.User_UnknownCommand, f_ReqCode, f_DevCode,
                                      eFiStoreExceptOperation.ProcessingRequest);          

          switch (f_ReqCode)
          {
            // Logs the connection, registers the station using the first parameter node, then
            // answers OK. If registering fails, the station stays unregistered and gets an error
            // instead.
            case ReqRspCode.ConnectServicePoint:
              try
              {
                if (m_PosAppLog != null)
                  m_PosAppLog.Connect(f_ServicePoint);
                m_ServiceList.Add(new ServiceStatus(f_ServicePoint, f_NodeList[0]));
              }
              catch (Exception exc)
              {
                if (m_PosAppLog != null)
                  m_PosAppLog.ConnectionError(f_ServicePoint, exc);
                // Rethrown so DoOneServiceRequest answers the station with the error.
                throw;
              }
              SendOkResponse(f_ServicePoint, f_ReqCode, f_DevCode);
              break;

            // Any other controller command from an unconnected station is refused with
            // User_NotConnected.
            default:
              throw new FiStoreException(eFiStoreExceptErr.User_NotConnected, f_ReqCode, f_DevCode,
                                         eFiStoreExceptOperation.ProcessingRequest);
          }
          
          break;
        
        default:
          // A recognised device other than the controller is refused with NotConnected, which is
          // not one of the User_ codes above.
          throw new FiStoreException(eFiStoreExceptErr.NotConnected, f_ReqCode, f_DevCode,
                                     eFiStoreExceptOperation.ProcessingRequest);
      }
    }

    // Service loop thread
    private void DoConnectedRequest(ReqRspCode f_ReqCode, DeviceCode f_DevCode, XmlNodeList f_NodeList, ServiceStatus f_ServiceStatus)
    {
      // None means the request code was not recognised.
      if (f_ReqCode == ReqRspCode.None) throw new FiStoreException(eFiStoreExceptErr.User_UnknownCommand, f_ReqCode, f_DevCode,
                                   eFiStoreExceptOperation.ProcessingRequest);

      switch (f_ReqCode)
      {
        // These five codes go to the controller handler whatever device code came with them. For
        // example, Claim sent for FiscalPrinter still reaches Connect, and FiscalPrinter is used
        // as the device in the replies.
        case ReqRspCode.PrinterState:
        case ReqRspCode.Claim:
        case ReqRspCode.Release:
        case ReqRspCode.ReleaseWithForce:
        case ReqRspCode.GetGranted:
          DoControllerRequest(f_ReqCode, f_NodeList, f_ServiceStatus, f_DevCode);
          break;

        default:       
          // Every other code is routed by device: controller commands here, and the four
          // printer-side devices to DoPrinterRequest.
          switch (f_DevCode)
          {
            case DeviceCode.Controller:              
              DoControllerRequest(f_ReqCode, f_NodeList, f_ServiceStatus, f_DevCode);
              break;

            case DeviceCode.FiscalPrinter:
            case DeviceCode.FiscalMemory:
            case DeviceCode.ElectronicJournal:
            case DeviceCode.CustomerLineDisplay:
              DoPrinterRequest(f_ReqCode, f_NodeList, f_DevCode, f_ServiceStatus);
              break;

            default:
              throw new FiStoreException(eFiStoreExceptErr.User_UnknownDevice, f_ReqCode, f_DevCode,
                                         eFiStoreExceptOperation.ProcessingRequest);
          }
          break;
      }
    }

    // Service loop thread
    private void DoControllerRequest(ReqRspCode f_ReqCode, XmlNodeList f_NodeList, ServiceStatus f_ServiceStatus, DeviceCode f_DevCode)
    {
      // Commands from FiscalPrinterCmdStart upward are refused here even when they came in one of
      // the five shared codes above.
      if (f_ReqCode >= ReqRspCode.FiscalPrinterCmdStart) throw new FiStoreException(eFiStoreExceptErr.User_CommandNotAllowed, f_ReqCode,
                                      f_DevCode, eFiStoreExceptOperation.ProcessingRequest);
      switch (f_ReqCode)
      {
        case ReqRspCode.DisconnectServicePoint:
          // A station may disconnect only with exactly one parameter node, while it holds no claim
          // and has no request in progress.
          if (f_NodeList == null || f_NodeList.Count != 1) throw new FiStoreException(eFiStoreExceptErr.User_MissingCommandReqElement,
                                      f_ReqCode, f_DevCode, eFiStoreExceptOperation.DisconnectApp);
          if (f_ServiceStatus.IsClaimed) throw new FiStoreException(eFiStoreExceptErr.User_CmdNotAlwd_Claimed, f_ReqCode, f_DevCode,
                                          eFiStoreExceptOperation.DisconnectApp);
          if (f_ServiceStatus.Processing) throw new FiStoreException(eFiStoreExceptErr.User_CmdNotAlwd_DataProcessing, f_ReqCode, f_DevCode,
                                          eFiStoreExceptOperation.DisconnectApp);
          
          // The OK reply goes out while the station is still registered. If that send fails,
          // SendResponse has already removed it, and the Remove below then finds nothing.
          SendOkResponse(f_ServiceStatus.ServicePoint, f_ReqCode, f_DevCode);
          
          try
          {
            if (m_PosAppLog != null && f_ServiceStatus != null && f_ServiceStatus.ServicePoint != null)
              m_PosAppLog.Disconnect(f_ServiceStatus.ServicePoint);
            m_ServiceList.Remove(f_ServiceStatus);
          }
          catch (Exception exc)
          {
            if (m_PosAppLog != null && f_ServiceStatus != null && f_ServiceStatus.ServicePoint != null)
              m_PosAppLog.ConnectionError(f_ServiceStatus.ServicePoint, exc);
          }
          break;

        case ReqRspCode.PrinterState:
          // State, granted and version replies are built from current data and sent at once,
          // without involving the printer.
          SetStateResponse(f_ServiceStatus, f_DevCode);
          break;

        case ReqRspCode.GetGranted:
          SetGrantedResponse(f_ServiceStatus, f_DevCode);
          break;

        case ReqRspCode.Claim:
          // Claim opens the port if needed and marks this station as the claimant, or throws when
          // the claim is refused.
          Connect(f_ServiceStatus, f_DevCode);
          break;

        case ReqRspCode.Release:
        case ReqRspCode.ReleaseWithForce:          
          // Release and ReleaseWithForce share Disconnect, which checks ownership for Release
          // only.
          Disconnect(f_ServiceStatus.ServicePoint, f_ReqCode, f_DevCode);
          break;

        case ReqRspCode.GetVersionInfo:
          SendVersionInfo(f_ServiceStatus, f_DevCode);
          break;

        default:
          throw new FiStoreException(eFiStoreExceptErr.User_UnknownCommand, f_ReqCode, f_DevCode,
                                     eFiStoreExceptOperation.ProcessingRequest);
      }
    }


    //* GetState response
    // Service loop thread
    private void SetStateResponse(ServiceStatus f_ServiceStatus, DeviceCode f_DevCode)
    {
      int busyValue, freeValue;
      // GetState returns the state code and fills both counts, which go into the reply text
      // together.
      eStateResponse stateResponse = f_ServiceStatus.GetState(out busyValue, out freeValue);
      string resp = TxtRsp.GetStateResponse(stateResponse, busyValue, freeValue, f_DevCode);
      SendResponse(resp, f_ServiceStatus.ServicePoint);
    }

    private void SetGrantedResponse(ServiceStatus f_ServiceStatus, DeviceCode f_DevCode)
    {
      // Reports the static claimant's POS and operator ids, whichever station asks.
      string resp = TxtRsp.GetGrantedResponse(ServiceStatus.ClaimedPosId, ServiceStatus.ClaimedOperatorId, f_DevCode);
      SendResponse(resp, f_ServiceStatus.ServicePoint);
    }

    private void SendVersionInfo(ServiceStatus f_ServiceStatus, DeviceCode f_DevCode)
    {
      string resp = TxtRsp.GetVersionInfo();
      // A null version text is reported as an unknown GetVersionInfo command.
      if (resp == null)
        throw new FiStoreException(eFiStoreExceptErr.User_UnknownCommand, ReqRspCode.GetVersionInfo, DeviceCode.Controller,
                                   eFiStoreExceptOperation.GetXmlResponse);

      SendResponse(resp, f_ServiceStatus.ServicePoint);
    }

    //* Request for printer
    // Service loop thread
    private void DoPrinterRequest(ReqRspCode f_ReqCode, XmlNodeList f_NodeList, DeviceCode f_Device, ServiceStatus f_ServiceStatus)
    {               
      // Relies on enum order: only codes from ResetPrinter through LastPrinterRequest may be forwarded
      // to the printer.
      if (f_ReqCode < ReqRspCode.ResetPrinter || f_ReqCode > ReqRspCode.LastPrinterRequest)
      {
        // Relies on enum order: only codes from ResetPrinter through LastPrinterRequest may be
        // forwarded to the printer.
        throw new FiStoreException(eFiStoreExceptErr.User_CommandNotAllowed, f_ReqCode,
                                   f_Device, eFiStoreExceptOperation.ProcessingRequest);
      }

      // The asking station must hold the claim, and its ServiceStatus must report ready; otherwise
      // the request is refused before m_FPrn sees it.
      if (!f_ServiceStatus.IsClaimed)
      {
        throw new FiStoreException(eFiStoreExceptErr.NotClaimed, f_ReqCode,
                                   f_Device, eFiStoreExceptOperation.ProcessingRequest);
      }

      if (!f_ServiceStatus.IsReady)
      {
        throw new FiStoreException(eFiStoreExceptErr.ProcessingRequest, f_ReqCode,
                                   f_Device, eFiStoreExceptOperation.ProcessingRequest);
      }

      // Nothing is written to the port here. The write happens in SendRequestToPrinter, which the
      // loop calls while m_FPrn.AwaitingPrinterCommand is true.
      m_FPrn.Init(f_ServiceStatus, f_ReqCode,
                  f_Device, f_NodeList);
    }
    
    //* Response to POS
    // Service loop thread
    private void SendErrorResponse(Object f_ServicePoint, Exception f_ErrorException, FiscalPrinterStatus f_FPrn)
    {
      // When m_FPrn already has an XML result, that result is sent instead of an error built from
      // f_ErrorException. The exception is used only when no result is ready or sending the result
      // throws, and then the printer's device type goes into the error.
      if (f_FPrn.IsXmlResponseReady)
      {
        try
        {
          SendResponse(f_FPrn.GetXmlResult(), f_ServicePoint);
        }
        catch
        {
          SendErrorResponse(f_ServicePoint, f_ErrorException, f_FPrn.DeviceType);
        }
      }
      else
      {
        SendErrorResponse(f_ServicePoint, f_ErrorException, f_FPrn.DeviceType);
      }
    }

    private void SendOkResponse(Object f_ServicePoint, ReqRspCode f_RspCode, DeviceCode f_Device)
    {
      try
      {
        // The OK reply is built by the error factory with a null exception. Any failure is
        // swallowed, so callers go on as if it had been sent.
        IRtlResponse rsp = ReqRspFactory.CreateRspError(f_RspCode, f_Device, null);
        string RspXml;
        rsp.FillResponse(out RspXml);
        SendResponse(RspXml, f_ServicePoint);
      }
      catch
      { }
    }

    private void SendErrorResponse(Object f_ServicePoint, Exception f_ErrorException, DeviceCode f_Device)
    {
      // Built outside the try, so a failure in the factory propagates to the caller; only filling
      // and sending are swallowed.
      IRtlResponse rsp = ReqRspFactory.CreateRspError(ReqRspCode.None, f_Device, f_ErrorException);

      try
      {
        string RspXml;
        rsp.FillResponse(out RspXml);
        SendResponse(RspXml, f_ServicePoint);
      }
      catch
      { }
    }

    // Service loop thread
    private void SendResponse(string f_Response, Object f_ServicePoint)
    {
      // log
      if (m_PosAppLog != null)
      m_PosAppLog.SendData(f_ServicePoint, f_Response, true);

      // send response
      ServChannelExcept sendExc = m_RemPos.SendResponse(f_Response, f_ServicePoint);
      // A failed send is logged and removes the station, and the method then returns normally, so
      // callers learn nothing of the failure.
      if (sendExc != ServChannelExcept.Ok)
      {
        // log
        if (m_PosAppLog != null)
        m_PosAppLog.SendError(f_ServicePoint, sendExc.ToString());

        // remove f_ServicePoint
        RemoveServicePoint(f_ServicePoint);
      }
    }

    // Service loop thread
    private void RemoveServicePoint(Object f_ServicePoint)
    {
      // A service point with no entry is only logged as "Service not found".
      ServiceStatus pServStatus = FindServiceStatus(f_ServicePoint);
      if (pServStatus != null)
      {
        try
        {
          // log
          if (m_PosAppLog != null && pServStatus!=null && pServStatus.ServicePoint !=null)
            m_PosAppLog.Disconnect(f_ServicePoint);
          // remove f_ServicePoint
          m_ServiceList.Remove(pServStatus);
        }
        catch (Exception exc)
        {
          if (m_PosAppLog != null)
            m_PosAppLog.ConnectionError(f_ServicePoint, exc);
        }
      }
      else
      {
        m_PosAppLog.ConnectionError(f_ServicePoint,"Service not found");
      }
    }

    // Service loop thread
    private ServiceStatus FindServiceStatus(Object f_ServicePoint)
    {
      if (m_ServiceList == null) return null;

      for (int n = 0; n < m_ServiceList.Count; n++)
      {
        // Service points are compared by reference through Object ==, and the first match wins.
        if (m_ServiceList[n].ServicePoint == f_ServicePoint)
          return m_ServiceList[n];
      }
      return null;
    }



    //* Request to printer
    // Service ploop thread
    private void ProcessPrinterRequests()
    {      
      try
      {
        // printer request queue
        ComPortEventType evt;
        bool readResponse = false;
        // Stops at the first OutputCompleted and leaves any later events queued for the next pass.
        // A timeout or an unknown event ends the method at once.
        while (!readResponse && m_PrnQueue.RequestCount > 0)
        {
          evt = m_PrnQueue.FirstRequest;
          switch (evt)
          {
            case ComPortEventType.OutputCompleted:
              readResponse = true;
              break;

            // A wake event is consumed without any other action.
            case ComPortEventType.WakeThread:
              break;

            case ComPortEventType.OutputTimeOut:
              
              FiStoreException errExc;
              // On a timeout that is not a port I/O error, the printer is sent m_FPrn's timeout
              // command with length -1 and TimeOut is reported. After an I/O error nothing is
              // written and PrinterPortIOerror is reported.
              if (!(m_PrinterChannel.LastException is System.IO.IOException))
              {
                m_PrinterChannel.Write(m_FPrn.SetTimeOutFromEcr(), -1);
                errExc = new FiStoreException(eFiStoreExceptErr.TimeOut, m_FPrn, eFiStoreExceptOperation.ResponseRead);
              }
              else
              {
                errExc = new FiStoreException(eFiStoreExceptErr.PrinterPortIOerror, m_FPrn, eFiStoreExceptOperation.ResponseRead);
              }

              // During a forced release the claimant is sent the released notice, if one was
              // loaded, instead of the error.
              if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
              {
                SendErrorResponse(ServiceStatus.ClaimedServicePoint, errExc, m_FPrn);
              }
              else
              {
                if (s_ReleasedNtf != null && s_ReleasedNtf != "")
                {
                  SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
                }
              }
              // In every case m_FPrn records the error and the claim is marked broken before
              // returning, so no reply is read.
              m_FPrn.ConnectionError(errExc);
              ServiceStatus.ConnectionBroken();
              return;

            default:
              
              // Any event other than completed, wake or timeout is treated like a timeout,
              // reported as UnknonwnPrinterError.
              errExc = new FiStoreException(eFiStoreExceptErr.UnknonwnPrinterError, m_FPrn, eFiStoreExceptOperation.ResponseRead);
              if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
              {
                SendErrorResponse(ServiceStatus.ClaimedServicePoint, errExc, m_FPrn);
              }
              else
              {
                if (s_ReleasedNtf != null && s_ReleasedNtf != "")
                {
                  SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
                }
              }
              m_FPrn.ConnectionError(errExc);
              ServiceStatus.ConnectionBroken();
              return;
          }
        }

        // Receive Responses
        string strResp;
        // Read is also tried when the queue held only wake events and no OutputCompleted. Any
        // status other than Success leaves m_FPrn unchanged.
        PrintChannelExcept readStat = m_PrinterChannel.Read(out strResp);
        if (readStat == PrintChannelExcept.Success)
        {
          m_FPrn.SetResponseFromEcr(strResp);
        }
      }
      catch (Exception exc)
      {
        // For a failure during Claim, Release or ReleaseWithForce that leaves the printer
        // disconnected, the port is closed and the claim released. In all cases the claimant then
        // gets the error or m_FPrn's ready result.
        FiStoreException ficExc = exc as FiStoreException;
        if (ficExc!=null)
        switch (ficExc.ReqCode)
        {
          case ReqRspCode.Claim:
          case ReqRspCode.Release:
          case ReqRspCode.ReleaseWithForce:
            if (!m_FPrn.Connected)
            {
              m_PrinterChannel.Close();
              ReleaseClaimedServPoint();
            }
            break;
        }
         
        // Service loop thread
        SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
      }
    }

    //* FP -> Printer
    // Service loop thread
    private bool SendRequestToPrinter()
    {
      // writing to printer
      int reqLen;
      // Writes m_FPrn's pending printer command to the port. Any write status other than Success
      // closes the port, answers the claimant, records the error in m_FPrn and breaks the claim.
      string req;
      try
      {
        req = m_FPrn.GetPrinterRequest(out reqLen);
      }
      catch (Exception exc)
      {
        // A request that leaves nothing to send (a group without children) is answered with its
        // error and dropped, instead of ending the service loop.
        SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
        m_FPrn.Abort();
        return false;
      }
      // reqLen comes from GetPrinterRequest together with the request text and is passed to Write
      // unchanged.
      PrintChannelExcept writeState = m_PrinterChannel.Write(req, reqLen);
      // Write status mapping: WriteError gives PrinterPortIOerror, TreadNotStarted gives
      // PrinterReadLoopFailed, PortAlreadyClosed gives PrinterBrokenConnection, PortNotOpened
      // gives PrinterConnectError, PortAlreadyOpened gives PrinterAlreadyOpened, and anything else
      // gives UnknonwnPrinterError. Each error carries the channel's LastException.
      switch (writeState)
      {
        case PrintChannelExcept.Success:
          return true;
    
        case PrintChannelExcept.WriteError:
          // close all
          m_PrinterChannel.Close();
          // error
          FiStoreException exc = new FiStoreException(eFiStoreExceptErr.PrinterPortIOerror, m_FPrn,
                                                      eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          // During a forced release the claimant gets the released notice instead of the error;
          // this choice is repeated in each failure case below.
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;

        case PrintChannelExcept.TreadNotStarted:
          // close all
          m_PrinterChannel.Close();
          // error
          exc = new FiStoreException(eFiStoreExceptErr.PrinterReadLoopFailed, m_FPrn,
                                     eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;

        case PrintChannelExcept.PortAlreadyClosed:
          // close all
          m_PrinterChannel.Close();
          // error
          exc = new FiStoreException(eFiStoreExceptErr.PrinterBrokenConnection, m_FPrn,
                                     eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;

        case PrintChannelExcept.PortNotOpened:
          // close all
          m_PrinterChannel.Close();
          // error
          exc = new FiStoreException(eFiStoreExceptErr.PrinterConnectError, m_FPrn,
                                     eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;

        case PrintChannelExcept.PortAlreadyOpened:
          // close all
          m_PrinterChannel.Close();
          // error
          exc = new FiStoreException(eFiStoreExceptErr.PrinterAlreadyOpened, m_FPrn,
                                     eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;

        default:
          
          // close all
          m_PrinterChannel.Close();
          // error
          exc = new FiStoreException(eFiStoreExceptErr.UnknonwnPrinterError, m_FPrn,
                                     eFiStoreExceptOperation.SetComdToFP, m_PrinterChannel.LastException);
          if (m_FPrn.ReqCode != ReqRspCode.ReleaseWithForce)
          {
            SendErrorResponse(ServiceStatus.ClaimedServicePoint, exc, m_FPrn);
          }
          else
          {
            if (s_ReleasedNtf !=null && s_ReleasedNtf != "")
            {
              SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
            }
          }
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          return false;
      }
    }

    //* FP -> POS
    // Service loop thread
    private bool SendResponseToPOS()
    {
      // The request code is read before GetXmlResult, and the switch uses it to decide how the
      // claim ends. A failure to build the result is reported as CreateXmlResponse, and the job is
      // aborted.
      try
      {
        // XML output
        ReqRspCode reqType = m_FPrn.ReqCode;
        string rspTxt = m_FPrn.GetXmlResult();
        // send output
        switch (reqType)
        {
          // Release sends the printer's result. The claim is released and the port closed only
          // when m_FPrn reports it is no longer connected, so a release the printer did not
          // complete keeps the claim.
          case ReqRspCode.Release:
            // send
            try
            {
              SendResponse(rspTxt, ServiceStatus.ClaimedServicePoint);
            }catch{}
            //cls
            if (!m_FPrn.Connected)
            {
              m_PrinterChannel.Close();
              ReleaseClaimedServPoint();
            }
            break;

          // ReleaseWithForce sends the released notice rather than the printer's result, and it
          // always releases the claim, closing the port only if the printer disconnected.
          case ReqRspCode.ReleaseWithForce:
            //cls
            if (!m_FPrn.Connected)
            {
              m_PrinterChannel.Close();
            }
            // send
            if (s_ReleasedNtf != null && s_ReleasedNtf != "")                
            {
              try
              {
                 SendResponse(s_ReleasedNtf, ServiceStatus.ClaimedServicePoint);
              }catch{}
            }
            ReleaseClaimedServPoint();
            break;

          default:
            // send
            try
            {
              SendResponse(rspTxt, ServiceStatus.ClaimedServicePoint);
            }catch{}
            break;
        }
        return true;
      }
      catch (Exception exc)
      {
        FiStoreException serverExc = new FiStoreException(eFiStoreExceptErr.CreateXmlResponse, m_FPrn,
                                                           eFiStoreExceptOperation.GetXmlResponse, exc);
        SendErrorResponse(ServiceStatus.ClaimedServicePoint, serverExc, m_FPrn);
        m_FPrn.Abort();
        return false;
      }
    }

    /// <summary>
    /// Claims the printer for a station. The claim fails if another station holds it, or if the
    /// same station already holds it (AlreadyClaimed). The port is opened if it is closed, and the
    /// printer is connected if it is not yet connected. Connect sends no reply itself on success.
    /// </summary>
    private void Connect(ServiceStatus f_ServiceStatus, DeviceCode f_DeviceType)
    {
      // is claimed
      if (!ServiceStatus.IsFree)
      {
        // claimed from same POS->click ok
        if (ServiceStatus.ClaimedServicePoint == f_ServiceStatus.ServicePoint)
        {
          // When another station holds the claim, the asker is flagged with SendFreed before
          // DeviceOccupied is thrown. ReleaseClaimedServPoint later sends it the freed notice.
          throw new FiStoreException(eFiStoreExceptErr.AlreadyClaimed, ReqRspCode.Claim,
                                     f_DeviceType, eFiStoreExceptOperation.ClaimFP);
        }

        // claimed from other POS -> send rinting free to previos claimed POS
        f_ServiceStatus.SendFreed = true;
        // is claimed
        throw new FiStoreException(eFiStoreExceptErr.DeviceOccupied, ReqRspCode.Claim,
                                   f_DeviceType, eFiStoreExceptOperation.ClaimFP);
      }

      // open printer
      if (!m_PrinterChannel.IsOpened)
      {
        try
        {
          PrintChannelExcept pse = m_PrinterChannel.Open(m_PortName);
          switch (pse)
          {
            case PrintChannelExcept.WriteError:
              throw new FiStoreException(eFiStoreExceptErr.PrinterPortIOerror, m_FPrn,
                                         eFiStoreExceptOperation.OpenComPort, m_PrinterChannel.LastException);

            case PrintChannelExcept.TreadNotStarted:
              throw new FiStoreException(eFiStoreExceptErr.PrinterReadLoopFailed, m_FPrn,
                                         eFiStoreExceptOperation.OpenComPort, m_PrinterChannel.LastException);

            case PrintChannelExcept.PortAlreadyClosed:
              throw new FiStoreException(eFiStoreExceptErr.PrinterBrokenConnection, m_FPrn,
                                         eFiStoreExceptOperation.OpenComPort, m_PrinterChannel.LastException);

            // The default case sits before Success but is reached only by statuses no other case
            // names. Success alone falls through to the claim below.
            default:
              throw new FiStoreException(eFiStoreExceptErr.PrinterConnectError, ReqRspCode.Claim,
                                         f_DeviceType, eFiStoreExceptOperation.OpenComPort, m_PrinterChannel.LastException);

            case PrintChannelExcept.Success:
              break;
          }
        }
        catch (Exception exc)
        {
          // A failed open closes the port, records the error in m_FPrn and breaks the claim before
          // rethrowing to the request dispatcher.
          m_PrinterChannel.Close();
          m_FPrn.ConnectionError(exc);
          ServiceStatus.ConnectionBroken();
          throw;
        }
      }

      // claim printer ok
      if (!m_FPrn.Connected)
      {
        m_FPrn.Connect(f_DeviceType);
      }
      // The station is marked as claimant only after the port is open and the printer is
      // connected.
      f_ServiceStatus.Claim();
    }

    /// <summary>
    /// Release is refused unless the asker holds the claim. ReleaseWithForce skips that check, so
    /// any connected station may free the printer, but both are refused while no claim exists. For
    /// example, Release from station B while A holds the claim throws NotClaimed, while
    /// ReleaseWithForce from B goes on.
    /// </summary>
    private void Disconnect(Object f_ServicePoint, ReqRspCode f_ReqCode, DeviceCode f_DevCode)
    {
      // is claimed
      if ((ServiceStatus.ClaimedServicePoint != f_ServicePoint) && (f_ReqCode == ReqRspCode.Release))
        throw new FiStoreException(eFiStoreExceptErr.NotClaimed, f_ReqCode, f_DevCode,
                                   eFiStoreExceptOperation.RelesaseFP);

      // is free
      if (ServiceStatus.IsFree == true)
        throw new FiStoreException(eFiStoreExceptErr.NotClaimed, f_ReqCode, f_DevCode,
                                   eFiStoreExceptOperation.RelesaseFP);


      // True when the printer needs no further exchange. Otherwise a plain Release gets no reply
      // here, and SendResponseToPOS's Release case answers it once m_FPrn has a result.
      bool IsReqRspComplete = m_FPrn.Disconnect(f_DevCode, f_ReqCode);

      // send OK                
      if (IsReqRspComplete || (f_ReqCode == ReqRspCode.ReleaseWithForce))
      {
        SendOkResponse(f_ServicePoint, f_ReqCode, f_DevCode);
      }

      // release printer claimed
      if (IsReqRspComplete || (f_ReqCode == ReqRspCode.ReleaseWithForce))
      {
        // disconected -> release
        ReleaseClaimedServPoint();
      }
    }

    /// <summary>
    /// Releases the claimant's ServiceStatus if it is still registered, then sends the freed notice
    /// to every station that was refused while the printer was claimed.
    /// </summary>
    private void ReleaseClaimedServPoint()
    {
      // release printer
      ServiceStatus pClaimedService = FindServiceStatus(ServiceStatus.ClaimedServicePoint);
      if (pClaimedService != null)
      {
        pClaimedService.Release();            
      }

      //send freed notif to others
      if (s_FreedNtf != null && s_FreedNtf != "" && m_ServiceList!=null)
      {
        // A failed send removes its station from m_ServiceList, so the loop runs over a copy.
        ServiceStatus[] pServices = m_ServiceList.ToArray();
        for (int i = 0; i < pServices.Length; i++)
        {
          // Only stations flagged by a refused Claim are told. The flag is cleared after the send,
          // so each refusal yields at most one notice.
          if (pServices[i].SendFreed)
          {
            try
            {
              SendResponse(s_FreedNtf, pServices[i].ServicePoint);
              pServices[i].SendFreed = false;
            }
            catch (Exception exc)
            {
              // A send that throws logs the error and the disconnect, then drops the station from
              // the live list; the copy being looped over is unaffected.
              if (m_PosAppLog != null && pServices[i]!=null && pServices[i].ServicePoint!=null)
              {
                m_PosAppLog.ConnectionError(pServices[i].ServicePoint, exc);
                m_PosAppLog.Disconnect(pServices[i].ServicePoint);
              }
              try
              {
                m_ServiceList.Remove(pServices[i]);
              }
              catch(Exception ex)
              {
                if (m_PosAppLog != null && pServices[i]!=null && pServices[i].ServicePoint!=null)
                {
                  m_PosAppLog.ConnectionError(pServices[i].ServicePoint, ex);
                }
              }
            }
          }
        }
      }
    }
  }
}
