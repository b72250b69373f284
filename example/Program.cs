/*
 * Connects a CSqlReader to the server, login and password given as the first three arguments,
 * prints the connection result, major version and database count, then sets SQL Agent auto-start
 * from the fourth argument.
 */
using System;

/// <summary>
/// Arguments: server login password SQL-Agent-auto-start (0 or 1)
/// </summary>
class Program
{
	static void Main(string[] args) {
		using(CSqlReader pSqlReader = new CSqlReader()) {
			pSqlReader.m_strServerName = args[0];
			pSqlReader.m_strLoginName = args[1];
			pSqlReader.m_strLoginPassword = args[2];

			Console.WriteLine("GetServerConnection: " + pSqlReader.GetServerConnection());
			Console.WriteLine("GetVersionMajor: " + pSqlReader.GetVersionMajor());
			Console.WriteLine("GetDatabasesCount: " + pSqlReader.GetDatabasesCount());

			pSqlReader.SetSQLAgentAutoStart(int.Parse(args[3]));
		}
	}
}
