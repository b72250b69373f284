using Xunit;

public class CSqlReaderTests
{
	[Fact]
	public void NeverConnectedReaderReadsZeroAndChangesNothing() {
		CSqlReader pSqlReader = new CSqlReader();

		Assert.Equal(0, pSqlReader.GetVersionMajor());
		Assert.Equal(0, pSqlReader.GetDatabasesCount());

		pSqlReader.Refresh();
		pSqlReader.RefreshDatabases();
		pSqlReader.SetSQLAgentAutoStart(1);
		pSqlReader.ReleaseServerConnection();
		pSqlReader.Dispose();
	}
}
