namespace PersonalizzazioneJson.Common;

/// <summary>
/// Classe base della struttura dati.
/// 
/// Identifica se i campi sono serializzabili o meno in base alle impostazioni di configurazione passate.
/// </summary>
public class CBaseOld
{

    /// <summary>
    /// Definisce se un oggetto debba essere serializzabile o meno a seconda delle opzioni di serializzazione.
    /// </summary>
    /// <param name="pOpzioni">Parametro da passsare sempre con le relative informazioni (in particolare di serializzazione)</param>
    #region Serializzabile
    public virtual bool Serializzabile(CJSonOpzioniDefault pOpzioni)
    {
        // Base default: every object is serializable; subclasses override to exclude.
        return true;
    }
    #endregion

    /// <summary>
    /// Definisce se una propriet&#224; di un oggetto debba essere serializzabile o meno a seconda delle opzioni di serializzazione.
    /// </summary>
    /// <param name="pPropertyName">Nome della proprietà</param>
    /// <param name="pOpzioni">Parametro da passsare sempre con le relative informazioni (in particolare di serializzazione)</param>
    #region Serializzabile Property
    public virtual bool Serializzabile(string pPropertyName, CJSonOpzioniDefault pOpzioni)
    {
        // Base default: every property is serializable regardless of options.
        return true;
    }
    #endregion

    /// <summary>
    /// Definisce i parametri di esportazione in json per la classe
    /// </summary>
    #region DefinisciEsportazioneJson
    public virtual void DefinisciEsportazioneJson()
    {

    }
    #endregion
}
