namespace Telbetec.FiStore.FiServ
{
  /// <summary>
  /// Events a host signals to the provider about its service channel.
  /// </summary>
  public enum ChanEventType
  {
    DataReceived = 0
  }

  /// <summary>
  /// Result of a service channel call; Ok means a request was taken or a response was sent.
  /// </summary>
  public enum ServChannelExcept
  {
    Ok = 0,
    NoRequest = 1,
    SendFailed = 2
  }

  /// <summary>
  /// Implemented by the provider: the host calls it when a station's request is waiting.
  /// </summary>
  public interface IRemPosNote
  {
    int NotifyEvent(ChanEventType Event, object ServicePoint);
  }

  /// <summary>
  /// The host's service channel to the stations. One service point object stands for one
  /// station.
  /// </summary>
  public interface IRemPos
  {
    void AdviseProvider(IRemPosNote f_Provider);
    void UnadviseProvider();
    ServChannelExcept ReceiveRequest(out string f_Request, out object f_ServicePoint);
    ServChannelExcept SendResponse(string f_Response, object f_ServicePoint);
  }
}
