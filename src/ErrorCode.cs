/// <summary>
/// The error codes the program reports. MessageCatalog also keys its table by the bare numbers
/// 0–20 and 34–44, so the thirteen codes it names take 21–33.
/// </summary>
public enum ErrorCode
{
	Misc_Success = 0,
	Auth_LoginFail_Generic = 1,
	Auth_LoginFail_Error = 2,
	Auth_GenericAuthError = 3,
	Account_Expired = 4,
	Account_QuotaExceeded = 5,
	App_NeedUpgrade = 6,
	Device_LimitExceeded = 7,
	Device_Deleted = 8,
	Device_NonMultihop = 9,
	MultiHop_NotEligible = 10,
	Connect_CommonFailed = 11,
	Connect_NoSelectedServer = 12,
	Connect_NoServerOnlyGame = 13,
	Connect_NoFullTunnel = 14,
	Connect_ChangeProtocolError = 15,
	SecurityViolation = 16,
	Device_Error401 = 21,
	Device_Error404 = 22,
	Device_Error405 = 23,
	Device_Error407 = 24,
	Device_Error408 = 25,
	Device_Error409 = 26,
	Device_Error410 = 27,
	Device_Error411 = 28,
	Device_Error412 = 29,
	Misc_Error_6_301 = 30,
	Misc_Error_602 = 31,
	Misc_Error_603 = 32,
	Misc_Error_604 = 33
}
