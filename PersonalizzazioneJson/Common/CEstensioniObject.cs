using System.Reflection;

namespace PersonalizzazioneJson.Common;

public static class CEstensioniObject
{
    /// <summary>
    /// Restituisce le informazioni di definizione della proprietà
    /// </summary>
    #region GetPropertyInfo
    public static PropertyInfo GetPropertyInfo(this object pOggetto, string pNomeProprietà)
    {
        // Returns null when no property has that name; an ambiguous name throws.
        return pOggetto.GetType().GetProperty(pNomeProprietà);
    }
    #endregion
}
