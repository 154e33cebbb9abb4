/*
 * Base for notifiers that pick, for each send in a flow, the recipients who qualify for
 * notifications and pass them to a subclass that acts on them. AggiungiConfigurazione links a send
 * type to the notification types allowed for it. PreparaNotifiche walks the flow's postal sends
 * and then its email sends. For each send, PreparaInvioNotifica checks the send's Notifica flag,
 * looks up the configured types, builds the recipient dictionary and calls
 * ProcessaDestinatariNotifiche. ValidaDatiNotifiche is a separate check: it adds warnings for
 * email sends, then runs the subclass's own checks, and all steps report through CEsitoOperazione
 * results.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TMaxCommon;

using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Entità;

using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Destinatari;

namespace Postalizzazione.Notifiers;

internal abstract class CNotifier
{
    /// <summary>
    /// Registrations are kept in call order, and several may name the same send type; their
    /// notification lists are merged on lookup.
    /// </summary>
    protected readonly List<ConfigurazioneTipoInvio> Configurazioni = [];

    internal abstract eTipoNotifier TipoNotifier
    {
        get;
    }

    internal CNotifier(CPostalizzatore pPostalizzatore)
    {
        Postalizzatore = pPostalizzatore;
    }

    /// <summary>
    /// Matching is later done by exact runtime type, so registering a base type does not cover its
    /// subclasses.
    /// </summary>
    internal void AggiungiConfigurazione<TInvio>(params eTipoNotifica[] pNotifiche) where TInvio : CInvio
    {
        Configurazioni.Add(new ConfigurazioneTipoInvio(typeof(TInvio), pNotifiche.ToList()));
    }

    /// <summary>
    /// Returns null, not an empty list, when no registration names exactly this type. Otherwise the
    /// lists are joined without duplicates: registering CInvioEmail with Email and Sms, and again
    /// with Sms, yields Email, Sms.
    /// </summary>
    protected IReadOnlyList<eTipoNotifica> GetTipiNotificaSupportati(Type pTipoInvio)
    {
        List<ConfigurazioneTipoInvio> lConfigs = Configurazioni.Where(x => x.TipoInvio == pTipoInvio).ToList();
        if (lConfigs.Count == 0)
        {
            return null;
        }
        else
        {
            return lConfigs.SelectMany(x => x.Notifiche).Distinct().ToList();
        }
    }

    /// <summary>
    /// A recipient qualifies when it has a Nominativo, has notification data valid for at least one
    /// type the postalizzatore supports, and passes the protocol filter.
    /// </summary>
    protected Dictionary<string, TDestinatario> CreaDizionarioDestinatari<TDestinatario>(CInvio pInvio) where TDestinatario : CDestinatario
    {
        // The default filter rejects everyone, so a recipient type that matches neither branch
        // below yields an empty dictionary.
        Func<TDestinatario, bool> lFiltroProtocollo = x => 
            false;
        // This branch is taken for CDestinatarioCartaceo and any base of it, including
        // CDestinatario. Paper recipients then pass only when their Affrancatura is among the
        // postalizzatore's sends with notifications.
        if (typeof(TDestinatario).IsAssignableFrom(typeof(CDestinatarioCartaceo)))
        {
            lFiltroProtocollo = x => x is CDestinatarioCartaceo lX && Postalizzatore.InviiConNotifiche.Contains(lX.Affrancatura);
        }
        else if (Postalizzatore.InviiConNotifiche.Contains(TipoEmail.Certificata) && typeof(TDestinatario).IsAssignableFrom(typeof(CDestinatarioEmail)))
        {
            // Email recipients pass only when the postalizzatore lists certified email among its
            // sends with notifications and the recipient's own address is certified.
            lFiltroProtocollo = x => x is CDestinatarioEmail lX && lX.Email.Tipo == TipoEmail.Certificata;
        }

        // Grouping before ToDictionary keeps the first recipient per Identificativo in Destinatari
        // order, so two recipients with id "A" give one entry instead of a duplicate-key
        // exception.
        return pInvio.Destinatari
            .OfType<TDestinatario>()
            .Where(x => x.Nominativo != null && x.Notifiche != null && Postalizzatore.NotificheSupportate.Any(tipo => x.Notifiche.IsValidoPer(tipo)))
            .Where(lFiltroProtocollo)
            .GroupBy(x => x.Identificativo)
            .Select(g => g.First())
            .ToDictionary(x => x.Identificativo, x => x);
    }

    /// <summary>
    /// Sends without Notifica return OK at once, which also skips the subclass checks.
    /// </summary>
    internal CEsitoOperazione ValidaDatiNotifiche(CInvio pInvio)
    {
        CEsitoOperazione lEsitoOp = new CEsitoOperazione("Validazione dati notifiche", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

        if (!pInvio.Notifica)
        {
            lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, $"Invio non configurato per notifiche, non verrà pertanto preparato alcun dato per le notifiche.", "");
            return lEsitoOp;
        }
        
        if (pInvio is CInvioEmail lInvio)
        {
            // Each recipient of an email send is read as CDestinatarioEmail and may add a warning
            // carrying its Identificativo.
            foreach (CDestinatarioEmail lDest in lInvio.Destinatari)
            {
                if (lDest.Notifiche?.Email?.Tipo == TipoEmail.Certificata)
                {
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Invio Email: l'email di notifica del destinatario è una pec.")
                    {
                        datoAggiuntivo = lDest.Identificativo
                    }, true);
                }
                // Null notification data is passed over, as in the recipient selection.
                if (lDest.Email.Equals(lDest.Notifiche?.Email))
                {
                    lEsitoOp.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Invio Email: l'email di notifica del destinatario è uguale all'email di invio.")
                    {
                        datoAggiuntivo = lDest.Identificativo
                    }, true);
                }
            }
        }

        // The subclass checks run after the email warnings and add to the same result.
        EseguiValidazioneAggiuntiva(pInvio, lEsitoOp);

        return lEsitoOp;
    }

    protected abstract void EseguiValidazioneAggiuntiva(CInvio pInvio, CEsitoOperazione risultato);

    internal CEsitoOperazione PreparaNotifiche(CFlusso pFlusso, IEnumerable<object> pDestinatari)
    {
        CEsitoOperazione lEsitoOp = new CEsitoOperazione("Preparazione notifiche invio", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

        // With no registrations, no send is scanned and the result is a warning rather than OK.
        if (Configurazioni.Count == 0)
        {
            lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Nessuna configurazione di notifica definita", "");
            return lEsitoOp;
        }

        List<CInvioPostale> lInviiPostali = pFlusso.GetInvii<CInvioPostale>();
        foreach (CInvioPostale lInvio in lInviiPostali)
        {
            // Postal sends are handled with paper recipients and email sends with email
            // recipients; each send's result is attached as a sub-result.
            var lResult = PreparaInvioNotifica<CDestinatarioCartaceo>(lInvio, pFlusso, pDestinatari);
            lEsitoOp.AggiungiSottoEsito(lResult, true);
        }

        List<CInvioEmail> lInviiEmail = pFlusso.GetInvii<CInvioEmail>();
        foreach (CInvioEmail lInvio in lInviiEmail)
        {
            var lResult = PreparaInvioNotifica<CDestinatarioEmail>(lInvio, pFlusso, pDestinatari);
            lEsitoOp.AggiungiSottoEsito(lResult, true);
        }

        return lEsitoOp;
    }

    protected CEsitoOperazione PreparaInvioNotifica<TDestinatario>(CInvio pInvio, CFlusso pFlusso, IEnumerable<object> pDestinatari) where TDestinatario : CDestinatario
    {
        // The early exits run in order: send flag, then configuration, then recipient selection;
        // only a non-empty recipient set reaches the subclass.
        CEsitoOperazione lEsitoOp = new CEsitoOperazione($"Preparazione notifiche per invii di tipo {pInvio.GetType().Name}", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

        if (!pInvio.Notifica)
        {
            lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, $"Invio non configurato per notifiche", "");
            return lEsitoOp;
        }

        var lConfig = GetTipiNotificaSupportati(pInvio.GetType());
        // A missing registration and an empty one both give a warning, while having no qualifying
        // recipients, below, stays OK.
        if (lConfig == null || lConfig.Count == 0)
        {
            lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Nessuna notifica configurata per il tipo di invio {pInvio.GetType().Name}", "");
            return lEsitoOp;
        }

        Dictionary<string, TDestinatario> lDestinatariNotifiche = CreaDizionarioDestinatari<TDestinatario>(pInvio);
        if (lDestinatariNotifiche.Count == 0)
        {
            lEsitoOp.AssegnaEsito(EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, $"Nessun destinatario qualificato per le notifiche", "");
            
            return lEsitoOp;
        }

        // The subclass result decides this operation's outcome.
        lEsitoOp.AssegnaEsitoDaAltraOperazione(ProcessaDestinatariNotifiche(lDestinatariNotifiche, lConfig, pInvio, pFlusso, pDestinatari));

        return lEsitoOp;
    }

    protected abstract CEsitoOperazione ProcessaDestinatariNotifiche<TDestinatario>(Dictionary<string, TDestinatario> pDestinatariNotifiche, IReadOnlyList<eTipoNotifica> pConfig, CInvio pInvio, CFlusso pFlusso, IEnumerable<object> pDestinatari) where TDestinatario : CDestinatario;

    /// <summary>
    /// Set by the constructor; supplies the supported notification types and the sends with
    /// notifications used by the recipient filters.
    /// </summary>
    internal CPostalizzatore Postalizzatore { get; set; }

    /// <summary>
    /// Pairs a send type with the notification list given at registration.
    /// </summary>
    protected class ConfigurazioneTipoInvio
    {
        public Type TipoInvio { get; }

        public List<eTipoNotifica> Notifiche { get; }

        public ConfigurazioneTipoInvio(Type pTipoInvio, List<eTipoNotifica> pTipoNotifica)
        {
            TipoInvio = pTipoInvio;
            Notifiche = pTipoNotifica;
        }
    }
}
