using Telbetec.FiStore.FiStoreProv.RequestResponses;
using System.Xml;

namespace Telbetec.FiStore.FiStoreProv.RequestResponses
{
	/// <summary>
	/// Translator for exchange values
	/// </summary>
	internal interface ITransformValue
	{
		///<summary>
		///The method transforms a protocol value of a value to
		///and XML value (based on a format of an XML value)
		///</summary>
		///<param name="f_XmlValue">XML value</param>
		///<param name="f_XmlElementName">Name of Xml element</param>
		///<returns>Protocol value</returns>
		string GetProtocolValue(string f_XmlValue, string f_XmlElementName);
		
		///<summary>
		///The method transforms a XML value to
		///a protocol value (based on a format of a protocol value)
		///</summary>
		///<param name="f_ProtocolValue">protocol value</param>
		///<returns>Xml value</returns>
		string GetXmlValue(string f_ProtocolValue);
	}
	
	/// <summary>
	/// It allows to translate a communication data to
	/// other values
	/// </summary>
	internal interface ISplitRcvData
	{
		/// <summary>
		/// Must be called before SplitData for each new request, so that earlier parsing state is
		/// not reused.
		/// </summary>
		void ResetState(IReqItem f_ReqItem, string f_DataHeader);
		/// <summary>
		/// Get a part of data received from FP
		///   that indicates a single data e.g:
		///   <value> - in XML (TAG, value) - in BYNARY
		/// </summary>
		/// <param name="f_DataString">on input it is a complete data string
		///   on return it a complete data string without
		///   the part that was read
		/// </param>
		/// <param name="f_DataHeader">the name of the element in the data string</param>
		/// <param name="f_DataValue">value of the element</param>
		/// <returns>true - successfully read/false - no data is in the string</returns>
		bool SplitData(ref string f_DataString, out string f_DataHeader, out string f_DataValue);
		
		/// <summary>
		/// Process the loop read and get information about next item
		/// in the loop
		/// </summary>
		/// <param name="f_DataHeader">need for XML processing - type of field</param>
		/// <param name="f_DataValue">value of remained fields of node</param>
		/// <returns></returns>
		bool GetDataAttributes(out string f_DataHeader, out string f_DataValue);
		
		/// <summary>
		/// the method modifies a result XML node
		/// </summary>
		/// <param name="f_SrcDoc">in destination document -
		/// a node can be changed and sub nodes can be added (e.g. attributes)</param>
		/// <param name="f_DataNode">data node to set</param>
		void ModifyXmlNode(XmlDocument f_SrcDoc, ref XmlNode f_DataNode);
	}
}
