/*
 * Builder contracts that produce a postalizer; the SMTP variant adds optional IMAP settings and
 * returns itself, so calls can be chained before Build.
 */
#region using

using Postalizzazione.MailSenders;

#endregion

namespace Postalizzazione
{
	public interface IBuilderPostalizzatore
	{
		CPostalizzatore Build();
	}

	public interface IBuilderPostalizzatoreSmtp : IBuilderPostalizzatore
	{
		IBuilderPostalizzatoreSmtp AddImapConfiguration(string pImapAddress, int pImapPort, SecureSocketOptions? pImapProtocol = null, string pNomeCartellaPostaInviata = null);
	}
}
