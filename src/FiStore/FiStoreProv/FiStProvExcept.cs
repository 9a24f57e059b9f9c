/*
 * Exception that keeps a provider-specific message in its own field and exposes it through
 * SpecMsg.
 */
namespace Telbetec.FiStore.FiStoreProv
{

  public class FiStProvExcept : System.Exception
	{
    protected string m_strSpecificMessage;

		public FiStProvExcept(string strMsg)
		{
			m_strSpecificMessage = strMsg;
		} // end FiStProvExcept()

    public string SpecMsg
    {
      get { return m_strSpecificMessage; }
    }
	}
}
