using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace PersonalizzazioneJson.XmlProcessing;

public interface IXmlImportExport
{
    /// <summary>
    /// Lookups are by local element name, so every element with that name gets the same namespace
    /// and attributes.
    /// </summary>
    public CXmlMetadata XmlAttributes { get; set; }

    #region Private
    #region Crea XElement del metodo di export Xml
    /// <summary>
    /// Crea un elemento XML con supporto a namespace, attributi, prefissi (elemento già instanziato e in ricerca annidata)
    /// </summary>
    /// <param name="pElementName">Nome dell'elemento da creare</param>
    /// <param name="pElementValue">Valore dell'elemento</param>
    /// <param name="pParent">Elemento parent (null per elementi root), serve per selezionare l'eventuale namespace </param>
    /// <returns>L'XElement creato con gli eventuali attributi aggiuntivi</returns>
    private XElement CreaXElement(string pElementName, object? pElementValue, XElement? pParent = null)
    {
        XElement vXElement;

        XName vQualifiedName;

        if (XmlAttributes.TryGetNamespace(pElementName, out var pNs)
            && pNs is XNamespace ns)
        {
            // A registered XNamespace wins, as does a forced xmlns declaration; otherwise the
            // element inherits the parent's namespace, or none at the root.
            vQualifiedName = ns + pElementName;
        }
        else if (pNs is XAttribute vXmlns && vXmlns.Name == "xmlns") vQualifiedName = XNamespace.Get(vXmlns.Value) + pElementName;
        else vQualifiedName = (pParent?.Name.Namespace ?? XNamespace.None) + pElementName;

        vXElement = new XElement(vQualifiedName, pElementValue);

        // pNs is null here when no entry was found, so the pattern simply fails.
        if (pNs is XAttribute nsAttr)
        {
            vXElement.Add(nsAttr);
        }

        if (XmlAttributes.TryGetAttributes(pElementName, out var attributes))
        {
            foreach (var attr in attributes)
            {
                vXElement.Add(attr);
            }
        }

        return vXElement;
    }
    #endregion

    #endregion

    #region Public
    #region Generazione Xml
    public string GeneraXml(object pObject, string? pElementName = null, bool pIndent = true, bool pOmettiDichiarazioneXml = false, Encoding? pEncoding = null, bool pUseBOM = false)
    {
        // The check is on pObject, not on this instance, whose XmlAttributes supply the metadata.
        if (pObject is not IXmlImportExport)
            throw new ArgumentException("La serializzazione Xml può essere utilizzata solo con classi che implementano l'Interfaccia IXmlImportExport");

        // Default is UTF-8 without BOM unless pUseBOM is set.
        var vEncoding = pEncoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: pUseBOM);

        var xml = GeneraXmlRicorsivo(pObject, pElementName ?? pObject.GetType().Name, null);

        using var ms = new MemoryStream();
        using (var wr = System.Xml.XmlWriter.Create(ms, new XmlWriterSettings
        {
            Indent = pIndent,
            OmitXmlDeclaration = pOmettiDichiarazioneXml,
            Encoding = vEncoding
        }))
        {
            xml.WriteTo(wr);
        }

        // Codifica con l’encoding specificato
        return vEncoding.GetString(ms.ToArray());
    }

    #region Generazione Xml ricorsivo
    private XElement GeneraXmlRicorsivo(Object pObject, string pElementName, XElement? pParent = null)
    {
        if (pObject == null)
            return CreaXElement(pElementName, pObject, pParent);

        var vType = pObject.GetType();

        // Tipi semplici
        if (vType.IsPrimitive || vType.IsEnum || vType == typeof(String) || vType == typeof(decimal))
        {
            return CreaXElement(pElementName, pObject, pParent);
        }

        if (vType == typeof(DateOnly))
        {
            DateOnly dateValue = (DateOnly)pObject;
            return CreaXElement(pElementName, dateValue.ToString("yyyy-MM-dd"), pParent);
        }

        if (vType == typeof(DateTime))
        {
            DateTime dt = (DateTime)pObject;
            return CreaXElement(pElementName,dt.ToString("yyyy-MM-ddTHH:mm:ss"), pParent);
        }

        if (vType == typeof(DateTimeOffset))
        {
            DateTimeOffset dto = (DateTimeOffset)pObject;
            return CreaXElement(pElementName, dto.ToString("yyyy-MM-ddTHH:mm:ssK"), pParent);
        }

        // Wrapper per le sezioni CDATA.
        if (vType == typeof(CDataSection))
        {
            // Text goes into an XCData node so it is written inside CDATA rather than escaped.
            return CreaXElement(pElementName, new XCData(pObject.ToString()), pParent);
        }

        // Liste/Collezioni
        if (pObject is System.Collections.IEnumerable vList)
        {
            var vListElement = CreaXElement(pElementName, null, pParent);

            foreach (var item in vList)
            {
                var elementName = item?.GetType().Name ?? "Item";
                var xItem = GeneraXmlRicorsivo(item, elementName, vListElement);
                if (xItem != null) vListElement.Add(xItem);
            }

            return vListElement;
        }

        // Oggetti complessi
        var xElement = CreaXElement(pElementName, null, pParent);
        // Unlike GetProprietà, this includes inherited properties and non-public ones, so
        // XmlAttributes itself is exported unless marked XmlIgnore.
        var properties = vType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        foreach (var prop in properties)
        {
            if (prop.GetCustomAttribute<XmlIgnoreAttribute>() is not null)
                continue;

            var value = prop.GetValue(pObject);
            if (value == null)
                continue;

            var propAttr = prop.GetCustomAttribute<XmlAttributeAttribute>();
            var propText = prop.GetCustomAttribute<XmlTextAttribute>();
            var propElem = prop.GetCustomAttribute<XmlElementAttribute>();

            if (propAttr != null)
            {
                string attrName = null;
                // An XmlElement name takes precedence over the XmlAttribute name for attributes;
                // import uses the same rule.
                if (propElem != null && !string.IsNullOrEmpty(propElem.ElementName))
                    attrName = propElem.ElementName;
                else if (!string.IsNullOrEmpty(propAttr.AttributeName))
                    attrName = propAttr.AttributeName;
                else
                    attrName = prop.Name;

                xElement.SetAttributeValue(attrName, value);
            }
            else if (propText != null)
            {
                xElement.SetValue(value);
            }
            else
            {
                // Proprietà collezioni/liste che vanno nidificate
                if (value is System.Collections.IEnumerable collection && value is not String && prop.GetCustomAttribute<CXmlHideEnumerable>() != null)
                {
                    foreach (var item in collection)
                    {
                        var child = GeneraXmlRicorsivo(item, !string.IsNullOrEmpty(propElem?.ElementName) ? propElem.ElementName : item?.GetType().Name ?? "Item", xElement);
                        if (child != null) xElement.Add(child);
                    }
                    continue;
                }
                // Tutti gli altri casi
                var xProp = GeneraXmlRicorsivo(value, !string.IsNullOrEmpty(propElem?.ElementName) ? propElem.ElementName : prop.Name, xElement);
                if (xProp != null) xElement.Add(xProp);
            }
        }

        return xElement;
    }
    #endregion
    #endregion

    #region Parsing Xml
    #region Conteggio Nodi
    /// <summary>
    /// Calcola il numero di nodi effettivamente mappabili su proprietà della classe.
    /// Include elementi XML con contenuto e attributi XML, escludendo namespace declarations.
    /// </summary>
    /// <param name="pElement">Elemento XML di cui contare i nodi mappabili</param>
    /// <returns>Numero di proprietà del modello che potrebbero essere valorizzate</returns>
    private int ContaNodiMappabili(XElement pElement)
    {
        // Attributi XML standard (escludo xmlns:* e xmlns)
        int attrCount = pElement.Attributes().Count(a => !a.IsNamespaceDeclaration);

        // Elementi figli diretti
        int elementCount = pElement.Elements().Count();

        // Contenuto testuale diretto (solo se l'elemento non ha figli)
        if (!string.IsNullOrWhiteSpace(pElement.Value) && !pElement.HasElements)
            elementCount += 1;

        // Counts one level only; nested elements are added when recursion reaches them.
        return attrCount + elementCount;
    }
    #endregion

    public void PopolaDaXml(Object pTarget, string pTestoXml, double pCoerenzaConXml = 0.75)
    {
        if (pTarget is not IXmlImportExport)
            throw new ArgumentException("La deserializzazione Xml può essere utilizzata solo con classi che implementano l'Interfaccia IXmlImportExport");

        XElement xml;

        try
        {
            xml = XElement.Parse(pTestoXml);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Il testo fornito non è un XML valido e non può essere parsato.", ex);
        }

        int nodiMappabili = 0;
        int nodiMappati = 0;

        PopolaOggettoDaXElement(pTarget: pTarget, pXmlElement: xml, ref nodiMappabili, ref nodiMappati);

        // Calcola la percentuale di nodi mappati rispetto ai nodi mappabili
        double coerenza = (nodiMappabili == 0) ? 0 : (double)nodiMappati / nodiMappabili;

        if (coerenza < pCoerenzaConXml)
            throw new InvalidOperationException($"Coerenza XML insufficiente: {coerenza:P}. Richiesto: {pCoerenzaConXml:P}");
    }


    #region Popolamento Oggetto ricorsivo
    /// <summary>
    /// Popola ricorsivamente un oggetto a partire da un XElement XML.
    /// 
    /// Il metodo confronta le proprietà del tipo pTarget con gli elementi/attributi
    /// di pXmlElement e valorizza quelle proprietà per cui ha trovato un corrispondente
    /// in ingresso. La corrispondenza viene eseguita in base al nome delle proprietà,
    /// ignorando i namespace, e tiene conto dei seguenti attributi XML:
    /// - XmlAttribute: elementi mappati come attributi XML
    /// - XmlText: contenuto testuale dell'elemento
    /// - XmlElement: nome dell'elemento XML associato alla proprietà
    /// 
    /// Tipi supportati per la conversione valori: string, tipi primitivi, decimal,
    /// DateOnly, DateTime e DateTimeOffset.
    /// 
    /// Il metodo calcola inoltre la coerenza tra XML e modello:
    /// - pNodiMappabili: numero totale di nodi XML potenzialmente mappabili
    /// - pNodiMappati: numero di nodi effettivamente mappati su proprietà dell'oggetto
    /// 
    /// </summary>
    /// <param name="pTarget">Istanza dell'oggetto da popolare</param>
    /// <param name="pXmlElement">Elemento XML contenente i dati da assegnare alle proprietà</param>
    /// <param name="pNodiMappabili">Numero totale di nodi XML mappabili, incrementato dal metodo</param>
    /// <param name="pNodiMappati">Numero di nodi mappati su proprietà del modello, incrementato dal metodo</param>
    protected void PopolaOggettoDaXElement(Object pTarget, XElement pXmlElement, ref int pNodiMappabili, ref int pNodiMappati)
            {
                // Counted on entry so each nested element contributes its own nodes to the same
                // totals.
                pNodiMappabili += ContaNodiMappabili(pXmlElement);

                Type targetType = pTarget.GetType();
                XNamespace defaultNs = pXmlElement.GetDefaultNamespace();

                foreach (var prop in targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                {
                    if (prop.GetCustomAttribute<XmlIgnoreAttribute>() != null)
                        continue;

                    Type propType = prop.PropertyType;
                    var attrAttr = prop.GetCustomAttribute<XmlAttributeAttribute>();
                    var textAttr = prop.GetCustomAttribute<XmlTextAttribute>();
                    var elemAttr = prop.GetCustomAttribute<XmlElementAttribute>();

                    // === XmlAttribute ===
                    if (attrAttr != null)
                    {
                        string attrName = (elemAttr != null && !string.IsNullOrEmpty(elemAttr.ElementName)) ? elemAttr.ElementName : (!string.IsNullOrEmpty(attrAttr.AttributeName) ? attrAttr.AttributeName : prop.Name);
                        // Tried first unqualified, as attributes usually are, then in the
                        // element's default namespace.
                        var xAttr = pXmlElement.Attribute(attrName) ?? pXmlElement.Attribute(defaultNs + attrName);
                        if (xAttr != null)
                        {
                            pNodiMappati++;
                            object val = ConvertValue(xAttr.Value, propType);
                            if (val != null) prop.SetValue(pTarget, val);
                        }
                        continue;
                    }

                    // === XmlText ===
                    if (textAttr != null)
                    {
                        // Counted as mapped even when the element has no text.
                        pNodiMappati++;
                        object val = ConvertValue(pXmlElement.Value, propType);
                        if (val != null) prop.SetValue(pTarget, val);
                        continue;
                    }

                    // === Lista / Array ===
                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(propType) && propType != typeof(String))
                    {
                        // tipo elementi
                        var itemType = propType.IsArray ? propType.GetElementType() : propType.GetGenericArguments().FirstOrDefault();
                        if (itemType == null) continue;

                        // nome XML elementi figli di prop preso da XmlElement oppure dal nome del tipo
                        string itemElementName = (elemAttr != null && !string.IsNullOrEmpty(elemAttr.ElementName)) ? elemAttr.ElementName : itemType.Name;

                        // tutti i figli nell'XML con il nome dei figli, direttamente o dentro l'elemento della proprietà
                        var xChildren = pXmlElement.Elements()
                            .SelectMany(e => e.Name.LocalName == prop.Name && e.Name.LocalName != itemElementName ? e.Elements() : new[] { e })
                            .Where(e => e.Name.LocalName == itemElementName)
                            .ToList();

                        if (!xChildren.Any()) continue;

                        // creo e popolo la lista dei nuovi elementi
                        var valuesList = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));

                        foreach (var xChild in xChildren)
                        {
                            // Casting XElement to string takes its full text; when that does not
                            // convert, an empty instance is created and filled recursively.
                            object value = ConvertValue((string)xChild, itemType) ?? Activator.CreateInstance(itemType);

                            if (value != null && !itemType.IsPrimitive && value.GetType() == itemType)
                                PopolaOggettoDaXElement(value, xChild, ref pNodiMappabili, ref pNodiMappati);
                             
                            valuesList.Add(value);
                            // Each item counts as mapped once here in addition to nodes mapped
                            // inside it.
                            pNodiMappati++;
                        }

                        // assegno nuova lista
                        if (propType.IsArray)
                        {
                            var arr = Array.CreateInstance(itemType, valuesList.Count);
                            valuesList.CopyTo(arr, 0);
                            prop.SetValue(pTarget, arr);
                        }
                        else
                        {
                            var list = prop.GetValue(pTarget) as System.Collections.IList;
                            // An existing List<> is appended to, so previous contents are kept;
                            // other types are replaced.
                            if (list != null && list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>))
                            {
                                foreach (var item in valuesList)
                                    list.Add(item); // aggiungi i nuovi elementi
                            }
                            else
                            {
                                prop.SetValue(pTarget, valuesList); // lista nuova
                            }
                        }

                        continue;
                    }

                    // === altri tipi (classi annidate, primitivi, DateTime, DateOnly, etc.) ===
                    var xProp = pXmlElement.Element(defaultNs + prop.Name) ?? pXmlElement.Elements().FirstOrDefault(e => e.Name.LocalName == prop.Name);

                    if (xProp == null)
                        continue;

                    object? converted = ConvertValue((string)xProp, propType);

                    if (converted != null)
                    {
                        prop.SetValue(pTarget, converted);
                        pNodiMappati++;
                    }
                    else
                    {
                        // Reached for unsupported value types too; CreateInstance needs a
                        // parameterless constructor.
                        object child = Activator.CreateInstance(propType);
                        PopolaOggettoDaXElement(child, xProp, ref pNodiMappabili, ref pNodiMappati);
                        prop.SetValue(pTarget, child);
                        pNodiMappati++;
                    }
                }
            }
        #endregion

        #region Converti valore stringa in valore tipato
        /// <summary>
        /// Converte il testo di un valore XML in un oggetto .Net
        /// </summary>
        /// <param name="pValue">Testo del dato da convertire</param>
        /// <param name="pTipo">Formato al quale deve essere convertito pValue</param>
        /// <returns>Il valore convertito, oppure null se il tipo non è gestito o il testo non è valido</returns>
        internal static object? ConvertValue(string pValue, Type pTipo)
        {
            // A nullable value is converted as its underlying type.
            pTipo = Nullable.GetUnderlyingType(pTipo) ?? pTipo;
            if (pTipo == typeof(string)) return pValue;
            // Invariant culture so '.' is the decimal separator; decimal.Parse and ChangeType
            // throw on bad text instead of returning null.
            if (pTipo == typeof(decimal)) return decimal.Parse(pValue, CultureInfo.InvariantCulture);
            if (pTipo.IsPrimitive) return Convert.ChangeType(pValue, pTipo, CultureInfo.InvariantCulture);
            if (pTipo.IsEnum) return Enum.Parse(pTipo, pValue);

            // raw stringa della data (senza offset)
            if (pTipo == typeof(DateOnly))
            {
                if (!DateOnly.TryParse(pValue, out var d)) return null;
                return d;
            }

            // ES: 2023-10-01T15:02:12
            if (pTipo == typeof(DateTime))
            {
                // Parsed as DateTimeOffset with RoundtripKind and its DateTime taken, so the
                // offset is dropped and Kind becomes Unspecified.
                if (!DateTimeOffset.TryParse(pValue, null, DateTimeStyles.RoundtripKind, out var dto)) return null;
                return dto.DateTime;
            }

            // ES: 2023-10-01T15:02:12+02:00
            if (pTipo == typeof(DateTimeOffset))
            {
                // Parsed with the current culture.
                if (!DateTimeOffset.TryParse(pValue, out var dto)) return null;
                return dto;
            }

            return null;
        }
        #endregion
        #endregion
    #endregion
}
