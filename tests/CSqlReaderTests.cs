using System.Reflection;

using Xunit;

/// <summary>
/// Each connection test starts its own SQL Server stand-in on a free loopback port and joins a
/// CSqlReader to it as the example does.
/// </summary>
public class CSqlReaderTests
{
	/// <summary>
	/// Asserts the GetServerConnection result, 1 for the right password and 0 for a wrong one, so
	/// that a test fails early on an unexpected login outcome; the reader is returned even after a
	/// failed login.
	/// </summary>
	static CSqlReader Connect(CSqlServerStandIn pStandIn, string strLoginPassword, int nExpected) {
		CSqlReader pSqlReader = new CSqlReader();

		pSqlReader.m_strServerName = "127.0.0.1," + pStandIn.m_nPort;
		pSqlReader.m_strLoginName = "sa";
		pSqlReader.m_strLoginPassword = strLoginPassword;
		Assert.Equal(nExpected, pSqlReader.GetServerConnection());

		return pSqlReader;
	}

	[Fact]
	public void WrongPasswordConnectsNotAndReadsZeroAndChangesNothing() {
		using(CSqlServerStandIn pStandIn = new CSqlServerStandIn(0, "sa", "secret", "16.0.1000", "master", "msdb"))
		using(CSqlReader pSqlReader = Connect(pStandIn, "wrong", 0)) {
			Assert.Equal(0, pSqlReader.GetVersionMajor());
			Assert.Equal(0, pSqlReader.GetDatabasesCount());

			pSqlReader.SetSQLAgentAutoStart(1);
			Assert.False(pStandIn.m_bAgentAutoStart);
		}
	}

	[Fact]
	public void VersionMajorChangesOnlyOnRefresh() {
		using(CSqlServerStandIn pStandIn = new CSqlServerStandIn(0, "sa", "secret", "16.0.1000", "master", "msdb"))
		using(CSqlReader pSqlReader = Connect(pStandIn, "secret", 1)) {
			Assert.Equal(16, pSqlReader.GetVersionMajor());

			pStandIn.m_strVersion = "15.0.2000";
			Assert.Equal(16, pSqlReader.GetVersionMajor());

			pSqlReader.Refresh();
			Assert.Equal(15, pSqlReader.GetVersionMajor());
		}
	}

	[Fact]
	public void DatabasesCountChangesOnlyOnRefreshDatabases() {
		using(CSqlServerStandIn pStandIn = new CSqlServerStandIn(0, "sa", "secret", "16.0.1000", "master", "tempdb", "model", "msdb"))
		using(CSqlReader pSqlReader = Connect(pStandIn, "secret", 1)) {
			Assert.Equal(4, pSqlReader.GetDatabasesCount());

			pStandIn.m_listDatabases.Add("Sales");
			Assert.Equal(4, pSqlReader.GetDatabasesCount());

			pSqlReader.RefreshDatabases();
			Assert.Equal(5, pSqlReader.GetDatabasesCount());
		}
	}

	[Fact]
	public void SetSQLAgentAutoStartReachesTheServer() {
		using(CSqlServerStandIn pStandIn = new CSqlServerStandIn(0, "sa", "secret", "16.0.1000", "master", "msdb"))
		using(CSqlReader pSqlReader = Connect(pStandIn, "secret", 1)) {
			pSqlReader.SetSQLAgentAutoStart(1);
			Assert.True(pStandIn.m_bAgentAutoStart);

			pSqlReader.SetSQLAgentAutoStart(0);
			Assert.False(pStandIn.m_bAgentAutoStart);
		}
	}

	[Fact]
	public void ReleaseServerConnectionAndDisposeCloseTheConnection() {
		using(CSqlServerStandIn pStandIn = new CSqlServerStandIn(0, "sa", "secret", "16.0.1000", "master", "msdb")) {
			// Kept out of a using block, because the test disposes the reader itself and then
			// checks that it still answers 0.
			CSqlReader pSqlReader = Connect(pStandIn, "secret", 1);

			pSqlReader.ReleaseServerConnection();
			Assert.Equal(0, pSqlReader.GetVersionMajor());

			Assert.Equal(1, pSqlReader.GetServerConnection());
			Assert.Equal(16, pSqlReader.GetVersionMajor());

			pSqlReader.Dispose();
			Assert.Equal(0, pSqlReader.GetVersionMajor());
		}
	}

	[Fact]
	public void FullTextBitKeepsTraceId53() {
		MethodInfo pFilter = typeof(CSqlReader).GetMethod("FilterByConfiguration", BindingFlags.NonPublic | BindingFlags.Instance);

		using(CSqlReader pSqlReader = new CSqlReader()) {
			// The two masks differ only in bit 25 (0x2000000): with that bit set, 53 gives 1, and
			// without it, 0.
			Assert.Equal(1, pFilter.Invoke(pSqlReader, new object[] { 53, 0x3FFFFFFu }));
			Assert.Equal(0, pFilter.Invoke(pSqlReader, new object[] { 53, 0x1FFFFFFu }));
		}
	}
}
