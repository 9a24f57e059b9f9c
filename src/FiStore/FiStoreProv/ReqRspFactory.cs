/*
 * Builds the request and response objects for a printer command. The request class is picked from
 * the type string that CommandInfo.GetReqRspType gives for the code. Top-level items, group
 * children, single response items, error responses and paired request/response containers each
 * have their own method. None is rejected as a code throughout.
 */
using System;

namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Ovaj .Net COM server (FiscalPrinter), omogucava koriscenje nekih funkcija fiskalnih stampaca.
	/// Classa: RequestResponseFactory
	/// Ova classa se koristi pri kreiranju Req i Rsp classa
	/// </summary>
	internal static class ReqRspFactory
	{
		#region INTERNAL INTERFACE

		public static void CreateReqItem(ReqRspCode f_Code, out IReqItem f_Item)
		{
			if( f_Code == ReqRspCode.None ) throw new FiStoreException(eFiStoreExceptErr.InvalidArgument, null, eFiStoreExceptOperation.CreateItem, f_Code.ToString());
			String l_sReqRspType = CommandInfo.GetReqRspType(f_Code);
			// Each type string maps to one item class: "Def" and "Con" both give a SimpleReqItem,
			// and "Jrn" and "Cnt" both give a DataBlockGrpReqItem.
			switch(l_sReqRspType)
			{
				case "SVT":
					f_Item = new RequestResponses.SetVatTableItemReq();
					break;
				case "Def":
				case "Con":
					f_Item = new RequestResponses.SimpleReqItem(f_Code);
					break;
				case "Grp":
					f_Item = new RequestResponses.GroupReqItem(f_Code);
					break;
				case "Jrn":
				case "Cnt":
					f_Item = new RequestResponses.DataBlockGrpReqItem(f_Code);
					break;
				case "GrL":
					f_Item = new RequestResponses.SetBitmapReqItem(f_Code);
					break;
				case "PAd":
					f_Item = new RequestResponses.PackageAdjustmentReqItem(f_Code);
					break;
				default:
					// Any other type string throws InvalidCfg_UnknownReqType, with the type string
					// attached.
					throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_UnknownReqType, f_Code, DeviceCode.Unknown, eFiStoreExceptOperation.CreateItem, CommandInfo.GetReqRspType(f_Code));
			}
		}
		public static IReqItem CreateGrpChildReqItem(String f_ReqDescriptor, String[] f_RootData, bool f_bAllowGrpRequest)
		{
			if( f_ReqDescriptor == null ) throw new FiStoreException(eFiStoreExceptErr.NoClassDescriptor, null, eFiStoreExceptOperation.CreateItem);
			// The descriptor is colon-separated, and its second field holds the numeric code. For
			// example, "X:7" gives code 7. A descriptor with no colon throws
			// IndexOutOfRangeException, and a non-numeric field throws FormatException.
			String[] l_DescriptorParts = f_ReqDescriptor.Split(':');
			ReqRspCode l_ReqCode = (ReqRspCode)int.Parse(l_DescriptorParts[1]);
			if( l_ReqCode == ReqRspCode.None ) throw new FiStoreException(eFiStoreExceptErr.InvalidReqDescriptor, null, eFiStoreExceptOperation.CreateItem, f_ReqDescriptor);
			switch(CommandInfo.GetReqRspType(l_ReqCode))
			{
				case "Def":
					return new RequestResponses.SimpleReqItem(f_ReqDescriptor, f_RootData);
				case "Grp":
					// When groups are not allowed, a "Grp" child is built as a SimpleReqItem, so
					// nesting stops at one level.
					if( f_bAllowGrpRequest )
						return new RequestResponses.GroupReqItem(f_ReqDescriptor, f_RootData);
					else
						return new RequestResponses.SimpleReqItem(f_ReqDescriptor, f_RootData);
				case "GrL":
					// A "GrL" child is rejected where groups are allowed and is treated as simple
					// where they are not.
					if( f_bAllowGrpRequest )
						throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_UnknownChildReqType, l_ReqCode, DeviceCode.Unknown, eFiStoreExceptOperation.CreateGrpChildItem, CommandInfo.GetReqRspType(l_ReqCode));
					return new RequestResponses.SimpleReqItem(f_ReqDescriptor, f_RootData);
				case "PAd":
					return new RequestResponses.PackageAdjustmentReqItem(f_ReqDescriptor, f_RootData);
			}
			// Child types not listed above, such as "Con", "Jrn" or "SVT", throw here.
			throw new FiStoreException(eFiStoreExceptErr.InvalidCfg_UnknownReqType, l_ReqCode, DeviceCode.Unknown, eFiStoreExceptOperation.CreateGrpChildItem, CommandInfo.GetReqRspType(l_ReqCode));
		}
		public static void CreateRspItem(ReqRspCode f_Code, out IRspItem f_Item)
		{
			if( f_Code == ReqRspCode.None ) throw new FiStoreException(eFiStoreExceptErr.InvalidArgument, null, eFiStoreExceptOperation.CreateItem, f_Code.ToString());
			// Every code gets the same response item class. Only the code it carries differs.
			f_Item = new RequestResponses.SimpleDataRspItem(f_Code);
		}		
		public static IRtlResponse CreateRspError(ReqRspCode f_Code, DeviceCode f_DeviceType, Exception f_Error)
		{
			FiStoreException l_ReqError = f_Error as FiStoreException;
			// When the error is a FiStoreException, its own request code replaces the one passed
			// in.
			if( l_ReqError != null ) f_Code = l_ReqError.ReqCode;
			IRtlResponse l_Rsp = new RequestResponses.SimpleRtlResponse(f_Code, f_DeviceType);
			IRspItem l_RspError = new RequestResponses.ErrRspItem(f_Error);
			l_Rsp.AddResponseItem(l_RspError);
			return l_Rsp;
		}
		internal static IRspItem CreateRspErrorItem(Exception f_Error)
		{
			return new RequestResponses.ErrRspItem(f_Error);
		}

		public static void CreateRequestResponse(ReqRspCode f_Code, DeviceCode f_DeviceType, out IRtlRequest f_Request, out IRtlResponse f_Response)
		{
			if( f_Code == ReqRspCode.None ) throw new FiStoreException(eFiStoreExceptErr.InvalidArgument, null, eFiStoreExceptOperation.CreateItem, f_Code.ToString());
			// Both objects carry the same code. Only the response also records the device type.
			f_Request = new RequestResponses.SimpleRtlRequest(f_Code);
			f_Response = new RequestResponses.SimpleRtlResponse(f_Code, f_DeviceType);
		}

		#endregion
	}
}
