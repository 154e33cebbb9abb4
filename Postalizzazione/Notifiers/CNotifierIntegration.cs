/*
 * Delivers notifications by adding new email and SMS sends to the flow, built from the
 * notification data of each qualifying recipient. Validation requires the notification texts on
 * the original send, because those texts become the subject and body of the new sends. Each
 * qualifying recipient is copied into a new email or SMS recipient whose address or number comes
 * from its notification data. A new send is added to the flow only when it has at least one
 * recipient.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TMaxCommon;

using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Destinatari;

namespace Postalizzazione.Notifiers;

internal sealed class CNotifierIntegration : CNotifier
{
    internal override eTipoNotifier TipoNotifier => eTipoNotifier.AdIntegrazione;

    internal CNotifierIntegration(CPostalizzatore pPostalizzatore) : base(pPostalizzatore)
    {
    }

    /// <summary>
    /// Flags an error when a supported type lacks its text. For email both subject and body are
    /// needed, so with Email supported, a subject of "X" and an empty body still fail. Types the
    /// postalizzatore does not support need no text.
    /// </summary>
    protected override void EseguiValidazioneAggiuntiva(CInvio pInvio, CEsitoOperazione pRisultato)
    {
        bool lMancanoTestiSms = Postalizzatore.NotificheSupportate.Contains(eTipoNotifica.Sms) && string.IsNullOrEmpty(pInvio.TestoNotificaSms);
        bool lMancanoTestiEmail = Postalizzatore.NotificheSupportate.Contains(eTipoNotifica.Email) && (string.IsNullOrEmpty(pInvio.OggettoNotificaEmail) || string.IsNullOrEmpty(pInvio.TestoNotificaEmail));

        if(lMancanoTestiSms || lMancanoTestiEmail)
        {
            pRisultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Questo postalizzatore non supporta le notifiche: devono pertanto essere specificati i testi per le notifiche."), true);
        }
    }

    /// <summary>
    /// Any exception raised while building the sends is caught and turned into the returned result.
    /// </summary>
    protected override CEsitoOperazione ProcessaDestinatariNotifiche<TDestinatario>(Dictionary<string, TDestinatario> pDestinatariNotifiche, IReadOnlyList<eTipoNotifica> pConfig, CInvio pInvio, CFlusso pFlusso, IEnumerable<object> pDestinatari)
    {
        CEsitoOperazione lEsitoOp = new CEsitoOperazione("Preparazione invii aggiuntivi per notifiche", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

        try
        {
            // One email send carries all qualifying recipients; its subject and plain text come
            // from the original send.
            if (pConfig.Contains(eTipoNotifica.Email))
            {
                CInvioEmail lEmailNotifica = new CInvioEmail()
                {
                    Oggetto = pInvio.OggettoNotificaEmail,
                    TestoPlain = pInvio.TestoNotificaEmail,
                };

                // Only recipients whose notification data is valid for email are copied. Each
                // becomes a To recipient addressed to the notification email, keeping
                // Identificativo, Nominativo and DatiAggiuntivi.
                foreach (TDestinatario lDestinatario in pDestinatariNotifiche.Values.Where(x => x.Notifiche.IsValidoPer(eTipoNotifica.Email)))
                {
                    CDestinatario lDestinatarioBase = (CDestinatario)lDestinatario;
                    CDestinatarioEmail lNewDest = new CDestinatarioEmail()
                    {
                        Identificativo = lDestinatarioBase.Identificativo,
                        Nominativo = lDestinatarioBase.Nominativo,
                        DatiAggiuntivi = lDestinatarioBase.DatiAggiuntivi,
                        Tipo = TipoDestinatarioEmail.To,
                        Email = lDestinatarioBase.Notifiche.Email
                    };
                    lEmailNotifica.AggiungiDestinatario(lNewDest);
                }

                // Se sono presenti allegati vengono aggiunti all'email di notifica
                foreach (var documento in ((CInvioDocumentale)pInvio).Documenti)
                {
                    // Documents are read through the send as a CInvioDocumentale. They are
                    // attached before the recipient count is checked, so they are added even when
                    // no recipient qualified.
                    lEmailNotifica.AggiungiDocumento(documento);
                }

                // An email send with no recipients is not added to the flow; the case is recorded
                // as a warning.
                if (lEmailNotifica.Destinatari.Count > 0)
                {
                    pFlusso.AggiungiInvio(lEmailNotifica);
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione("Preparazione invio email per notifiche", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, ""), true);
                }
                else
                {
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione($"L'invio email per notifiche non è stato predisposto per mancanza di destinatari validi", EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, ""), true);
                }
            }

            if (pConfig.Contains(eTipoNotifica.Sms))
            {
                
                // SMS follows the same pattern using the send's SMS text, but carries no
                // documents.
                CInvioSMS lSmsNotifica = new CInvioSMS()
                {
                    Testo = pInvio.TestoNotificaSms,
                };

                foreach (TDestinatario lDestinatario in pDestinatariNotifiche.Values.Where(x => x.Notifiche.IsValidoPer(eTipoNotifica.Sms)))
                {
                    CDestinatario lDestinatarioBase = (CDestinatario)lDestinatario;
                    // The number is taken from the notification data's Telefono, keeping the
                    // recipient's identity fields.
                    CDestinatarioSMS lNewDest = new CDestinatarioSMS()
                    {
                        Identificativo = lDestinatarioBase.Identificativo,
                        Nominativo = lDestinatarioBase.Nominativo,
                        DatiAggiuntivi = lDestinatarioBase.DatiAggiuntivi,
                        NumeroTelefono = lDestinatarioBase.Notifiche.Telefono
                    };
                    lSmsNotifica.AggiungiDestinatario(lNewDest);
                }

                // As with email, an SMS send with no recipients stays out of the flow and leaves a
                // warning.
                if (lSmsNotifica.Destinatari.Count > 0)
                {
                    pFlusso.AggiungiInvio(lSmsNotifica);
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione("Preparazione invio sms per notifiche", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, ""), true);
                }
                else
                {
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione($"L'invio sms per notifiche non è stato predisposto per mancanza di destinatari validi", EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, ""), true);
                }
            }

            // A sub-result is added whenever Email or Sms is configured, so this warning appears
            // only when the configuration holds neither.
            if (lEsitoOp.listaSottoEsiti.Count == 0)
            {
                lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Nessun invio di notifica preparato", "");
            }
        }
        catch (Exception lEccezione)
        {
            // The result already holds any sub-results added before the exception.
            lEsitoOp.AssegnaEsitoDaEccezione(lEccezione, "");
        }

        return lEsitoOp;
    }
}
