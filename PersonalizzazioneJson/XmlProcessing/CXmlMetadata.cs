using System.Xml.Linq;

namespace PersonalizzazioneJson.XmlProcessing;

public sealed class CXmlMetadata
{
    #region Dichiarazioni
    /// <summary>
    /// Values are either an XNamespace (element is placed in that namespace) or an XAttribute
    /// (declaration added to the element).
    /// </summary>
    private Dictionary<string, object> Namespaces { get; set; } = new();
    private Dictionary<string, List<XAttribute>> Attributes { get; set; } = new();
    #endregion

    #region Restituzione metadata
    #region Namespace
    /// <summary>
    /// Prova a recuperare un namespace registrato precedentemente per un determinato elemento XML.
    /// I namespace possono essere di due tipi:
    /// 1. XNamespace: che definisce il namespace di default per il documento e tutti i suoi sottoelementi
    /// 2. XAttribute: che definisce un namespace specifico per un elemento, generalmente nella forma 
    ///    xmlns:prefisso="namespace" o xmlns="namespace"
    /// </summary>
    /// <param name="pElement">Nome dell'elemento XML di cui recuperare il namespace</param>
    /// <param name="pValue">Output: il namespace trovato (XNamespace o XAttribute), oppure null se non presente</param>
    /// <returns>True se il namespace è stato trovato, False altrimenti</returns>
    public bool TryGetNamespace(string pElement, out Object pValue)
        => Namespaces.TryGetValue(pElement, out pValue);
    #endregion

    #region Attributi
    /// <summary>
    /// Prova a recuperare gli attributi registrati precedentemente per un determinato elemento XML.
    /// Gli attributi rappresentano metadati aggiuntivi associati all'elemento, memorizzati
    /// generalmente come coppie nome (XName) - valore. 
    /// 
    /// Ogni XAttribute può rappresentare:
    /// - Attributi XML standard (es. schemaLocation="http://www.example.org/schema.xsd")
    /// - Attributi namespace-qualified (es. xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance")
    /// - Attributi personalizzati per indicare stati o validazioni
    /// </summary>
    /// <param name="pElement">Nome dell'elemento XML di cui recuperare gli attributi</param>
    /// <param name="attrs">Output: lista degli XAttribute trovati, null se non ci sono attributi</param>
    /// <returns>True se gli attributi sono stati trovati, False altrimenti</returns>
    public bool TryGetAttributes(string pElement, out List<XAttribute> attrs)
        => Attributes.TryGetValue(pElement, out attrs);
    #endregion

    #endregion

    #region Aggiunta metadata

    #region Namespace
    /// <summary>
    /// Registra un namespace per un elemento XML.
    /// </summary>
    /// <param name="pElementName">Nome dell'elemento a cui associare il namespace</param>
    /// <param name="pNamespace">URI del namespace</param>
    /// <param name="pForzaNamespace">Se true, il namespace viene forzato come xmlns attribute</param>
    public void AggiungiNamespace(string pElementName, string pNamespace, bool pForzaNamespace = false)
    {
        // Each element name keeps only one namespace entry; a later call replaces the earlier one,
        // including a prefixed one.
        XNamespace ns = pNamespace;

        if (!pForzaNamespace)
        {
            this.Namespaces[pElementName] = ns;
            return;
        }

        // Stored as a plain xmlns attribute: the element goes into this namespace and the
        // declaration is written on it.
        this.Namespaces[pElementName] = new XAttribute("xmlns", pNamespace);
    }

    /// <summary>
    /// Registra un namespace con prefisso per un elemento.
    /// </summary>
    public void AggiungiNamespaceConPrefisso(string pElementName, string pNamespace, string pPrefisso)
    {
        // Declares only the prefix; the element is not moved into this namespace by this entry.
        this.Namespaces[pElementName] = new XAttribute(XNamespace.Xmlns + pPrefisso, pNamespace);
    }
    #endregion

    #region Attributi
    /// <summary>
    /// Aggiunge un attributo di schema per l'istanza XML (xmlns:xsi).
    /// </summary>
    public void AggiungiAttributoXsi(string pElementName, string pValoreAttributo)
    {
        if (!Attributes.ContainsKey(pElementName))
            Attributes[pElementName] = new List<XAttribute>();

        // Attributes accumulate per element name, so repeated calls add duplicates that XElement
        // will reject.
        Attributes[pElementName].Add(new XAttribute(XNamespace.Xmlns + "xsi", pValoreAttributo));
    }

    /// <summary>
    /// Aggiunge l'attributo schemaLocation per indicare dove trovare lo schema di un namespace.
    /// </summary>
    public void AggiungiAttributoSchemaLocation(string pElementName, string pValoreAttributo)
    {
        if (!Attributes.ContainsKey(pElementName))
            Attributes[pElementName] = new List<XAttribute>();

        // Qualified with the XMLSchema-instance URI so it serializes as xsi:schemaLocation when
        // xsi is declared.
        Attributes[pElementName].Add(new XAttribute(
            XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "schemaLocation",
            pValoreAttributo));
    }
    #endregion
    #endregion

    #region Property per accesso diretto (se necessario per compatibilità)
    /// <summary>
    /// Restituisce tutti i namespace registrati (per ispezione/debug).
    /// </summary>
    public Dictionary<string, object> GetNamespaces() => this.Namespaces;

    /// <summary>
    /// Restituisce tutti gli attributi registrati (per ispezione/debug).
    /// </summary>
    public Dictionary<string, List<XAttribute>> GetAttributes() => this.Attributes;
    #endregion
}
