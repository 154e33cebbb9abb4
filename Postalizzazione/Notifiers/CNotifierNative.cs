/*
 * Completes recipient objects passed in by the caller with notification contacts through
 * reflection, instead of adding new sends. The constructor takes the name of the identifier
 * property and a map from each notification type to the property that receives its value. Each
 * qualifying recipient is matched to an object by that identifier, and the mapped properties are
 * filled from its notification data.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using TMaxCommon;

using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Invii;

namespace Postalizzazione.Notifiers;

internal sealed class CNotifierNative<T> : CNotifier where T : COggettoPerInvio
{
    private string NomePropId;
    private readonly Dictionary<eTipoNotifica, string> MappaProprietàNotifica;

    internal override eTipoNotifier TipoNotifier => eTipoNotifier.Nativo;

    internal CNotifierNative(CPostalizzatore pPostalizzatore, string pNomePropId, Dictionary<eTipoNotifica, string> pMappaProprietàNotifica) : base(pPostalizzatore)
    {
        NomePropId = pNomePropId;
        MappaProprietàNotifica = pMappaProprietàNotifica;
    }

    /// <summary>
    /// Both flags are true when a text is present: supplying any SMS text, or an email subject or
    /// body, for a supported type yields a warning that the texts will be ignored.
    /// </summary>
    protected override void EseguiValidazioneAggiuntiva(CInvio pInvio, CEsitoOperazione pRisultato)
    {
        bool lMancanoTestiSms = Postalizzatore.NotificheSupportate.Contains(eTipoNotifica.Sms) && !string.IsNullOrEmpty(pInvio.TestoNotificaSms);
        bool lMancanoTestiEmail = Postalizzatore.NotificheSupportate.Contains(eTipoNotifica.Email) && (!string.IsNullOrEmpty(pInvio.OggettoNotificaEmail) || !string.IsNullOrEmpty(pInvio.TestoNotificaEmail));

        if (lMancanoTestiSms || lMancanoTestiEmail)
        {
            pRisultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Questo postalizzatore utilizza testi predefiniti per le notifiche, eventuali testi specificati verranno ignorati."), true);
        }
    }

    /// <summary>
    /// Looks up public instance properties by name, ignoring case; returns null when none matches.
    /// </summary>
    private PropertyInfo GetPropDestinatario(string pPropName, Type pTipo)
    {
        return pTipo.GetProperty(pPropName, 
            BindingFlags.Public     |
            BindingFlags.Instance   |
            BindingFlags.IgnoreCase
        );
    }

    protected override CEsitoOperazione ProcessaDestinatariNotifiche<TDestinatario>(Dictionary<string, TDestinatario> pDestinatariNotifiche, IReadOnlyList<eTipoNotifica> pConfig, CInvio pInvio, CFlusso pFlusso, IEnumerable<object> pDestinatari)
    {
        CEsitoOperazione lEsitoOp = new CEsitoOperazione("Completamento Oggetto per Invio con dati notifiche", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

        try
        {
            // For each qualifying recipient, the objects in pDestinatari are scanned in order for
            // the first one whose identifier equals the dictionary key. The break stops the scan
            // at that first match.
            foreach (var lDestPair in pDestinatariNotifiche)
            {
                var lKey = lDestPair.Key;
                CDestinatario lDestinatario = (CDestinatario)lDestPair.Value;

                foreach (var lDestOpt in pDestinatari)
                {
                    var lDestType = lDestOpt.GetType();
                    PropertyInfo lPropId = GetPropDestinatario(NomePropId, lDestType);
                    // Objects without the identifier property are skipped. The value is cast to
                    // string, so a non-string property throws, and the exception is reported
                    // through the catch.
                    if (lPropId != null && (string)lPropId.GetValue(lDestOpt) == lKey)
                    {
                        foreach (eTipoNotifica lTipoNotifica in pConfig)
                        {
                            // Configured types that have no entry in the map are skipped.
                            if (MappaProprietàNotifica.TryGetValue(lTipoNotifica, out string lNomePropDest))
                            {
                                PropertyInfo lPropDest = GetPropDestinatario(lNomePropDest, lDestType);

                                // A property is filled only when it exists, is still null, and the
                                // recipient's notification data is valid for that type, so values
                                // already set on the object are kept.
                                if (lPropDest != null && lPropDest.GetValue(lDestOpt) == null && lDestinatario.Notifiche.IsValidoPer(lTipoNotifica))
                                {
                                    lPropDest.SetValue(lDestOpt, lDestinatario.Notifiche.GetValoreNotifica(lTipoNotifica));
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception lEccezione)
        {
            lEsitoOp.AssegnaEsitoDaEccezione(lEccezione, "");
        }

        return lEsitoOp;
    }
}
