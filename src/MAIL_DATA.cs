/// <summary>
/// The mail that CSqlReader.SendMailByDotNet sends, with the SMTP server that sends it.
/// </summary>
public struct MAIL_DATA
{
	public string From;
	public string To;
	public string Subject;
	public string Body;
	public string SMTPClient;
	public string SMTPLogin;
	public string SMTPPassword;
	public int SMTPPort;
	public bool SMTPEnableSSL;
}
