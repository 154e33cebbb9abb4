/*
 * Checks how CEsitoOperazione folds sub-results into its parent. A propagated sub-result can only
 * worsen the parent (OK, then AVVISO, then ERRORE), while a non-propagated one is kept but leaves
 * it unchanged. An exception turns an esito into ERRORE, with the prefix placed before the
 * message.
 */
using TMaxCommon;

namespace Backend.Tests;

public class EsitoOperazioneTests
{
    [Fact]
    public void Il_padre_prende_l_esito_peggiore_dei_sotto_esiti_propagati()
    {
        var esito = new CEsitoOperazione("Padre");
        Assert.True(esito.IsOk);
        // A null sub-result is skipped: the final count of 4 covers only the four non-null ones.
        esito.AggiungiSottoEsito(null);
        esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "attenzione"));
        Assert.Equal((EsitoOperazioneEnum.AVVISO, true, false), (esito.esito, esito.IsOk, esito.IsErrore));
        // Passing false records the ERRORE without lowering the parent, which stays AVVISO.
        esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "non propagato"), false);
        Assert.Equal(EsitoOperazioneEnum.AVVISO, esito.esito);
        esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "errore"));
        esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.OK, "ok"));
        Assert.True(esito.IsErrore);
        Assert.Equal(4, esito.listaSottoEsiti.Count);

        // An esito built with the enum's default value does not count as OK.
        Assert.False(new CEsitoOperazione("Non connesso", default).IsOk);
        var eccezione = new CEsitoOperazione("Invio").AssegnaEsito(EsitoOperazioneEnum.OK, "");
        eccezione.AssegnaEsitoDaEccezione(new InvalidOperationException("rotto"), "Invio fallito: ");
        Assert.Equal((EsitoOperazioneEnum.ERRORE, "Invio fallito: rotto"), (eccezione.esito, eccezione.descrizione));
    }
}
