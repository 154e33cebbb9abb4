/*
 * Turns the recipients of a generic invio into the DocumentiPostali distinta model. ElaboraInvio
 * walks each recipient. ElaboraDestinatario builds a destinatario and fills its channel fields
 * through an overload chosen at run time for paper, email or SMS recipients. For documental invii
 * it then appends documents and then bollettini, with print and type codes taken from the
 * CPostalizzatoreDocumentiPostali. Each finished entry goes into the shared destinatari list,
 * which DestinatariInvio exposes and which is serialized with the other distinta fields.
 */
#region External Aliases

using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Invii;
#endregion //External Aliases

using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Store;
using Microsoft.Kiota.Abstractions.Serialization;
using PersonalizzazioneJson.XmlProcessing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using TMaxCommon;

namespace Postalizzazione.DocumentiPostali
{
  /// <summary>
  /// Classe dedicata alla costruzione di un flussi di invio per DocumentiPostali
  /// </summary>
  internal sealed class CInvioDocumentiPostali : COggettoPerInvio, IXmlImportExport
  {
    #region Dati della distinta (elementi di Dati.xml)
    public string fatturazione { get; set; }
    public string EsercizioID { get; set; }
    public string codiceinvio { get; set; }
    public string vettore { get; set; }
    public string? emailNotifiche { get; set; }
    public Descrizioni descrizioni { get; set; } = new();
    public Amministratore amministratore { get; set; }
    public Condominio condominio { get; set; }
    /// <summary>
    /// Starts empty and grows by one entry per recipient handled by ElaboraDestinatario, in the
    /// order the invio lists them.
    /// </summary>
    public List<destinatario> destinatari { get; set; } = new();

    /// <summary>
    /// Kept out of the XML serialization of the distinta.
    /// </summary>
    [XmlIgnore]
    public CXmlMetadata XmlAttributes { get; set; } = new();
    #endregion

    internal CInvioDocumentiPostali(CPostalizzatore pPostalizzatore) : base(pPostalizzatore) { }

    #region Proprietà di COggettoPerInvio
    /// <summary>
    /// Exposes the accumulated destinatari list to the base class as its recipients.
    /// </summary>
    [XmlIgnore]
    internal override IEnumerable<object> DestinatariInvio { get { return destinatari; } }
    #endregion //Proprietà di COggettoPerInvio

    #region Metodi di COggettoPerInvio
    internal override void ElaboraInvio<T>(T pInvio)
    {
      // Recipients are appended, not replaced, so calling this again on the same object adds to
      // the existing list.
      foreach (var d in pInvio.Destinatari)
      {
        ElaboraDestinatario(d);
      }
    }
    #endregion //Metodi di COggettoPerInvio

    #region Disaccoppiamento Modello Postalizzazione/DocumentiPostali
    private destinatario IstanziaDestinatario(CDestinatario pDestinatario)
    {
      return new destinatario(pDestinatario); // Opportunità per la creazione di strutture specifiche 
    }

    private void ElaboraDestinatario<T>(T pDestinatario) where T : CDestinatario
    {
      destinatario destinatarioDP = IstanziaDestinatario(pDestinatario);

      // The dynamic cast picks the cartaceo, email or SMS overload from the recipient's runtime
      // type; if none applies, the runtime binder throws before anything is added to destinatari.
      this.ElaboraDestinatario(destinatarioDP, (dynamic) pDestinatario);

      // Documents and bollettini are added only for documental invii; for other invii
      // documentiPersonali is left untouched.
      if (pDestinatario.Invio is CInvioDocumentale invioDocumentale)
      {
        // Throws InvalidCastException if the postalizzatore is of another type.
        CPostalizzatoreDocumentiPostali documentiPostaliPostalizzatore = (CPostalizzatoreDocumentiPostali) Postalizzatore;
        // Documents are added before bollettini, so in documentiPersonali the bollettini follow
        // the documents.
        ElaboraDocumenti(destinatarioDP, documentiPostaliPostalizzatore, invioDocumentale);
        ElaboraBollettini(destinatarioDP, documentiPostaliPostalizzatore, invioDocumentale);
      }

      destinatari.Add(destinatarioDP);
    }

    private void ElaboraDocumenti(destinatario pDestinatarioDP, CPostalizzatoreDocumentiPostali pPostalizzatore, CInvioDocumentale pInvioDocumentale)
    {
      foreach (CDocumento doc in pInvioDocumentale.Documenti)
      {
        documento documentoPostalizzatore = new documento(doc);
        // Print codes are set here only for postal invii; documents of other documental invii get
        // no stampa from this method.
        if (pInvioDocumentale is CInvioPostale invioPostale)
        {
          // The invio's print options apply when the document has none or has the same ones;
          // otherwise the document's own Colore and Impaginazione are encoded. Example: an invio
          // set to Colore and FronteRetro with a document set to BiancoNero and Fronte gives the
          // code for BiancoNero and Fronte.
          if(doc.OpzioniStampa == null || doc.OpzioniStampa.Equals(invioPostale.OpzioniStampa)) documentoPostalizzatore.stampa = pPostalizzatore.CodificaStringaStampa(invioPostale.OpzioniStampa.Colore, invioPostale.OpzioniStampa.Impaginazione);
          else documentoPostalizzatore.stampa = pPostalizzatore.CodificaStringaStampa(doc.OpzioniStampa.Colore, doc.OpzioniStampa.Impaginazione);
        }

        pDestinatarioDP.documentiPersonali.Add(documentoPostalizzatore);
      }
    }

    private void ElaboraBollettini(destinatario pDestinatarioDP, CPostalizzatoreDocumentiPostali pPostalizzatore, CInvioDocumentale pInvioDocumentale)
    {
      foreach (CBollettino bolletino in pInvioDocumentale.Bollettini)
      {
        documento bollettinoPostalizzatore = new documento(bolletino);
        // Bollettini ignore the invio's print options: colour is passed as null and the layout is
        // fixed to Bollettino.
        bollettinoPostalizzatore.stampa = pPostalizzatore.CodificaStringaStampa(null, Impaginazione.Bollettino);
        bollettinoPostalizzatore.b_tipo = pPostalizzatore.CodificaStringaTipoBollettino(bolletino.TipoBollettino);

        pDestinatarioDP.documentiPersonali.Add(bollettinoPostalizzatore);
      }
    }

    private void ElaboraDestinatario(destinatario pDestinatarioDP, CDestinatarioCartaceo pDestinatario)
    {
      CPostalizzatoreDocumentiPostali pPostalizzatore = (CPostalizzatoreDocumentiPostali)Postalizzatore;
      // Affrancatura is mapped to the provider's row type; the cast needs the mapper to return a
      // string.
      pDestinatarioDP.tiporiga = (string) pPostalizzatore.MapperAffrancature.CodificaEnum(pDestinatario.Affrancatura);
      pDestinatarioDP.titolo = pDestinatario.Nominativo.Titolo;
      // The full address is joined with single spaces and wrapped as a CDataSection, like comune
      // and località.
      pDestinatarioDP.indirizzo = (CDataSection) pDestinatario.Indirizzo.GetIndirizzoCompleto(" ");
      pDestinatarioDP.cap = pDestinatario.Indirizzo.CAP;
      pDestinatarioDP.comune = (CDataSection) pDestinatario.Indirizzo.Comune;
      pDestinatarioDP.localita = (CDataSection) pDestinatario.Indirizzo.Presso;
      pDestinatarioDP.provincia = pDestinatario.Indirizzo.Provincia;
      pDestinatarioDP.nazione = pDestinatario.Indirizzo.Nazione;
    }

    private void ElaboraDestinatario(destinatario pDestinatarioDP, CDestinatarioEmail pDestinatario)
    {
      // The email type is mapped through the base postalizzatore's mapper, with no cast to the
      // DocumentiPostali type.
      pDestinatarioDP.tiporiga = (string) Postalizzatore.MapperEmail.CodificaEnum(pDestinatario.Email.Tipo);
      pDestinatarioDP.email = pDestinatario.Email.Indirizzo;

      // Expects the recipient's invio to be a CInvioEmail; with another type, invio is null and
      // the next line throws.
      CInvioEmail invio = pDestinatario.Invio as CInvioEmail;
      pDestinatarioDP.oggetto = (CDataSection) invio.Oggetto;
      pDestinatarioDP.testo = (CDataSection) invio.GetTesto();
    }

    private void ElaboraDestinatario(destinatario pDestinatarioDP, CDestinatarioSMS pDestinatario)
    {
      CInvioSMS invio = pDestinatario.Invio as CInvioSMS;
      // SMS rows use a fixed row type instead of a mapper.
      pDestinatarioDP.tiporiga = "SMS";
      pDestinatarioDP.numerosms = pDestinatario.NumeroTelefono.Numero;
      pDestinatarioDP.testosms = (CDataSection) invio.Testo;
    }

    #endregion //Disaccoppiamento Modello Postalizzazione/DocumentiPostali
  }
}
