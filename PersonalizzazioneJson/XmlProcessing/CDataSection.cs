/*
 * Wraps an XmlCDataSection so strings convert to and from it implicitly, with null mapping to
 * null.
 */
using System.Xml;

namespace PersonalizzazioneJson.XmlProcessing;

/// <summary>
/// Wrapper per le sezioni CDATA.
/// </summary>
public class CDataSection
{
    #region Proprietà e membri pubblici
    public XmlCDataSection? CData { get; }
    #endregion

    #region Costruttori
    public CDataSection()
    {
    }
    public CDataSection(XmlCDataSection pCdata)
    {
        CData = pCdata;
    }
    #endregion

    #region Operatori surrogati
    public static implicit operator CDataSection?(string? pStringa)
    {
        if (pStringa == null)
            return null;

        // A throwaway XmlDocument serves only as the factory for the CDATA node.
        return new CDataSection(new XmlDocument().CreateCDataSection(pStringa));
    }

    public static implicit operator string?(CDataSection? pCdata)
    {
        if (pCdata == null)
            return null;

        // A wrapper built with the parameterless constructor has no CData, so it converts to null.
        return pCdata.CData?.Value;
    }
    #endregion

    #region Override
    public override string ToString()
    {
        return CData?.Value ?? string.Empty;
    }
    #endregion
}
