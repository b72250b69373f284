// A plain SQL Server stand-in, not SQL Server and no database. It listens on 127.0.0.1, speaks
// just enough TDS for SMO to log in with the one login it was started with, and answers SMO's
// queries from its own state: a product version, a list of database names and SQL Agent's
// auto_start flag.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class CSqlServerStandIn
	: IDisposable
{
	public string m_strVersion;
	public List<string> m_listDatabases;
	public bool m_bAgentAutoStart;
	public int m_nPort;

	string m_strLoginName;
	string m_strLoginPassword;
	TcpListener m_pListener;

	public CSqlServerStandIn(int nPort, string strLoginName, string strLoginPassword, string strVersion, params string[] arrDatabases) {
		m_strLoginName = strLoginName;
		m_strLoginPassword = strLoginPassword;
		m_strVersion = strVersion;
		m_listDatabases = new List<string>(arrDatabases);

		m_pListener = new TcpListener(IPAddress.Loopback, nPort);
		m_pListener.Start();
		m_nPort = ((IPEndPoint)m_pListener.LocalEndpoint).Port;
		new Thread(Accept) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Arguments: port login password version [database ...]
	/// </summary>
	static void Main(string[] args) {
		CSqlServerStandIn pStandIn = new CSqlServerStandIn(int.Parse(args[0]), args[1], args[2], args[3], args[4..]);

		Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + pStandIn.m_nPort);
		Thread.Sleep(Timeout.Infinite);
	}

	public void Dispose() {
		m_pListener.Stop();
	}

	void Accept() {
		try {
			while(true) {
				TcpClient pClient = m_pListener.AcceptTcpClient();

				new Thread(() => Serve(pClient)) { IsBackground = true }.Start();
			}
		}
		catch(SocketException) {
			// The listener was stopped.
		}
	}

	void Serve(TcpClient pClient) {
		using(pClient) {
			NetworkStream pStream = pClient.GetStream();

			try {
				while(true) {
					MemoryStream pMessage = new MemoryStream();
					byte[] arrHeader = new byte[8];
					int nLength;

					do {
						pStream.ReadExactly(arrHeader);
						nLength = (arrHeader[2] << 8) + arrHeader[3];
						byte[] arrPayload = new byte[nLength - 8];
						pStream.ReadExactly(arrPayload);
						pMessage.Write(arrPayload);
					} while(0 == (arrHeader[1] & 0x01));

					Send(pStream, Answer(arrHeader[0], pMessage.ToArray()));
				}
			}
			catch(IOException) {
				// The client closed the connection.
			}
		}
	}

	/// <summary>
	/// Sends one reply message in packets of at most 4096 bytes, the size the login sets.
	/// </summary>
	static void Send(NetworkStream pStream, byte[] arrReply) {
		int nOffset = 0;
		byte nPacketID = 1;

		do {
			int nChunk = Math.Min(4088, arrReply.Length - nOffset);
			bool bLast = (nOffset + nChunk == arrReply.Length);

			pStream.Write(new byte[] { 0x04, (byte)(bLast ? 1 : 0), (byte)((nChunk + 8) >> 8), (byte)(nChunk + 8), 0, 0, nPacketID++, 0 });
			pStream.Write(arrReply, nOffset, nChunk);
			nOffset += nChunk;
		} while(nOffset < arrReply.Length);
	}

	byte[] Answer(int nType, byte[] arrData) {
		MemoryStream pReply = new MemoryStream();
		BinaryWriter w = new BinaryWriter(pReply);
		int[] arrVersion = Array.ConvertAll(m_strVersion.Split('.'), int.Parse);
		byte[] arrVersionBytes = { (byte)arrVersion[0], (byte)arrVersion[1], (byte)(arrVersion[2] >> 8), (byte)arrVersion[2] };

		if(0x12 == nType) {
			// PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
			w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF });
			w.Write(arrVersionBytes);
			w.Write(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0 });
		}
		else if(0x10 == nType) {
			// LOGIN7: the user name and the password, whose bytes are stored nibble-swapped, then
			// XORed with 0xA5.
			string strUser = Encoding.Unicode.GetString(arrData, BitConverter.ToUInt16(arrData, 40), 2 * BitConverter.ToUInt16(arrData, 42));
			byte[] arrPassword = new byte[2 * BitConverter.ToUInt16(arrData, 46)];

			for(int i = 0; i < arrPassword.Length; i++) {
				int b = arrData[BitConverter.ToUInt16(arrData, 44) + i] ^ 0xA5;

				arrPassword[i] = (byte)((b << 4) | (b >> 4));
			}
			if((strUser != m_strLoginName) || (Encoding.Unicode.GetString(arrPassword) != m_strLoginPassword)) {
				Token(w, 0xAA, b => {
					b.Write(18456);
					b.Write(new byte[] { 1, 14 });
					UsVarChar(b, "Login failed for user '" + strUser + "'.");
					BVarChar(b, "");
					BVarChar(b, "");
					b.Write(1);
				});
				Done(w, 0x02, 0);
			}
			else {
				EnvChange(w, 1, "master");
				EnvChange(w, 4, "4096");
				Token(w, 0xE3, b => b.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
				Token(w, 0xAD, b => {
					b.Write(new byte[] { 1, 0x74, 0, 0, 4 });
					BVarChar(b, "SqlServerStandIn");
					b.Write(arrVersionBytes);
				});
				Done(w, 0, 0);
			}
		}
		else if(6 == nType) {
			// Attention: the client stops reading a result.
			Done(w, 0x20, 0);
		}
		else {
			// A SQL batch, or an RPC call whose statement is the first parameter; both after
			// ALL_HEADERS.
			int nOffset = BitConverter.ToInt32(arrData, 0);
			string strText;

			if(1 == nType) {
				strText = Encoding.Unicode.GetString(arrData, nOffset, arrData.Length - nOffset);
			}
			else {
				nOffset += (0xFFFF == BitConverter.ToUInt16(arrData, nOffset)) ? 4 : 2 + 2 * BitConverter.ToUInt16(arrData, nOffset);
				nOffset += 2;
				nOffset += 1 + 2 * arrData[nOffset] + 1 + 1;
				if(0xFFFF == BitConverter.ToUInt16(arrData, nOffset)) {
					// nvarchar(max): total length, then chunks ending with an empty one.
					StringBuilder pText = new StringBuilder();
					int nChunk;

					nOffset += 2 + 5 + 8;
					while(0 != (nChunk = BitConverter.ToInt32(arrData, nOffset))) {
						pText.Append(Encoding.Unicode.GetString(arrData, nOffset + 4, nChunk));
						nOffset += 4 + nChunk;
					}
					strText = pText.ToString();
				}
				else {
					strText = Encoding.Unicode.GetString(arrData, nOffset + 9, BitConverter.ToUInt16(arrData, nOffset + 7));
				}
			}
			Query(w, strText, arrVersion);
		}

		return pReply.ToArray();
	}

	void Query(BinaryWriter w, string strText, int[] arrVersion) {
		int nMicrosoftVersion = (arrVersion[0] << 24) | (arrVersion[1] << 16) | arrVersion[2];

		if(strText.Contains("host_platform")) {
			// The server information that SMO reads on connect.
			Result(w, 0x11, new[] { "DatabaseEngineType", "Edition", "EditionID", "DatabaseEngineEdition", "ProductVersion", "MicrosoftVersion", "IsFabricServer", "Collation" }
				, new object[] { 1, "Developer Edition (64-bit)", -2117995310L, 3, m_strVersion, nMicrosoftVersion, 0, "SQL_Latin1_General_CP1_CI_AS" });
			Result(w, 0x11, new[] { "host_platform" }, new object[] { "Linux" });
			Result(w, 0x10, new[] { "ConnectionProtocol" }, new object[] { "TCP" });
		}
		else if(strText.Contains("SERVERPROPERTY(N'servername')")) {
			Result(w, 0x10, new[] { "" }, new object[] { "SqlServerStandIn" });
		}
		else if(strText.Contains("sp_set_sqlagent_properties @auto_start=")) {
			// Only the literal text "@auto_start=1" turns the flag on, and any other value turns
			// it off, while SQL Server evaluates the argument it is given.
			m_bAgentAutoStart = strText.Contains("@auto_start=1");
			Done(w, 0, 0);
		}
		else if(strText.Contains(" AS [")) {
			// A SELECT whose columns are all written "expr AS [Alias]": one row valued from this
			// stand-in's state, or one row per database for the database list.
			MatchCollection pColumns = Regex.Matches(strText, @"(\S+)\s+AS\s+\[([^\]]+)\]");
			string[] arrColumns = new string[pColumns.Count];
			List<object[]> listRows = new List<object[]>();
			bool bAllDatabases = strText.Contains("master.sys.databases") && !strText.Contains("WHERE");

			// A query that is not a plain list of master.sys.databases gets a single row named
			// "SqlServerStandIn", unlike SQL Server, which returns the rows its WHERE clause
			// selects.
			foreach(string strDatabase in (bAllDatabases ? m_listDatabases.ToArray() : new[] { "SqlServerStandIn" })) {
				object[] arrRow = new object[pColumns.Count];

				for(int i = 0; i < pColumns.Count; i++) {
					string strExpression = pColumns[i].Groups[1].Value;

					arrColumns[i] = pColumns[i].Groups[2].Value;
					switch(arrColumns[i]) {
						case "VersionMajor": arrRow[i] = arrVersion[0]; break;
						case "VersionMinor": arrRow[i] = arrVersion[1]; break;
						case "BuildNumber": arrRow[i] = arrVersion[2]; break;
						case "Edition": arrRow[i] = "Developer Edition (64-bit)"; break;
						case "EngineEdition": arrRow[i] = 3; break;
						case "Name": arrRow[i] = strDatabase; break;
						case "Collation": arrRow[i] = "SQL_Latin1_General_CP1_CI_AS"; break;
						case "LocaleID": arrRow[i] = 1033; break;
						case "SqlAgentAutoStart": arrRow[i] = m_bAgentAutoStart; break;
						default:
							if(strExpression.EndsWith("bit)")) {
								arrRow[i] = false;
							}
							else if(strExpression.EndsWith("N'')") || strExpression.Contains("sysname")) {
								arrRow[i] = "";
							}
							else {
								arrRow[i] = 0;
							}
							break;
					}
				}
				listRows.Add(arrRow);
			}
			Result(w, 0x10, arrColumns, listRows.ToArray());
		}
		else {
			// Any other statement gets a bare DONE with no rows and changes nothing, whereas SQL
			// Server would run it.
			Done(w, 0, 0);
		}
	}

	/// <summary>
	/// One result set whose column types come from the first row's values: int, long, bool or string.
	/// </summary>
	static void Result(BinaryWriter w, ushort nDoneStatus, string[] arrColumns, params object[][] arrRows) {
		w.Write((byte)0x81);
		w.Write((ushort)arrColumns.Length);
		for(int i = 0; i < arrColumns.Length; i++) {
			w.Write(0);
			w.Write((ushort)0);
			if(arrRows[0][i] is int) {
				w.Write((byte)0x38);
			}
			else if(arrRows[0][i] is long) {
				w.Write((byte)0x7F);
			}
			else if(arrRows[0][i] is bool) {
				w.Write((byte)0x32);
			}
			else {
				w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
			}
			BVarChar(w, arrColumns[i]);
		}
		foreach(object[] arrRow in arrRows) {
			w.Write((byte)0xD1);
			foreach(object pValue in arrRow) {
				if(pValue is int) {
					w.Write((int)pValue);
				}
				else if(pValue is long) {
					w.Write((long)pValue);
				}
				else if(pValue is bool) {
					w.Write((bool)pValue);
				}
				else {
					w.Write((ushort)(2 * ((string)pValue).Length));
					w.Write(Encoding.Unicode.GetBytes((string)pValue));
				}
			}
		}
		Done(w, nDoneStatus, arrRows.Length);
	}

	static void Token(BinaryWriter w, byte nToken, Action<BinaryWriter> pWriteBody) {
		MemoryStream pBody = new MemoryStream();

		pWriteBody(new BinaryWriter(pBody));
		w.Write(nToken);
		w.Write((ushort)pBody.Length);
		w.Write(pBody.ToArray());
	}

	static void EnvChange(BinaryWriter w, byte nType, string strValue) {
		Token(w, 0xE3, b => {
			b.Write(nType);
			BVarChar(b, strValue);
			BVarChar(b, strValue);
		});
	}

	static void Done(BinaryWriter w, ushort nStatus, long nRowCount) {
		w.Write((byte)0xFD);
		w.Write(nStatus);
		w.Write((ushort)0);
		w.Write(nRowCount);
	}

	static void BVarChar(BinaryWriter w, string strValue) {
		w.Write((byte)strValue.Length);
		w.Write(Encoding.Unicode.GetBytes(strValue));
	}

	static void UsVarChar(BinaryWriter w, string strValue) {
		w.Write((ushort)strValue.Length);
		w.Write(Encoding.Unicode.GetBytes(strValue));
	}
}
