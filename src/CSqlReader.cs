/*
 * Extends the SMO wrapper with connection settings held in public fields, a bitmask filter for
 * numeric trace IDs, and an SMTP mail sender. Callers fill in the server name, login fields and
 * authentication flag, then call GetServerConnection. That method replaces the inherited Server
 * and connects it. ReleaseServerConnection or Dispose closes the connection. FilterByConfiguration
 * and SendMailByDotNet work only on their arguments and do not touch the connection.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.ExceptionServices;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management;

using System.Data.SQLite;

using System.Net;
using System.Net.Mail;

public class CSqlReader
    : CSMOInterface
{
	public string m_strServerName;
	public string m_strLoginName;
	public string m_strLoginPassword;
	/// <summary>
	/// When true, the Windows identity of the process is used and the login name and password
	/// fields are not applied.
	/// </summary>
	public bool m_bWinAuthentication;

	public string m_strDatabaseName;

	public SQLiteConnection m_sqliteconnect;

	string m_strTempTableName;
    string m_strTempTableName2;

	public CSqlReader() {
		bool bConstructed;

		bConstructed = false;

		// If creating the Server throws, bConstructed stays false, and the finally block disposes
		// the base part before the exception leaves the constructor.
		try {
			// Replaces the Server that the base constructor already created.
			m_pServer = new Server();

			m_strTempTableName = "Temp1";

			bConstructed = true;
        }
		finally {
			if(!bConstructed) {
				base.Dispose(true);
            }
        }
    }

	/// <summary>
	/// Hides the base OnReturn instead of overriding it. So Dispose below calls this empty one
	/// first, and the base Dispose then calls the base version, which disconnects.
	/// </summary>
	void OnReturn() {
    }

	/// <summary>
	/// Opens the connection from the connection fields. Returns 1 when it is open and 0 when any
	/// step throws.
	/// </summary>
	public int GetServerConnection() {
		try {
			// Closes any open connection on the old Server first, because after the next line that
			// Server can no longer be reached through m_pServer.
			Disconnect();
			m_pServer = new Server();
			m_pServer.ConnectionContext.ServerInstance = m_strServerName;
			m_pServer.ConnectionContext.LoginSecure = m_bWinAuthentication;
			if(!m_bWinAuthentication) {
				m_pServer.ConnectionContext.Login = m_strLoginName;
				m_pServer.ConnectionContext.Password = m_strLoginPassword;
			}
			m_pServer.ConnectionContext.Connect();
		}
		catch(Exception) {
			return 0;
		}

		return 1;
	}

	public void ReleaseServerConnection() {
		Disconnect();
    }

	/// <summary>
	/// Returns 1 to keep a trace ID and 0 to drop it. Each nested test can only drop an ID: a
	/// cleared bit drops the IDs listed for it, and a set bit passes them on. Bits 0 to 11 cover
	/// IDs 1 to 36 in groups. Bits 12 to 21 cover IDs 37 to 57 and 63. Bits 22 to 25 each cover a
	/// scattered list across the range.
	/// </summary>
	int FilterByConfiguration(int nTraceID, uint dwConfigValue) {
		bool bEnable_event_class_Server;
		bool bEnable_event_class_Security_Audit;
		bool bEnable_event_class_view;
		bool bEnable_event_class_Sessions;
		bool bEnable_event_class_Scans;
		bool bEnable_event_class_Locks;
		bool bEnable_event_class_User_configurable;
		bool bEnable_event_class_Transactions;
		bool bEnable_event_class_Database;
		bool bEnable_event_class_Broker;
		bool bEnable_event_class_Progress_Report;
		bool bEnable_event_class_Objects;
		bool bEnable_event_class_Errors_And_Warnings;
		bool bEnable_event_class_Full_Text;

		bEnable_event_class_Server = ((dwConfigValue >> 12) & 0x1) != 0;
		bEnable_event_class_Security_Audit = ((dwConfigValue >> 13) & 0x1) != 0;
		bEnable_event_class_view = ((dwConfigValue >> 14) & 0x1) != 0;
		bEnable_event_class_Sessions = ((dwConfigValue >> 15) & 0x1) != 0;
		bEnable_event_class_Scans = ((dwConfigValue >> 16) & 0x1) != 0;
		bEnable_event_class_Locks = ((dwConfigValue >> 17) & 0x1) != 0;
		bEnable_event_class_User_configurable = ((dwConfigValue >> 18) & 0x1) != 0;
		bEnable_event_class_Transactions = ((dwConfigValue >> 19) & 0x1) != 0;
		bEnable_event_class_Database = ((dwConfigValue >> 20) & 0x1) != 0;
		bEnable_event_class_Broker = ((dwConfigValue >> 21) & 0x1) != 0;

		bool bEnable_trace_1_to_3;
		bool bEnable_trace_4_to_6;
		bool bEnable_trace_7_to_9;
		bool bEnable_trace_10_to_12;
		bool bEnable_trace_25_to_27;
		bool bEnable_trace_28_to_35;
		bool bEnable_trace_13_to_14;
		bool bEnable_trace_15_to_16;
		bool bEnable_trace_17_to_18;
		bool bEnable_trace_19_to_21;
		bool bEnable_trace_22_to_24;
		bool bEnable_trace_36;

		bEnable_trace_1_to_3 = ((dwConfigValue >> 0) & 0x1) != 0;
		bEnable_trace_4_to_6 = ((dwConfigValue >> 1) & 0x1) != 0;
		bEnable_trace_7_to_9 = ((dwConfigValue >> 2) & 0x1) != 0;
		bEnable_trace_10_to_12 = ((dwConfigValue >> 3) & 0x1) != 0;
		bEnable_trace_25_to_27 = ((dwConfigValue >> 4) & 0x1) != 0;
		bEnable_trace_28_to_35 = ((dwConfigValue >> 5) & 0x1) != 0;
		bEnable_trace_13_to_14 = ((dwConfigValue >> 6) & 0x1) != 0;
		bEnable_trace_15_to_16 = ((dwConfigValue >> 7) & 0x1) != 0;
		bEnable_trace_17_to_18 = ((dwConfigValue >> 8) & 0x1) != 0;
		bEnable_trace_19_to_21 = ((dwConfigValue >> 9) & 0x1) != 0;
		bEnable_trace_22_to_24 = ((dwConfigValue >> 10) & 0x1) != 0;
		bEnable_trace_36 = ((dwConfigValue >> 11) & 0x1) != 0;

		// Example: ID 48 with bit 16 clear fails at the Scans test and returns 0 whatever the
		// other bits are. An ID on no list, such as 0 or 64, passes every level and returns 1 even
		// when dwConfigValue is 0.
		if (!(!bEnable_event_class_Server && ((nTraceID == 37) || (nTraceID == 38) || (nTraceID == 39)))) {
			if (!(!bEnable_event_class_Security_Audit && ((nTraceID == 40) || (nTraceID == 41) || (nTraceID == 42)))) {
				if (!(!bEnable_event_class_view && ((nTraceID == 43) || (nTraceID == 44)))) {
					if (!(!bEnable_event_class_Sessions && ((nTraceID == 45) || (nTraceID == 46) || (nTraceID == 47)))) {
						if (!(!bEnable_event_class_Scans && (nTraceID == 48))) {
							if (!(!bEnable_event_class_Locks && (nTraceID == 49))) {
								if (!(!bEnable_event_class_User_configurable && ((nTraceID == 50) || (nTraceID == 51) || (nTraceID == 52)))) {
									if (!(!bEnable_event_class_Transactions && (nTraceID == 53))) {
										if (!(!bEnable_event_class_Database && (((nTraceID >= 54) && (nTraceID <= 57))))) {
											if (!(!bEnable_event_class_Broker && (nTraceID == 63))) {
												if (!(!bEnable_trace_1_to_3 && ((nTraceID == 1) || (nTraceID == 2) || (nTraceID == 3)))) {
													if (!(!bEnable_trace_4_to_6 && ((nTraceID == 4) || (nTraceID == 5) || (nTraceID == 6)))) {
														if (!(!bEnable_trace_7_to_9 && ((nTraceID == 7) || (nTraceID == 8) || (nTraceID == 9)))) {
															if (!(!bEnable_trace_10_to_12 && ((nTraceID == 10) || (nTraceID == 11) || (nTraceID == 12)))) {
																if (!(!bEnable_trace_25_to_27 && ((nTraceID == 25) || (nTraceID == 26) || (nTraceID == 27)))) {
																	if (!(!bEnable_trace_28_to_35 && (((nTraceID >= 28) && (nTraceID <= 35))))) {
																		if (!(!bEnable_trace_13_to_14 && ((nTraceID == 13) || (nTraceID == 14)))) {
																			if (!(!bEnable_trace_15_to_16 && ((nTraceID == 15) || (nTraceID == 16)))) {
																				if (!(!bEnable_trace_17_to_18 && ((nTraceID == 17) || (nTraceID == 18)))) {
																					if (!(!bEnable_trace_19_to_21 && ((nTraceID == 19) || (nTraceID == 20) || (nTraceID == 21)))) {
																						if (!(!bEnable_trace_22_to_24 && ((nTraceID == 22) || (nTraceID == 23) || (nTraceID == 24)))) {
																							if (!(!bEnable_trace_36 && (nTraceID == 36))) {
																								// Second pass: an ID that survived its range test
																								// must also have the bit of each list it appears on.
																								// Example: ID 45 with bits 15 and 22 set passes
																								// Sessions, appears only on the bit 22 list, and
																								// returns 1. With bit 22 clear it returns 0 there.
																								bEnable_event_class_Progress_Report = ((dwConfigValue >> 22) & 0x1) != 0;
																								bEnable_event_class_Objects = ((dwConfigValue >> 23) & 0x1) != 0;
																								bEnable_event_class_Errors_And_Warnings = ((dwConfigValue >> 24) & 0x1) != 0;
																								bEnable_event_class_Full_Text = ((dwConfigValue >> 25) & 0x1) != 0;

																								if (!(!bEnable_event_class_Progress_Report && ((nTraceID == 1) || (nTraceID == 4) || (nTraceID == 7) || (nTraceID == 10) || (nTraceID == 13) || (nTraceID == 15) || (nTraceID == 17) || (nTraceID == 19) || (nTraceID == 22) || (nTraceID == 25) || (nTraceID == 28) || (nTraceID == 31) || (nTraceID == 33) || (nTraceID == 37) || (nTraceID == 40) || (nTraceID == 43) || (nTraceID == 45) || (nTraceID == 48) || (nTraceID == 49) || (nTraceID == 50) || (nTraceID == 54) || (nTraceID == 56)))) {
																									if (!(!bEnable_event_class_Objects && ((nTraceID == 2) || (nTraceID == 5) || (nTraceID == 8) || (nTraceID == 11) || (nTraceID == 14) || (nTraceID == 16) || (nTraceID == 18) || (nTraceID == 20) || (nTraceID == 23) || (nTraceID == 26) || (nTraceID == 29) || (nTraceID == 32) || (nTraceID == 34) || (nTraceID == 38) || (nTraceID == 41) || (nTraceID == 44) || (nTraceID == 46) || (nTraceID == 51) || (nTraceID == 55) || (nTraceID == 57)))) {
																										// IDs 58 to 62 appear on no earlier list, so bit 24
																										// alone decides them.
																										if (!(!bEnable_event_class_Errors_And_Warnings && ((nTraceID == 3) || (nTraceID == 6) || (nTraceID == 9) || (nTraceID == 12) || (nTraceID == 21) || (nTraceID == 24) || (nTraceID == 27) || (nTraceID == 30) || (nTraceID == 35) || (nTraceID == 36) || (nTraceID == 39) || (nTraceID == 42) || (nTraceID == 47) || (nTraceID == 52) || (nTraceID == 58) || (nTraceID == 59) || (nTraceID == 60) || (nTraceID == 61) || (nTraceID == 62) || (nTraceID == 63)))) {
																											// ID 53 is kept only when bit 25 is set. All other
																											// IDs pass this level.
																											if (bEnable_event_class_Full_Text || (nTraceID != 53)) {
																												return 1;
																											}
																											// Each return 0 from here outward closes the test
																											// opened at the matching depth above and drops the
																											// ID.
																											return 0;
																										}
																										return 0;
																									}
																									return 0;
																								}
																								return 0;
																							}
																							return 0;
																						}
																						return 0;
																					}
																					return 0;
																				}
																				return 0;
																			}
																			return 0;
																		}
																		return 0;
																	}
																	return 0;
																}
																return 0;
															}
															return 0;
														}
														return 0;
													}
													return 0;
												}
												return 0;
											}
											return 0;
										}
										return 0;
									}
									return 0;
								}
								return 0;
							}
							return 0;
						}
						return 0;
					}
					return 0;
				}
				return 0;
			}
			return 0;
		}
		return 0;
	}

	void Update_CommandText(ref String strTextData) {
	}

	int GetDatabaseByName(String strDatabaseName) {
		return 1;
	}

	/// <summary>
	/// Sends one message built from objMailData to a single To address over SMTP. Returns true on
	/// success, or false when building or sending throws. The message and the client are disposed
	/// either way.
	/// </summary>
	bool SendMailByDotNet(ref MAIL_DATA objMailData) {
		MailMessage msg = null;
		Exception x = null;

		string smtpServerAddress = "";
		string strFrom;
		SmtpClient smtpServer = null;
		string strCC;
		string strBCC;
		string strLogin;
		string strPassword;
		int nPort;
		string strTo;
		string strSubject;
		string strHTMLBody;
		bool bSSL;
		NetworkCredential smtpAccount = null;

		strFrom = objMailData.From;
		strTo = objMailData.To;
		// CC and BCC start empty, so the checks below add no copies unless these assignments
		// change.
		strCC = String.Empty;
		strBCC = String.Empty;
		strSubject = objMailData.Subject;
		smtpServerAddress = objMailData.SMTPClient;
		strLogin = objMailData.SMTPLogin;
		strPassword = objMailData.SMTPPassword;
		strHTMLBody = objMailData.Body;
		nPort = objMailData.SMTPPort;
		bSSL = objMailData.SMTPEnableSSL;

		try {
			msg = new MailMessage();

			// MailAddress throws on a null, empty or malformed address, and the catch turns that
			// into false.
			msg.From = new MailAddress(strFrom);
			msg.To.Add(new MailAddress(strTo));
			if((null != strBCC) && (String.Empty != strBCC)) msg.Bcc.Add(new MailAddress(strBCC));
			if((null != strCC) && (String.Empty != strCC)) msg.CC.Add(new MailAddress(strCC));
			msg.Subject = strSubject;
			msg.Body = strHTMLBody;
			msg.Priority = MailPriority.Normal;

			smtpServer = new SmtpClient(smtpServerAddress, nPort);
			smtpServer.EnableSsl = bSSL;

			// Default credentials are set first. Assigning Credentials afterwards replaces them,
			// so a non-empty login takes effect. A null login also differs from String.Empty and
			// takes that branch.
			smtpServer.UseDefaultCredentials = true;
			if(strLogin != String.Empty) {
				smtpAccount = new NetworkCredential(strLogin, strPassword);
				smtpServer.Credentials = smtpAccount;   //credentials.
			}

			smtpServer.Send(msg);
        }
		catch(Exception e) {
			x = e;
			if(null != x.InnerException) {
				while(null != x.InnerException) {
					x = x.InnerException;
                }
            }
			return false;
        }
		finally {
			if(null != msg) msg.Dispose();
			if(null != smtpServer) smtpServer.Dispose();
		}

		return true;
    }

	[HandleProcessCorruptedStateExceptions]
    protected override void Dispose(bool bDisposing) {
		if(bDisposing) {
			try {
				OnReturn();
            }
			finally {
				base.Dispose(true);
            }
        }
		else {
			base.Dispose(false);
        }
    }
}
