using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Imposta o restituisce la configurazione delle notifiche di un invio.
    /// </summary>
    /// <remarks>
    /// Utilizzabili impostazioni per l'email se si sceglie un canale compatibile per l'email (SMTP, IMAP, API). Per
    /// l'utilizzo degli SMS lo stesso discorso ma per il relativo canale (API oppure manuale).
    /// </remarks>
    public class CNotificheInvio
    {
        /// <summary>
        /// Restituisce le informazioni relative alla notifica email da configurare da mandare al destinatario.
        /// </summary>
        public CIndirizzoEmail? Email { get; set; } = new();

        /// <summary>
        /// Restituisce le informazioni relative alla notifica per gli SMS da configurare da mandare al destinatario.
        /// </summary>
        public CTelefono? Telefono { get; set; } = new();

        /// <summary>
        /// Verifica se l'oggetto <see cref="Email" /> sia valido per l'invio di una notifica. L'indirizzo email può essere
        /// mancante, ma non contenere valori errati.
        /// </summary>
        public bool IsValidoPerInvioEmail => Email != null && Email.IsValido().IsOk;

        /// <summary>
        /// Verifica se l'oggetto <see cref="Telefono" /> sia valido per l'invio di una notifica. Il numero di telefono
        /// può essere mancante, ma non contenere valori errati.
        /// </summary>
        public bool IsValidoPerInvioSms => Telefono != null && Telefono.IsValido().IsOk;

        /// <summary>
        /// Mappatura tra enumerazione e verifica delle proprietà
        /// per vedere se sono valide per l'invio con quella tipologia di notifica.
        /// </summary>
        private static readonly Dictionary<eTipoNotifica, Func<CNotificheInvio, bool>> ValidatoriNotifica = new()
        {
            { eTipoNotifica.Email, x => x.IsValidoPerInvioEmail },
            { eTipoNotifica.Sms, x => x.IsValidoPerInvioSms }
        };

        /// <summary>
        /// Verifica se la configurazione delle notifiche è valida per l'invio relativo al tipo di notifica
        /// specificata.
        /// </summary>
        /// <param name="pTipoNotifica">Il tipo di notifica da controllare.</param>
        /// <returns><see langword="true" /> se la configurazione è valida, <see langword="false" /> altrimenti.</returns>
        public bool IsValidoPer(eTipoNotifica pTipoNotifica)
            => ValidatoriNotifica.TryGetValue(pTipoNotifica, out Func<CNotificheInvio, bool>? lValidatore) && lValidatore(this);

        /// <summary>
        /// Restituisce il valore corrispondente alla configurazione di una notifica per un determinato tipo.
        /// </summary>
        /// <param name="pTipoNotifica">Il tipo di notifica da controllare.</param>
        /// <returns>
        /// L'eventuale valore da utilizzare in invio per il canale <see cref="pTipoNotifica" />.
        /// </returns>
        public object? GetValoreNotifica(eTipoNotifica pTipoNotifica)
            => pTipoNotifica switch
            {
                eTipoNotifica.Email => IsValidoPerInvioEmail ? Email?.Indirizzo : null,
                eTipoNotifica.Sms => IsValidoPerInvioSms ? Telefono?.Numero : null,
                _ => null
            };
    }
}
