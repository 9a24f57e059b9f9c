namespace Telbetec.FiStore.FiStoreProv
{
	/// <summary>
	/// Errors acceptable by an user
	/// </summary>
	/// 
	internal enum eFiStoreExceptErr
	{
		// 11xx  Permanent Failure
		NotConnected = 1101,
		
		// 12xx Failure,other Service in Use
		NotClaimed = 1201,
		/// <summary>
		/// The hundreds digit gives the category: 11xx permanent failure, 12xx service in use, 13xx
		/// working, 2xxx user request errors, 3xxx timeout and printer errors, 9xxx internal
		/// errors.
		/// </summary>
		AlreadyClaimed = 1202,
		DeviceOccupied = 1203,
		
		// 13xx Working
		ProcessingRequest = 1301,
		
		//Problems of receiving or processing Request from a retailer
		User_MissingRequestElement = 2101, //<MissingRequestElement operation="%i1">%s-1</MissingRequestElement>
		User_MissingBasicElements = 2102, //<MissingBasicElements device="%i1" command="%i2" posID="%s3" operatorID="%s4">%s5</MissingBasicElements>
		User_MissingCommandElement = 2103, //<MissingCommandElement device="%i1" command="%i2">%s3</MissingCommandElement>
		User_MissingDeviceElement = 2104, //<MissingDeviceElement device="%i1">%s2</MissingDeviceElement>
		
		
		User_MissingCommandReqElement = 2105, // the request node doesn't contais obligatory tag
		User_WrongReqXmlElementName = 2106,
		
		User_MissingPosIdElement = 2107,
		User_MissingOperatorIdElement = 2108, //<MissingBasicElements device="0" command="1101" POSID_ErrorCode="%i" POSID="%s" OperatorID_ErrorCode="%i" OperatorID="%s">%s</MissingBasicElements>
		
		User_SchemaError = 2109,
		
		User_NullRequestNodesList = 2110,
		
		User_NoRequestNode = 2111, //<NoRequestNode operation="%i1">%s2</NoRequestNode>
		User_ReqNameNotRecognized = 2112, // a request node names another command
		XmlParse = 2113, // the request is not well-formed XML
		User_RequestParamNameUnknown = 2114, // the root element is not Request
		
		/// 22xx Declared errors - %s means explanation of error declared error, %i1 means integer constant declared in code
		User_UnknownDevice = 2201, //<UnknownDevice device="%i1">%s2</UnknownDevice>
		User_UnknownCommand = 2202, //<UnknownCommand device="%i1" command="%i2">%s3</UnknownCommand>
		
		/// <summary>
		/// The angle-bracket text in these comments is the XML reported for the error, where %i is
		/// an integer and %s a string.
		/// </summary>
		User_CommandNotAllowed = 2203, //<CommandNotAllowed device="102" command="20103">The command PrintRecItem (20103) is not accepted in bill printing mode</CommandNotAllowed>
		
		/// The exception below is used only if more commands are processed and if exception created during
		/// a creation a command in the list (not during command processing)
		User_CanNotProcedCommand_NOTUSED = 2204, //<CannotProcessCommand device="%i1" command="%i2">%s3</CannotProcessCommand>
		
		User_CmdNotAlwd_DataProcessing = 2205, //<CommandNotAllowed device="%i1" command="%i2">%s3</CommandNotAllowed>
		
		User_ArgumentOutOfRange = 2206, // <ArgumentOutOfRange device="%i" command="%i" tag="%s">%s</ArgumentOutOfRange>
		User_InvalidChar = 2207, // <InvalidChar device="%i" command="%i" tag="%s">%s</InvalidChar>
		InputParamProcessingError = 2208, //input parameters error
		User_InvalidDescription = 2209, //<InvalidDescription device="%i1" command="%i2">%s3</InvalidDescription>
		InvalidInputData = 2210, // a request value cannot be read as the number it must be
		FSE_STX_CANNOT_TRANSFORM = 2211, // a request value cannot be transformed for the printer
		TransformXmlValueError = 2212, // a date or time value cannot be transformed
		WrongValue = 2213, // a raw data value cannot be transformed
		User_InvalidParameterValue = 2214, // a parameter is out of its range
		User_NotConnected = 2301, //<NotConeected>%s</NotConeected>
		User_CmdNotAlwd_Claimed = 2302, //<CommandNotAllowed1 device="%i" command="%i">%s</CommandNotAllowed1>
		
		// 24xx NetProtocol errors (received incompatible NetProtocol)
		User_WrongNodeFound = 2401,
		
		
		
		// 31xx TimeOut
		TimeOut = 3101, //<TimeOut device="%i1" command="%i2">%s3</TimeOut>
		
		//Protocol.dll errors
		// 32xx (%i1 - ErrorCode, %s2 - error description))
		//1)COM port errors
		PrinterConnectError = 3102, //<PrinterConnectError device="%i1" command="%i2" errCode="%i3">%s4</PrinterConnectError>
		/// <summary>
		/// These errors also carry the port error code as errCode.
		/// </summary>
		UnknonwnPrinterError = 3103, //%<UnknonwnPrinterError device="%i1" command="%i2" errCode="%i3">s4</UnknonwnPrinterError>
		PrinterAlreadyOpened = 3104, //<PrinterAlreadyOpened device="%i1" command="%i2" errCode="%i3">%s4</PrinterAlreadyOpened>
		PrinterPortIOerror = 3105, //<PrinterPortIOerror device="%i1" command="%i2" errCode="%i3">%s4</PrinterPortIOerror>
		PrinterBrokenConnection = 3106,
		PrinterReadLoopFailed = 3107,
		
		
		///2)FP responses
		//COM port protocol errors
		FP_Rsp_NotMinDataCnt = 3201, //<FpInvalidResponseMinDataCount device="%i1" command="%i2" rspEvidence="%i3"rspExpectedCount="%i4">%s5</FpInvalidResponseMinDataCount> -%s5: - message
		FP_Rsp_WrongRspCmd = 3202, //<FpInvalidResponseCode device="%i1" command="%i2" rspEvidence="%i3"rspExpectedPars1Value="%i4">%s5</FpInvalidResponseCode> -%s5: - message
		FP_Rsp_WrongRSPstr = 3203, //<FpInvalidResponse device="%i1" command="%i2" rspEvidence="%i3"rspExpectedPars1Value="%i4">%s5</FpInvalidResponse> -%s5: - message
		FP_Rsp_WrongErrCode = 3204, //<FpInvalidResponseErrCode device="%i1" command="%i2" rspEvidence="%i3"rspExpectedErrCode="%i4">%s5</FpInvalidResponseErrCode> -%s5: - message
		FP_Rsp_LowDataCnt = 3205, //<FpInvalidResponseLowDataCount device="%i1" command="%i2" rspEvidence="%i3"rspExpectedCount="%i4">%s5</FpInvalidResponseLowDataCount> -%s5: - message
		FP_Rsp_HighDataCnt = 3206, //<FpInvalidResponseHighDataCount device="%i1" command="%i2" rspEvidence="%i3"rspExpectedCount="%i4">%s5</FpInvalidResponseHighDataCount> -%s5: - message
		BadRspDataCount = 3207, // the reply carries another number of values than its definition
		
		CreateReqRspErr = 9001, //FiStoreProv.dll internal errors logged - CreateReqRspOrigin,
		CreateReqErr = 9002, //error during create request
		CreateRspErr = 9003, //error during create response
		
		//Problems on initialisation of Request
		InitRspError = 9004,
		ProcessRspErr = 9005,
		/// <summary>
		/// Raised when data is processed directly on a group response instead of on its children.
		/// </summary>
		ProcessRspGrp = 9006, //managed
		
		CreateXmlResponse = 9007,
		Unexpected = 9008, // any other exception
		
		InvalidState_NoReplyReceived = 9101,
		InvalidState_NoMoreCommands = 9102, //<NoMoreCommand responsedExecutives="0">Some commands missing</NoMoreCommand>
		InvalidState_RequestNotFound = 9103,
		InvalidState_WrongReqCode = 9104, //treated when a type of child does not corespond to a configuration
		InvalidState_WrongReqData = 9105, //<WrongReqData>
		
		
		InvalidState_UnexpectedRsp = 9106, //<UnexpectedResponce target="%i1" received="%i2">%s3</UnexpectedResponce>
		
		//Problems in configuration files
		InvalidCfg_ResponseIdent = 9201,
		InvalidCfg_UnknownReqType = 9202,
		InvalidCfg_UnknownChildReqType = 9203,
		InvalidCfg_DefinitionNotFound = 9204,
		InvalidReqDescriptor = 9205, // a child descriptor names no request code
		InvalidConfigValue = 9206,
		ValueNotDefined = 9207,
		FSE_STX_TRANSF_UNSUPP_TYPE2 = 9208, // a transform type that is not supported
		//the device request is in the protocol, but it is not present in DeviceConfig
		
		NullArgumentRequest = 9301,
		NullArgumentRetailer = 9302,
		NullArgumentXML = 9303,
		
		// <NoClassDescriptor request="%s1"/>
		NoClassDescriptor = 9304,
		
		ArgumentOutOfRange = 9305,
		InvalidArgument = 9306,
		Internal_InvalidParam = 9307,
		
		//XML encapsulation problems
		InvalidEncapsuleName = 9401, //the name is <Encapsule=...> is too long (max is 32 characters)
		InvalidEncapsuleMoreNodes = 9402, //more encapsulating nodes are in processing commands
		InvalidEncapsuleNoNode = 9403, //no encapsuling node
		NotDefinedInnerNodeName = 9404, // an encapsulated node does not have a node name
		InvalidEncapsule = 9405, // a child is not the encapsulating node
		InvalidChildNode = 9406, // a child node that the group does not define
		InvalidXmlRequest = 9407, // the request node is not the one the item was made for
		
		// 95xx
		RetailerAddError = 9501, //unexpected result from AddNewCommand
	}
	
	/// <summary>
	/// Identifies the operation in progress when an error was raised, so it can be reported along
	/// with the error code.
	/// </summary>
	internal enum eFiStoreExceptOperation
	{
		ClaimFP = 100,
		RelesaseFP = 101,
		ConnectApp = 102,
		DisconnectApp = 103,
		
		ProcessingXml = 104,
		GetDataForFP = 105,
		SetDataFromFP = 106,
		GetXmlResponse = 107,
		ResponseIdent = 108,
		Communication = 109,         // for all service interface exceptions (managed by system.dll) e.g. Activator.CreateInstance
		
		InitRequestNode = 110,       //110
		AddNewCommand = 111,         //111
		ProcessInputXml = 112,
		ProcessInputXmlData = 113,    //113
		ProcessingRequest = 114,         //114
		
		ResponseRead = 115,            //115
		OpenComPort = 116,      //116
		SetComdToFP = 117,              //117
		ProcessFP_Rsp = 118,
		ProcessChildNode = 119,
		
		GetRspItem = 120, //120
		GetReqItem = 121, //121
		CreateItem = 122, //122
		CreateGrp = 123, //123
		TxtRsp = 124, //124
		Abort = 125, // 125
		Dispose = 126, // 126
		CheckRequestXmlElement = 127,
		CreateGrpChildItem = 128,
		DecodeErrReport = 129,
		FSEO_PROVIDER_TRANSFORM = 130,
		InternalDef = 131,
		TransformXmlValue = 132
	}

	/// <summary>
	/// Fields of a line of Defs\MyErrorTexts, in their order.
	/// </summary>
	internal enum eErrCompPlace
	{
		ErrCode = 0,
		ReqCode = 1,
		DeviceCode = 2,
		Operation = 3,
		Name = 4,
		Message = 5
	}

	/// <summary>
	/// Fields of a line of Defs\MyErrorFunctions: the operation's enum name and its text.
	/// </summary>
	internal enum eOperationList
	{
		Enum = 0,
		Text = 1
	}
}
