/*
 * Wraps an email address with an optional display name and type, and derives its domain parts. It
 * converts the address to MimeKit and Graph objects and validates it by having MimeKit parse it.
 * Equality and hashing look at the address alone, ignoring the name.
 */
using Microsoft.Graph.Models;
using MimeKit;
using Postalizzazione.ClassiStatiche;
using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CIndirizzoEmail : IValidabile
  {
    public string? Indirizzo
    { get; set; }
    public string? Nome { get; set; }
    public TipoEmail Tipo { get; set; }

    public string Dominio
    {
      get
      {
        if (string.IsNullOrEmpty(Indirizzo)) return string.Empty;
        var atIndex = Indirizzo.IndexOf('@');
        if (atIndex < 0 || atIndex == Indirizzo.Length - 1) return string.Empty;
        return Indirizzo.Substring(atIndex + 1);
      }
    }

    public string DominioPrimoLivello
    {
      get
      {
        var dominio = this.Dominio;
        if (string.IsNullOrEmpty(dominio)) return string.Empty;
        // The last label: "mail.example.it" yields "it".
        var dotIndex = dominio.LastIndexOf('.');
        return dotIndex < 0 ? dominio : dominio.Substring(dotIndex + 1);
      }
    }
    /// <summary>
    /// For "example.it" the remaining part has no dot, so LastIndexOf returns -1 and Substring(0)
    /// returns "example" whole.
    /// </summary>
    public string DominioSecondoLivello
    {
      get
      {
        var dominio = this.Dominio;
        if (string.IsNullOrEmpty(dominio)) return string.Empty;
        // The label before the last one: "mail.example.it" yields "example"; a domain with no dot
        // is returned whole by both properties.
        var dotIndex = dominio.LastIndexOf('.');
        if (dotIndex < 0) return dominio;
        var resto = dominio.Substring(0, dotIndex);
        return resto.Substring(resto.LastIndexOf('.') + 1);
      }
    }

    public CIndirizzoEmail()
    { }

    public CIndirizzoEmail(string pIndirizzo, string? pNome = null, TipoEmail pTipo = TipoEmail.NonCertificata)
    {
      Indirizzo = pIndirizzo;
      Nome = pNome;
      Tipo = pTipo;
    }

    /// <summary>
    /// Without a name, the address string is handed to MailboxAddress.Parse, which throws if it is
    /// not a valid mailbox; with a name, the constructor is used instead.
    /// </summary>
    internal MailboxAddress ToMailKitAddress()
    {
      if (string.IsNullOrEmpty(Nome))
        return MailboxAddress.Parse(Indirizzo);

      return new MailboxAddress(Nome, Indirizzo);
    }
    internal Recipient ToGraphRecipient()
    {
      var emailAddress = new EmailAddress
      {
        Address = Indirizzo,
        Name = Nome,
      };

      if (string.IsNullOrEmpty(Nome)) return new Recipient { EmailAddress = new() { Address = Indirizzo } };

      return new Recipient { EmailAddress = emailAddress };
    }

    /// <summary>
    /// Verifica l'uguaglianza dell'indirizzo a prescindere dal nome assegnato.
    /// </summary>
    public override bool Equals(object? obj)
    {
      if (this == obj)
        return true;

      if (obj is null || obj.GetType() != GetType())
        return false;

      CIndirizzoEmail indirizzoEmail = (CIndirizzoEmail)obj;
      return Indirizzo.Equals(indirizzoEmail.Indirizzo, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
      return this.Indirizzo.ToLower().GetHashCode();
    }

    /// <summary>
    /// An empty address returns the error at once. Otherwise MimeKit parsing decides, and its
    /// exception is turned into the error result instead of propagating.
    /// </summary>
    public CEsitoOperazione IsValido()
    {
      CEsitoOperazione vEsito = new CEsitoOperazione($"Validazione Indirizzo Email", EsitoOperazioneEnum.OK);

      // Validazione del campo Indirizzo
      if (string.IsNullOrEmpty(Indirizzo))
        return vEsito.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Indirizzo)));

      try
      {
        MailboxAddress.Parse(Indirizzo);
      }
      catch (Exception ex)
      {
        vEsito.AssegnaEsitoDaEccezione(ex, "Indirizzo Email non valido.");
      }

      return vEsito;
    }
  }
}
