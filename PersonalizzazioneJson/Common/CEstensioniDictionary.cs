/*
 * Merges one dictionary into another in place.
 */
namespace PersonalizzazioneJson.Common;

/// <summary>
/// Metodi di estensione per i dizionari
/// </summary>
public static class CEstensioniDictionary
{
    #region AddRange
    public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> pDizionario, Dictionary<TKey, TValue> pOrigineDati)
    {
        foreach (var origineDato in pOrigineDati)
        {
            // The indexer overwrites an existing key where Add would throw, so the last value from
            // pOrigineDati wins.
            pDizionario[origineDato.Key] = origineDato.Value;
        }
    }
    #endregion
}
