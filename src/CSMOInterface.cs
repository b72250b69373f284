/*
 * Wraps an SMO Server object for derived classes. Each query or change first checks that the
 * server connection is open. Without an open connection it does nothing, or returns 0 for counts
 * and versions. Disposing the object closes the connection through OnReturn.
 */
using System;
using System.Data.SqlClient;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management;

public class CSMOInterface
    : IDisposable
{
    /// <summary>
    /// Derived classes replace this Server when they reconnect, and every method here reads the
    /// field afresh, so they act on the newest Server.
    /// </summary>
    protected Server m_pServer;

	public CSMOInterface() {
		m_pServer = new Server();
    }

	void OnReturn() {
		Disconnect();
    }

	public void Disconnect() {
		if(m_pServer.ConnectionContext.IsOpen) {
			m_pServer.ConnectionContext.Disconnect();
        }
    }

	public void Refresh() {
		if(m_pServer.ConnectionContext.IsOpen) {
			m_pServer.Refresh();
        }
    }

	public void RefreshDatabases() {
		if(m_pServer.ConnectionContext.IsOpen) {
			m_pServer.Databases.Refresh();
        }
    }

	public int GetVersionMajor() {
		int nResult;

		nResult = 0;

		if(m_pServer.ConnectionContext.IsOpen) {
			nResult = m_pServer.VersionMajor;
        }

		return nResult;
    }

	/// <summary>
	/// Any nonzero argument enables auto start. Alter sends the changed property to the server;
	/// without it the change stays on the local object.
	/// </summary>
	public void SetSQLAgentAutoStart(int bSqlAgentAutoStart) {
		if(m_pServer.ConnectionContext.IsOpen) {
			if(null != m_pServer.JobServer) {
				bool bSetValue;

				bSetValue = (bSqlAgentAutoStart != 0);

				m_pServer.JobServer.SqlAgentAutoStart = bSetValue;
				m_pServer.JobServer.Alter();
            }
        }
    }

	public int GetDatabasesCount() {
		int nResult;

		nResult = 0;

		if(m_pServer.ConnectionContext.IsOpen) {
			nResult = m_pServer.Databases.Count;
        }

		return nResult;
    }

	/// <summary>
	/// Walks to the innermost exception, so for a chain A wrapping B wrapping C the message of C is
	/// returned.
	/// </summary>
	protected string GetErrorMsg(Exception pException) {
		//if there is an inner exception display this instead
		if(null != pException.InnerException) {
			while(null != pException.InnerException) {
				pException = pException.InnerException;
            }
        }

		return pException.Message;
    }

	/// <summary>
	/// Only the disposing path closes the connection. The finalizer path does nothing here.
	/// </summary>
	protected virtual void Dispose(bool bDisposing) {
		if(bDisposing) {
			OnReturn();
        }
    }

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
    }
}
