/*
 * Round-trip tests for the XML import/export members of IXmlImportExport, plus checks of the
 * string, reflection and dictionary helpers that sit in the same library. Each XML test builds an
 * object, calls GeneraXml, asserts on fragments of the text, then feeds that text to PopolaDaXml
 * on a fresh instance and compares the fields. The XML calls go through an IXmlImportExport
 * reference, and the object to write or fill is passed as an argument, separately from the
 * instance the call is made on. Per-object namespace options live in the XmlAttributes metadata
 * and must be set before GeneraXml.
 */
using System.Xml.Serialization;
using PersonalizzazioneJson;
using PersonalizzazioneJson.Common;
using PersonalizzazioneJson.XmlProcessing;

namespace Backend.Tests;

public class Riga
{
    public string Codice { get; set; } = "";
    public decimal Importo { get; set; }
}

/// <summary>
/// The XML test model: an id written as an attribute, a CDATA note, and a list whose items are
/// written straight under the root as repeated "riga" elements with no wrapper. The second
/// assertion on the output counts exactly two of them. XmlAttributes carries XmlIgnore so the
/// metadata object is never written as an element.
/// </summary>
public class Documento : IXmlImportExport
{
    [XmlIgnore]
    public CXmlMetadata XmlAttributes { get; set; } = new();
    [XmlAttribute("id")]
    public int Id { get; set; }
    public string Titolo { get; set; } = "";
    public DateTime Data { get; set; }
    public CDataSection? Note { get; set; }
    [CXmlHideEnumerable, XmlElement("riga")]
    public List<Riga> Righe { get; set; } = new();
}

/// <summary>
/// Same shape as the list in Documento but without CXmlHideEnumerable, so the items are wrapped in
/// a Righe element; the third test relies on that wrapper.
/// </summary>
public class Fascicolo : IXmlImportExport
{
    [XmlIgnore]
    public CXmlMetadata XmlAttributes { get; set; } = new();
    public string Nome { get; set; } = "";
    public List<Riga> Righe { get; set; } = new();
}

public enum Stato { Bozza, Inviato }

/// <summary>
/// Covers an enum, a nullable int and a double, the types the culture-dependent round trip checks.
/// </summary>
public class Scheda : IXmlImportExport
{
    [XmlIgnore]
    public CXmlMetadata XmlAttributes { get; set; } = new();
    public Stato Stato { get; set; }
    public int? Copie { get; set; }
    public double Peso { get; set; }
}

public class PersonalizzazioneJsonTests
{
    [Fact]
    public void GeneraXml_e_PopolaDaXml_fanno_il_giro_completo()
    {
        // Note is given a plain string, which the CDataSection property accepts; the ampersand in
        // the title checks entity escaping on write and unescaping on read.
        var doc = new Documento { Id = 7, Titolo = "Prova & co", Data = new DateTime(2026, 1, 2, 3, 4, 5), Note = "<b>testo</b>" };
        doc.Righe.Add(new Riga { Codice = "A", Importo = 1.5m });
        doc.Righe.Add(new Riga { Codice = "B", Importo = 2m });
        // A namespace added without forcing appears after the id attribute (see the assertion
        // below); the forced variant in a later test puts xmlns first.
        doc.XmlAttributes.AggiungiNamespace("Documento", "urn:prova");

        // With pOmettiDichiarazioneXml the output starts at the root element, so the Contains
        // checks match the root tag text exactly.
        string xml = ((IXmlImportExport)doc).GeneraXml(doc, pOmettiDichiarazioneXml: true);

        Assert.Contains("<Documento id=\"7\" xmlns=\"urn:prova\">", xml);
        Assert.Contains("<![CDATA[<b>testo</b>]]>", xml);
        Assert.Contains("<Titolo>Prova &amp; co</Titolo>", xml);
        Assert.Contains("<Data>2026-01-02T03:04:05</Data>", xml);
        // Splitting on the tag and subtracting one counts occurrences: two rows give three pieces,
        // hence 2.
        Assert.Equal(2, xml.Split("<riga>").Length - 1);

        var letto = new Documento();
        ((IXmlImportExport)letto).PopolaDaXml(letto, xml);
        Assert.Equal(7, letto.Id);
        Assert.Equal("Prova & co", letto.Titolo);
        Assert.Equal(doc.Data, letto.Data);
        Assert.Equal(new[] { "A", "B" }, letto.Righe.Select(r => r.Codice));
        Assert.Equal(1.5m, letto.Righe[0].Importo);
    }

    /// <summary>
    /// PopolaDaXml writes into the object passed as its first argument; the instance the call is
    /// made on stays untouched.
    /// </summary>
    [Fact]
    public void PopolaDaXml_riempie_il_target_dato_e_non_l_istanza_chiamata()
    {
        IXmlImportExport chiamata = new Documento();
        var target = new Documento();
        chiamata.PopolaDaXml(target, "<Documento id=\"3\"><Titolo>t</Titolo></Documento>");
        Assert.Equal(3, target.Id);
        Assert.Equal("t", target.Titolo);
    }

    [Fact]
    public void Una_lista_nel_suo_elemento_torna_con_tutti_gli_elementi()
    {
        var fascicolo = new Fascicolo { Nome = "F1" };
        fascicolo.Righe.Add(new Riga { Codice = "A", Importo = 1.5m });
        fascicolo.Righe.Add(new Riga { Codice = "B", Importo = 2m });
        // No flags: the XML declaration is kept, which the round trip below must accept.
        string xml = ((IXmlImportExport)fascicolo).GeneraXml(fascicolo);
        Assert.Contains("<Righe>", xml);

        var letto = new Fascicolo();
        ((IXmlImportExport)letto).PopolaDaXml(letto, xml);
        Assert.Equal(new[] { "A", "B" }, letto.Righe.Select(r => r.Codice));
        Assert.Equal(new[] { 1.5m, 2m }, letto.Righe.Select(r => r.Importo));
    }

    [Fact]
    public void Il_namespace_forzato_mette_l_elemento_nel_namespace_dichiarato()
    {
        var doc = new Documento { Id = 7, Titolo = "t" };
        doc.XmlAttributes.AggiungiNamespace("Documento", "urn:forzato", pForzaNamespace: true);

        string xml = ((IXmlImportExport)doc).GeneraXml(doc, pOmettiDichiarazioneXml: true);

        Assert.Contains("<Documento xmlns=\"urn:forzato\" id=\"7\">", xml);
        Assert.Contains("<Titolo>t</Titolo>", xml);
    }

    [Fact]
    public void Enum_nullable_e_double_tornano_dall_xml_anche_con_la_virgola_decimale()
    {
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("it-IT");
        try
        {
            var scheda = new Scheda { Stato = Stato.Inviato, Copie = 2, Peso = 3.5 };
            string xml = ((IXmlImportExport)scheda).GeneraXml(scheda, pOmettiDichiarazioneXml: true);
            Assert.Contains("<Stato>Inviato</Stato>", xml);

            var letta = new Scheda();
            ((IXmlImportExport)letta).PopolaDaXml(letta, xml);
            Assert.Equal((Stato.Inviato, (int?)2, 3.5), (letta.Stato, letta.Copie, letta.Peso));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = cultura;
        }
    }

    [Fact]
    public void Xml_rifiuta_oggetti_estranei_testo_non_valido_e_coerenza_bassa()
    {
        IXmlImportExport doc = new Documento();
        Assert.Throws<ArgumentException>(() => doc.GeneraXml(new Riga()));
        // Malformed text is reported as InvalidOperationException, not as an XML-specific
        // exception type.
        Assert.Throws<InvalidOperationException>(() => doc.PopolaDaXml(doc, "<non chiuso"));
        // Well-formed but mostly foreign: two of the three child elements match no property of
        // Documento, and that is rejected even though Titolo would fit.
        Assert.Throws<InvalidOperationException>(() => doc.PopolaDaXml(doc, "<Documento><X>1</X><Y>2</Y><Titolo>t</Titolo></Documento>"));
    }

    private class Opzionale : CBaseOld
    {
        /// <summary>
        /// Excludes a single property by name; the base class answers true for everything.
        /// </summary>
        public override bool Serializzabile(string pPropertyName, CJSonOpzioniDefault pOpzioni) => pPropertyName != "Segreto";
    }

    [Fact]
    public void CBaseOld_serializza_tutto_salvo_dove_la_sottoclasse_decide()
    {
        var opzioni = new CJSonOpzioniDefault();
        Assert.True(new CBaseOld().Serializzabile(opzioni));
        Assert.True(new CBaseOld().Serializzabile("Qualsiasi", opzioni));
        Assert.False(new Opzionale().Serializzabile("Segreto", opzioni));
    }

    [Fact]
    public void ImportoToLettere_scrive_in_lettere_e_rifiuta_i_valori_fuori_regola()
    {
        // Cents follow a slash as two digits: 12.05 gives "/05" and 12.5 gives "/50"; whole
        // amounts like 21 or 2000 have no slash at all.
        Assert.Equal("MILLE DUECENTO TRENTAQUATTRO/50", CStringExtension.ImportoToLettere(1234.5m));
        Assert.Equal("DODICI/05", CStringExtension.ImportoToLettere(12.05m));
        // A second ImportoToLettere in another namespace is held to the same expected text for the
        // same inputs.
        Assert.Equal("DODICI/50", Postalizzazione.ClassiStatiche.CStringExtension.ImportoToLettere(12.5m));
        Assert.Equal("DODICI/05", Postalizzazione.ClassiStatiche.CStringExtension.ImportoToLettere(12.05m));
        Assert.Equal("CENTO DICIASSETTE/50", Postalizzazione.ClassiStatiche.CStringExtension.ImportoToLettere(117.5m));
        Assert.Equal("VENTUNO", CStringExtension.ImportoToLettere(21m));
        Assert.Equal("DUEMILA", CStringExtension.ImportoToLettere(2000m));
        Assert.Equal("ZERO", CStringExtension.ImportoToLettere(0m));
        // Negative amounts and amounts with more than two decimals (1.234) are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => CStringExtension.ImportoToLettere(-1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => CStringExtension.ImportoToLettere(1.234m));
    }

    [Fact]
    public void Helper_di_stringa()
    {
        // Result is the lowercase hexadecimal digest of the input string.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CStringExtension.CalcolaMD5("abc"));

        // Ten characters cut into at most four sections of length four: "ABCD", "EFGH", the
        // remainder "IJ", and null for the section that receives nothing.
        var sezioni = "ABCDEFGHIJ".SplittaInSezioni(4, 4);
        Assert.Equal(new[] { "ABCD", "EFGH", "IJ", null }, sezioni);
        // With a null source and the third argument true, every section comes back as an empty
        // string instead of null.
        Assert.Equal(new[] { "", "" }, ((string?)null).SplittaInSezioni(3, 2, true));
        // Ten characters do not fit in two sections of two, so the call throws instead of
        // truncating.
        Assert.Throws<ArgumentException>(() => "ABCDEFGHIJ".SplittaInSezioni(2, 2));

        // Leading and trailing spaces are tolerated, an inner space is not, and an empty string
        // counts as not numeric.
        Assert.True(" 0123 ".ContieneSoloNumeri());
        Assert.False("12 3".ContieneSoloNumeri());
        Assert.False("".ContieneSoloNumeri());
    }

    private class Base { public int Primo { get; set; } }
    private class Derivata : Base { public string? Secondo { get; set; } public List<Base>? Figli { get; set; } }
    private class ConInterfaccia { public IComparable? Valore { get; set; } }

    [Fact]
    public void Helper_di_riflessione()
    {
        // Base-class properties are listed before those declared on the derived type.
        Assert.Equal(new[] { "Primo", "Secondo", "Figli" }, typeof(Derivata).GetProprietà().Select(p => p.Name));
        // With a type argument only properties tied to that type are returned: Figli, a list of
        // Base, qualifies while the int and string properties do not.
        Assert.Equal(new[] { "Figli" }, typeof(Derivata).GetProprietà<Base>().Select(p => p.Name));
        Assert.True(typeof(List<int>).IsGenericEnumerable());
        // Arrays are not treated as generic enumerables, while both a generic list and the
        // interface itself are.
        Assert.False(typeof(int[]).IsGenericEnumerable());
        Assert.True(typeof(IEnumerable<int>).IsGenericEnumerable());
        // True only while every property still holds its default; setting a string or an
        // interface-typed property makes it false.
        Assert.True(CEstensioniType.IsDefaultInstance(new Derivata()));
        Assert.False(CEstensioniType.IsDefaultInstance(new Derivata { Secondo = "x" }));
        Assert.False(CEstensioniType.IsDefaultInstance(new ConInterfaccia { Valore = 1 }));
        Assert.Equal("Primo", new Derivata().GetPropertyInfo("Primo").Name);

        var dizionario = new Dictionary<string, int> { ["a"] = 1 };
        // AddRange overwrites an existing key rather than throwing or keeping the old value: "a"
        // ends at 2.
        dizionario.AddRange(new Dictionary<string, int> { ["a"] = 2, ["b"] = 3 });
        Assert.Equal(2, dizionario["a"]);
        Assert.Equal(3, dizionario["b"]);
    }
}
