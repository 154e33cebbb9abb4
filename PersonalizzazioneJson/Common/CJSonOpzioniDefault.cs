namespace PersonalizzazioneJson.Common;

/// <summary>
/// Opzioni di serializzazione Json passate a CBaseOld.Serializzabile.
/// </summary>
public class CJSonOpzioniDefault
{
}
