using System;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv
{
	internal interface IReqItem: IDisposable
	{
		bool HasChildren{get;}
		
		/// <summary>
		/// Property indicates thet request was sent by its own (if true)
		/// or was created during a process of other Request
		/// </summary>
		bool RootRequest{get;}
		
		/// <summary>
		/// fills the protocol XML string
		/// </summary>
		/// <param name="f_Message">output string with the binary protocol</param>
		/// <returns>true - a data was added to the message
		/// false - data is not available</returns>
		bool FillMessage(out string f_Message);
		
		/// <summary>
		/// Returns request code
		/// </summary>
		ReqRspCode ReqCode{get;}
		/// <summary>
		/// TimeOut value for the request processing
		/// </summary>
		int ReqTimeOut{get;}
		
		/// <summary>
		/// The method initiates the class instance
		/// </summary>
		/// <param name="f_Node">XML node - element of the retail request</param>
		/// <param name="f_Retailer">Interface to add a new formed request item</param>
		void Init(XmlNode f_Node, IAddReqItem f_Retailer);
		
		/// <summary>
		/// The method adds a response ident to the xml document
		/// </summary>
		/// <param name="f_Node">xml response</param>
		/// <param name="f_Namespace">name space (to generate a new xml)</param>
		/// <param name="f_IdentType">ident type to use</param>
		void AddResponseIdent(XmlNode f_Node, string f_Namespace, string f_IdentType);
		
		/// <summary>
		/// Returns the named data value of the request.
		/// </summary>
		string GetDataValue(string f_ValueName);
	}
}
