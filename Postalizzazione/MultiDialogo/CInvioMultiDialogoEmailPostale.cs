/*
 * Builds the email and postal request body held in data.attributes. ElaboraInvio sets print
 * options and multibox groups for a postal send, or subject and body for an email. It then sets
 * the billing tag and converts each recipient, collecting its documents and bulletins.
 * ProcessaAllegati and AssegnaAutorizzazioneBollettini rewrite attachments and payment
 * authorisation on the recipients already in the list. They must therefore run after ElaboraInvio.
 */
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Entità;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Postalizzazione.MultiDialogo
{
    internal sealed class CInvioMultiDialogoEmailPostale : COggettoPerInvio
    {
        /// <summary>
        /// Wraps the attributes under a "data" member.
        /// </summary>
        public class DataMultiDialogo
        {
            public Attributes attributes { get; set; } = new Attributes();
        }
        public CInvioMultiDialogoEmailPostale.DataMultiDialogo data { get; set; } = new CInvioMultiDialogoEmailPostale.DataMultiDialogo();

        internal override IEnumerable<Object> DestinatariInvio
        {
            // Exposes the converted recipients to the base type as plain objects.
            get { return data.attributes.recipients; }
        }

        public CInvioMultiDialogoEmailPostale(CPostalizzatore postalizzatore) : base(postalizzatore) { }
        /// <summary>
        /// Wraps a source recipient in the request's recipient shape; the cast changes nothing.
        /// </summary>
        private DestinatarioEmailPostale IstanziaDestinatario(OggettiPerFlusso.Destinatari.CDestinatario pDestinatario)
        {
            return new DestinatarioEmailPostale((OggettiPerFlusso.Destinatari.CDestinatario)pDestinatario);
        }

        /// <summary>
        /// The multibox groups are built before the recipient loop. This is needed because a
        /// MultiBox recipient looks up its box by address, and that lookup throws if the box does
        /// not exist yet.
        /// </summary>
        internal override void ElaboraInvio<T>(T pInvio)
        {
            if (pInvio is OggettiPerFlusso.Invii.CInvioPostale pInvioPostale)
            {
                // Postalizzatore must be a CPostalizzatoreMultiDialogo here. With the as-cast, any
                // other type gives null and fails on the next call.
                CPostalizzatoreMultiDialogo postalizzatoreMD = Postalizzatore as CPostalizzatoreMultiDialogo;

                // Replaces any previous print options with ones encoded from this send's print
                // settings.
                data.attributes.options.postal.print = new Print
                {
                    frontBack = postalizzatoreMD.SeFronteRetro(pInvioPostale.OpzioniStampa.Impaginazione),
                    colorMode = postalizzatoreMD.CodificaStringaColore(pInvioPostale.OpzioniStampa.Colore),
                    sheetFormat = postalizzatoreMD.CodificaStringaFormato(pInvioPostale.OpzioniStampa.Formato),
                    staple = postalizzatoreMD.SePinzatura(pInvioPostale.OpzioniStampa.Pinzatura)
                };

                // Only paper recipients with MultiBox postage are grouped into boxes.
                List<OggettiPerFlusso.Destinatari.CDestinatarioCartaceo> listaMultibox = pInvio.Destinatari.OfType<OggettiPerFlusso.Destinatari.CDestinatarioCartaceo>()
                    .Where(d => d.Affrancatura == OggettiPerFlusso.Destinatari.Affrancatura.MultiBox).ToList();
                // Boxes are built only when at least one such recipient exists.
                if (listaMultibox?.Count > 0)
                {
                    ElaboraInvioPerMultibox(pInvio.Flusso.CodiceIdentificativoFlusso, listaMultibox);
                }
            }
            else if (pInvio is OggettiPerFlusso.Invii.CInvioEmail pInvioEmail)
            {
                // An email send replaces the message with its subject and text.
                data.attributes.message = new Message
                {
                    subject = pInvioEmail.Oggetto,
                    body = pInvioEmail.GetTesto()
                };
            }
            // Both postal and email sends tag billing with the flow's description.
            data.attributes.options.billing.invoiceTag = pInvio.Flusso.Descrizione;
            // Each recipient is cast to CDestinatario by the foreach and converted in list order.
            foreach (OggettiPerFlusso.Destinatari.CDestinatario pDestinatario in pInvio.Destinatari)
            {
                ElaboraDestinatario(pDestinatario);
            }
        }

        /// <summary>
        /// Makes one box per distinct full address, numbered from 1 in order of first appearance.
        /// For example, flow id "F10" with recipients at addresses A, B, A gives boxes "F10-1" for
        /// A, holding both A recipients, and "F10-2" for B.
        /// </summary>
        private void ElaboraInvioPerMultibox(string pIdentificativo, List<OggettiPerFlusso.Destinatari.CDestinatarioCartaceo> pDestinatari)
        {
            // The key is the address joined with spaces; the recipient step later matches boxes on
            // this same key.
            IEnumerable<IGrouping<string, CDestinatarioCartaceo>> listaRaggruppatoPerIndirizzo = pDestinatari.GroupBy(d => d.Indirizzo.GetIndirizzoCompleto(" "));
            // The counter is pre-incremented inside the initializer, so numbering starts at 1.
            int indice = 0;
            foreach (var multibox in listaRaggruppatoPerIndirizzo)
            {
                // The box's name and address come from the first recipient of the group. The
                // others appear only in the envelope's subject list, one name per line.
                OggettiPerFlusso.Destinatari.CDestinatarioCartaceo pDestinatario = multibox.First();
                string indirizzo = multibox.Key;
                CNominativo nominativo = pDestinatario.Nominativo;

                data.attributes.options.multibox.multiboxes.Add(new MultiboxItem
                {
                    // One id per box: the flow's id followed by the box's number.
                    id = pIdentificativo + "-" + ++indice,
                    address = new Address
                    {
                        name = new Name(nominativo),
                        streetAddress = indirizzo,
                        zipCode = pDestinatario.Indirizzo.CAP,
                        addressee = pDestinatario.Indirizzo.Presso,
                        admLvl1 = pDestinatario.Indirizzo.Regione,
                        admLvl2 = pDestinatario.Indirizzo.Provincia,
                        admLvl3 = pDestinatario.Indirizzo.Comune,
                        countryCode = pDestinatario.Indirizzo.Nazione.ToLower()
                    },
                    envelope = new MultiboxItemEnvelope
                    {
                        packagePresentation = "CLOSED",
                        recipientList = new RecipientList
                        {
                            subject = string.Join("\n", multibox.Select(d => d.Nominativo.GetDenominazione(" ", false)))
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Creates the request recipient and fills its channel data. It then adds documents and
        /// bulletins from the recipient's send and appends the result to the list. The send must be
        /// a CInvioDocumentale, or the casts below throw InvalidCastException.
        /// </summary>
        private void ElaboraDestinatario<T>(T pDestinatario) where T : OggettiPerFlusso.Destinatari.CDestinatario
        {
            DestinatarioEmailPostale destinatario = IstanziaDestinatario((OggettiPerFlusso.Destinatari.CDestinatario)pDestinatario);

            // The dynamic argument picks the paper or email overload by runtime type. Any other
            // recipient type fails at runtime binding.
            this.ElaboraDestinatario(destinatario, (dynamic)pDestinatario);
            CPostalizzatoreMultiDialogo postalizzatoreMD = (CPostalizzatoreMultiDialogo)Postalizzatore;
            ElaboraDocumenti(destinatario, postalizzatoreMD, ((OggettiPerFlusso.Invii.CInvioDocumentale)pDestinatario.Invio).Documenti);
            ElaboraBollettini(destinatario, postalizzatoreMD, ((OggettiPerFlusso.Invii.CInvioDocumentale)pDestinatario.Invio).Bollettini);

            data.attributes.recipients.Add(destinatario);
        }

        /// <summary>
        /// A paper recipient not in a multibox gets the full address, postage vector and code, and
        /// channel "sendposta". A MultiBox recipient gets only its name, the "multibox" channel and
        /// its box id, because the address lives on the box.
        /// </summary>
        private void ElaboraDestinatario(DestinatarioEmailPostale pDestinatarioMD, OggettiPerFlusso.Destinatari.CDestinatarioCartaceo pDestinatario)
        {
            CPostalizzatoreMultiDialogo postalizzatoreMD = (CPostalizzatoreMultiDialogo)Postalizzatore;
            if (pDestinatario.Affrancatura != OggettiPerFlusso.Destinatari.Affrancatura.MultiBox)
            {
                pDestinatarioMD.postalInfo.postage = new Postage();
                pDestinatarioMD.postalInfo.postage.vector = postalizzatoreMD.CodificaStringaVettorePostale(pDestinatario.Vettore);
                pDestinatarioMD.postalInfo.postage.code = (string)postalizzatoreMD.MapperAffrancature.CodificaEnum(pDestinatario.Affrancatura);
                pDestinatarioMD.postalInfo.name = new Name(pDestinatario.Nominativo);
                pDestinatarioMD.postalInfo.streetAddress = pDestinatario.Indirizzo.GetIndirizzoCompleto(" ");
                pDestinatarioMD.postalInfo.zipCode = pDestinatario.Indirizzo.CAP;
                pDestinatarioMD.postalInfo.addressee = pDestinatario.Indirizzo.Presso;
                pDestinatarioMD.postalInfo.admLvl1 = pDestinatario.Indirizzo.Regione;
                pDestinatarioMD.postalInfo.admLvl2 = pDestinatario.Indirizzo.Provincia;
                pDestinatarioMD.postalInfo.admLvl3 = pDestinatario.Indirizzo.Comune;
                pDestinatarioMD.postalInfo.countryCode = pDestinatario.Indirizzo.Nazione.ToLower();

                // Appends the address to the existing label, e.g. "X" becomes "X - Via Roma 1".
                pDestinatarioMD.label += " - " + pDestinatarioMD.postalInfo.streetAddress;

                pDestinatarioMD.carrier.channel = "sendposta";
            }
            else
            {
                pDestinatarioMD.postalInfo.name = new Name(pDestinatario.Nominativo);
                // The lookup matches the same space-joined address used as the group key, and
                // First throws if no box has it.
                pDestinatarioMD.carrier.channel = "multibox";
                // The id of the box that ElaboraInvioPerMultibox made for this recipient's address.
                pDestinatarioMD.multiboxId = data.attributes.options.multibox.multiboxes.First(m => m.address.streetAddress == pDestinatario.Indirizzo.GetIndirizzoCompleto(" ")).id;
            }
        }
        /// <summary>
        /// A certified address goes to pec and any other goes to email. The label gets the address
        /// appended, and the channel is the email mapper's code for the email type.
        /// </summary>
        private void ElaboraDestinatario(DestinatarioEmailPostale pDestinatarioMD, OggettiPerFlusso.Destinatari.CDestinatarioEmail pDestinatario)
        {
            if (pDestinatario.Email.Tipo == TipoEmail.Certificata)
            {
                pDestinatarioMD.pec = pDestinatario.Email.Indirizzo;
            }
            else
            {
                pDestinatarioMD.email = pDestinatario.Email.Indirizzo;
            }
            pDestinatarioMD.label += " - " + pDestinatario.Email.Indirizzo;

            pDestinatarioMD.carrier.channel = (string)Postalizzatore.MapperEmail.CodificaEnum(pDestinatario.Email.Tipo)!;
        }

        /// <summary>
        /// Each document path is added to the recipient's own list. The shared file list gets a
        /// path only once, so if two recipients share one document, each lists the path but the
        /// shared list holds a single entry.
        /// </summary>
        private void ElaboraDocumenti(DestinatarioEmailPostale pDestinatarioMD, CPostalizzatoreMultiDialogo pPostalizzatore, IReadOnlyList<OggettiPerFlusso.Documenti.CDocumento> pListaDocumenti)
        {
            foreach (OggettiPerFlusso.Documenti.CDocumento pDocumento in pListaDocumenti)
            {
                FileUpload documentoMD = new FileUpload(pDocumento);

                pDestinatarioMD.attachments.PercorsiSuDisco.Add(documentoMD.PercorsoSuDisco);
                if (!data.attributes.attachments.files.Any(f => f.PercorsoSuDisco == documentoMD.PercorsoSuDisco))
                {
                    data.attributes.attachments.files.Add(documentoMD);
                }
            }
        }
        /// <summary>
        /// Each bulletin becomes a payment whose vector is the encoded bulletin type.
        /// </summary>
        private void ElaboraBollettini(DestinatarioEmailPostale pDestinatarioMD, CPostalizzatoreMultiDialogo pPostalizzatore, IReadOnlyList<OggettiPerFlusso.Documenti.CBollettino> pListaBollettini)
        {
            foreach (OggettiPerFlusso.Documenti.CBollettino pBollettino in pListaBollettini)
            {
                Payment bollettinoMD = new Payment(pBollettino);

                bollettinoMD.vector = pPostalizzatore.CodificaStringaTipoBollettino(pBollettino.TipoBollettino);

                pDestinatarioMD.attachments.payments.Add(bollettinoMD);
            }
        }

        /// <summary>
        /// Replaces the shared attachment list with one built from the path-to-upload-id map. It
        /// then hands the new list to every recipient built so far; recipients added later do not
        /// receive it.
        /// </summary>
        internal void ProcessaAllegati(string? pUploadSessionId, Dictionary<string, string?> pAllegati)
        {
            data.attributes.attachments = new Attachments(pUploadSessionId, pAllegati);
            foreach (var destinatario in data.attributes.recipients)
            {
                destinatario.AggiungiAllegati(data.attributes.attachments.files);
            }
        }

        /// <summary>
        /// Sets the authorisation id on every payment of every recipient. Recipients without
        /// payments are skipped.
        /// </summary>
        internal void AssegnaAutorizzazioneBollettini(string? pAuthorizationUuid)
        {
            foreach (var destinatario in data.attributes.recipients)
            {
                if (destinatario.attachments.payments.Count > 0)
                {
                    foreach (var bollettino in destinatario.attachments.payments)
                    {
                        bollettino.payee.coors.authorizationUuid = pAuthorizationUuid;
                    }
                }
            }
        }
    }
}
