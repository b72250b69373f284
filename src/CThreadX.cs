/// <summary>
/// Holds a CSqlReader together with a row identifier string and a date format string, all taken and
/// stored by the constructor.
/// </summary>
public class CThreadX
{

    private CSqlReader m_pSqlReader = null;

    private string m_strRowGuid = null;

    private string m_strDateFormat = null;

    public CThreadX(CSqlReader pSqlReader
        , string strRowGuid
        , string strDateFormat)
    {
        m_pSqlReader = pSqlReader;

        m_strRowGuid = strRowGuid;
        m_strDateFormat = strDateFormat;
    }
}
