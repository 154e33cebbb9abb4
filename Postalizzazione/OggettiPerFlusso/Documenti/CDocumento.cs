using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Documenti
{
    /// <summary>
    /// Rappresenta un documento utilizzato per varie operazioni, in particolare per
    /// la stampa e l'invio di email. Oltre alle proprietà generali come nome,
    /// estensione, percorso e contenuto, permette di specificare opzioni di
    /// formattazione e pinzatura tramite le proprietà <see cref="OpzioniStampa" />.
    /// </summary>
    /// <remarks>
    /// I documenti da stampare devono avere l'estensione pdf.
    /// </remarks>
    public class CDocumento : IValidabile
    {
        /// <summary>
        /// These fields are used only while Percorso is null; once a path is set, the getters
        /// derive everything from the path.
        /// </summary>
        private string? _nomeFile;
        private string? _estensione;
        private byte[]? _contenuto;

        /// <summary>
        /// Il percorso di memorizzazione dei documenti
        /// </summary>
        public string? Percorso { get; set; }

        /// <summary>
        /// Il nome del file, viene automaticamente estratto in base al percorso se quest'ultimo viene impostato.
        /// </summary>
        public string NomeFile
        {
            // Without a path and without an assigned name, the null-forgiving operator lets null
            // through despite the non-nullable type.
            get => Percorso == null
                    ? _nomeFile!
                    : Path.GetFileName(Percorso);
            set => _nomeFile = value;
        }

        /// <summary>
        /// L'estensione del documento. Viene contestualizzata in base al documento indicato dal percorso.
        /// </summary>
        public string Estensione
        {
            // Path.GetExtension keeps the leading dot, for example ".pdf" from "a/b.pdf", while a
            // value set by hand is returned as it was given.
            get => Percorso == null
                    ? _estensione!
                    : Path.GetExtension(Percorso);
            set => _estensione = value;
        }

        /// <summary>
        /// Il contenuto del file sotto forma di array di byte. Viene letto dal file indicato dal percorso.
        /// </summary>
        public byte[] Contenuto
        {
            // With a path, every read loads the file from disk again and throws if it is missing;
            // without a path the stored bytes are returned, or an empty array.
            get => Percorso == null
                   ? _contenuto ?? []
                   : File.ReadAllBytes(Percorso);
            set => _contenuto = value;
        }

        /// <summary>
        /// Restituisce o imposta le opzioni di formattazione e pinzatura del documento.
        /// </summary>
        public COpzioniStampa? OpzioniStampa { get; set; }

        /// <summary>
        /// Inizializza una nuova istanza della classe <see cref="CDocumento" />
        /// senza valori iniziali specifici.
        /// </summary>
        public CDocumento()
        {

        }

        /// <summary>
        /// Inizializza una nuova istanza della classe <see cref="CDocumento" />
        /// utilizzando i valori specificati.
        /// </summary>
        /// <param name="pPercorso">Il percorso dove sono memorizzati i documenti.</param>
        public CDocumento(string pPercorso)
        {
            // An empty path is refused here, since NomeFile, Estensione and Contenuto would all be
            // derived from it.
            ArgumentException.ThrowIfNullOrEmpty(pPercorso);
            Percorso = pPercorso;
        }
        /// <inheritdoc/>
        public CEsitoOperazione IsValido()
        {
            CEsitoOperazione lResult = new("Validazione Documento", EsitoOperazioneEnum.OK);
            // Only the file's existence is checked; a document built in memory without a path is
            // valid when it holds content.
            return (Percorso != null || _contenuto == null) && !File.Exists(Percorso)
                ? lResult.AssegnaEsito(EsitoOperazioneEnum.ERRORE, descrizione: $"Il file '{Percorso}' non esiste.")
                : lResult;
        }

    }

    /// <summary>
    /// Classe che rappresenta le opzioni di stampa per un documento.
    /// Include impostazioni relative a colore, impaginazione, formato e pinzatura.
    /// I valori per le impostazioni sono definiti utilizzando le enumerazioni
    /// <see cref="Colore" />,<see cref="Impaginazione" />,<see cref="Formato" />
    /// e <see cref="Pinzatura" />. È possibile confrontare due istanze di
    /// opzioni utilizzando il metodo <see cref="Equals(object)" />, oppure
    /// ottenere un codice hash con il metodo <see cref="GetHashCode" />.
    /// </summary>
    public class COpzioniStampa
    {
        /// <summary>
        /// Ottiene o imposta la modalità di stampa a colori o in bianco e nero.
        /// </summary>
        public Colore Colore { get; set; }


        /// <summary>
        /// Ottiene o imposta modalità di stampa regolata sulla fronte/retro o solo su fronte.
        /// </summary>
        public Impaginazione Impaginazione { get; set; }

        /// <summary>
        /// L'impostazione che indica la tipologia di formato con cui stampare il documento.
        /// </summary>
        public Formato Formato { get; set; } = Formato.A4;

        /// <summary>
        /// L'impostazione che indica la modalità di pinzatura per il documento stampato.
        /// </summary>
        public Pinzatura Pinzatura { get; set; }

        /// <summary>
        /// Determina se l'oggetto corrente è uguale ad un altro oggetto.
        /// </summary>
        /// <param name="obj">L'oggetto da confrontare con l'oggetto corrente.</param>
        /// <returns>
        /// <see langword="true" /> se gli oggetti sono uguali; in caso contrario <see langword="false" />.
        /// </returns>
        public override bool Equals(object? obj)
        {
            // Exact type equality makes a derived type never equal to the base one, keeping Equals
            // symmetric; the four options are compared exactly as GetHashCode combines them.
            return ReferenceEquals(this, obj)
                   || (obj is not null
                       && obj.GetType() == GetType()
                       && ((COpzioniStampa)obj) is { } lObjCasted
                       && lObjCasted.Colore == Colore
                       && lObjCasted.Impaginazione == Impaginazione
                       && lObjCasted.Formato == Formato
                       && lObjCasted.Pinzatura == Pinzatura);
        }

        /// <summary>
        /// Ottiene un numero hash per l'oggetto corrente.
        /// </summary>
        /// <returns>Un valore intero che identifica l'oggetto corrente.</returns>
        public override int GetHashCode()
            => HashCode.Combine(Colore, Impaginazione, Formato, Pinzatura);
    }
}
