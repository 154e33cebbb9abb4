namespace PersonalizzazioneJson;

public static class CStringExtension
{
    #region Dichiarazioni

    /// <summary>
    /// Indexed by digit 0 to 9.
    /// </summary>
    private static readonly string[] Unità = new[] { "ZERO", "UNO", "DUE", "TRE", "QUATTRO", "CINQUE", "SEI", "SETTE", "OTTO", "NOVE" };
    private static readonly string[] Diecina = new[] { "DIECI", "UNDICI", "DODICI", "TREDICI", "QUATTORDICI", "QUINDICI", "SEDICI", "DICIASSETTE", "DICIOTTO", "DICIANNOVE" };
    /// <summary>
    /// Indexes 0 and 1 are empty because 0 to 19 are handled by Unità and Diecina.
    /// </summary>
    private static readonly string[] Decine = new[] { "", "", "VENTI", "TRENTA", "QUARANTA", "CINQUANTA", "SESSANTA", "SETTANTA", "OTTANTA", "NOVANTA" };

    #endregion

    /// <summary>
    /// restituisce in lettere l'importo con valori compresi tra 0 e 999999.99
    /// </summary>
    #region ImportoToLettere
    public static string ImportoToLettere(decimal pImporto)
    {
        if (pImporto < 0 || pImporto > 999999.99m)
        {
            throw new ArgumentOutOfRangeException(nameof(pImporto), "Il valore dev'essere compreso tra 0 e 999999.99");
        }

        // The range check above keeps the truncated value within int.
        var intero = (int)Math.Truncate(pImporto);
        var decimali = pImporto - intero;
        // G29 with invariant culture drops trailing zeros and always uses '.', so 12.50 gives
        // "0.5" and counts one decimal.
        var numeroDecimali = decimali.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
        var puntoDivisorio = numeroDecimali.IndexOf('.');

        // For a whole amount there is no '.', IndexOf returns -1, and the length test is 1 - (-1)
        // - 1 = 1, so it passes.
        if (numeroDecimali.Length - puntoDivisorio - 1 > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(pImporto), "Massimo due decimali ammessi");

        }

        var lettere = IntToLettere(intero);

        if (decimali > 0)
        {
            // The cents always take two digits, so 12.5 gives "DODICI/50".
            lettere += "/" + (decimali * 100).ToString("00");
        }

        return lettere;
    }
    #endregion

    #region IntToLettere
    private static string IntToLettere(int pInt)
    {
        if (pInt == 0)
        {
            return Unità[0];
        }

        var str = "";

        if (pInt / 1000 > 0)
        {
            // 1000 alone is "MILLE"; larger thousands recurse, so 2000 gives "DUEMILA".
            str += pInt / 1000 == 1 ? "MILLE" : IntToLettere(pInt / 1000) + "MILA";
            pInt %= 1000;
            if (pInt > 0) str += " ";
        }

        if (pInt / 100 > 0)
        {
            str += pInt / 100 == 1 ? "CENTO" : IntToLettere(pInt / 100) + "CENTO";
            pInt %= 100;
            if (pInt > 0) str += " ";
        }

        if (pInt > 0)
        {
            if (pInt < 10)
            {
                str += Unità[pInt];
            }
            else if (pInt < 20)
            {
                str += Diecina[pInt - 10];
            }
            else
            {
                str += Decine[pInt / 10];
                if (pInt % 10 > 0)
                {
                    var lastWord = Unità[pInt % 10];

                    // Drops the final vowel of the tens word before a vowel-initial unit, so 21
                    // gives "VENTUNO" and 28 gives "VENTOTTO".
                    if (!String.IsNullOrEmpty(str) && "AEIOU".Contains(lastWord[0]))
                    {
                        str = str.Remove(str.Length - 1);
                    }

                    str += Unità[pInt % 10];
                }
            }
        }

        return str;

    }
    #endregion

    #region CalcolaMD5
    public static string CalcolaMD5(string pInput)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(pInput);
        // Output is the 32-char lowercase hex of the 16-byte digest of the UTF-8 bytes.
        var hash = System.Security.Cryptography.MD5.Create().ComputeHash(bytes);
        var sb = new System.Text.StringBuilder();
        foreach (var t in hash)
        {
            sb.Append(t.ToString("x2"));
        }

        return sb.ToString();

    }
    #endregion

    /// <summary>
    /// Suddivide le stringhe in sezioni di lunghezza definita
    /// Parametri:
    /// pLunghezzaSezione è la lunghezza della sezione ... es 8
    /// pSezioni è la quantità massima di sezioni possibili ... es. 30
    /// pRitornaStringheVuote indica se le sezioni non valorizzate devono essere stringhe vuote anziché null
    /// 
    /// Esempio: se numero = "ABCDEFGHILMOPQRSTUVZJKWYXabcdefghilmopqrstuvzjkwyx"
    /// SplittaInSezioni(8,30) --> restituisce "ABCDEFGH","ILMOPQRS","TUVZJKWY","Xabcdefg","hilmopqr","stuvzjkw","yx", null , null , …. fino a 30 posizioni
    /// SplittaInSezioni(8,30,true) --> restituisce "ABCDEFGH","ILMOPQRS","TUVZJKWY","Xabcdefg","hilmopqr","stuvzjkw","yx", "" , "" , …. fino a 30 posizioni
    /// </summary>
    #region SplittaInSezioni
    public static string?[] SplittaInSezioni(this string? pStringa, int pLunghezzaSezione, int pSezioni, bool pRitornaStringheVuote = false)
    {
        // Unfilled slots stay null unless empty strings are requested.
        string?[] vSezioni = new string?[pSezioni];

        if (pRitornaStringheVuote == true)
            for (int vPos = 0; vPos < pSezioni; vPos++)
                vSezioni[vPos] = String.Empty;

        // Determina quanto è lunga la stringa
        if (pStringa == null) // Parametri impropri; non dovrebbe mai verificarsi, ma non si sa mai...
            return vSezioni;

        var vLunghezzaSommaria = pStringa?.Length ?? 0;

        // Calcolo lunghezza tetto massimo della stringa
        var vLunghezzaTotale = pLunghezzaSezione * pSezioni;

        // Verifica lunghezza della stringa vs lunghezza totale array
        if (vLunghezzaSommaria > vLunghezzaTotale)
            throw new ArgumentException($"La stringa è di {vLunghezzaSommaria} caratteri, ma la lunghezza massima calcolata è di {vLunghezzaTotale} caratteri.");

        if (vLunghezzaSommaria == 0)
            return vSezioni;

        for (int vSezione = 0; vSezione < pSezioni; vSezione++)
        {
            // Determina indice ritaglio della stringa
            var vStartIndex = vSezione * pLunghezzaSezione;

            // Verifica che il taglio sia possibile, altrimenti stop
            if (vStartIndex >= vLunghezzaSommaria)
                break;

            // Determina quanto spazio di stringa utilizzare per la sezione
            var vLungProgressiva = Math.Min(pLunghezzaSezione, vLunghezzaSommaria - vStartIndex);

            // Compone la sezione
            vSezioni[vSezione] = pStringa!.Substring(vStartIndex, vLungProgressiva);
        }

        return vSezioni;
    }
    #endregion

    /// <summary>
    /// Verifica che la stringa sia fatta esclusivamente da numeri, non ammette al suo interno neanche tab, spazi bianchi od a capo
    /// </summary>
    #region ContieneSoloNumeri
    public static bool ContieneSoloNumeri(this string pStringa)
    {
        if (String.IsNullOrWhiteSpace(pStringa)) return false;

        var vTrovataCifra = false;

        // Trim means leading or trailing whitespace is accepted despite the summary; only inner
        // whitespace fails.
        var vStringa = pStringa.Trim();

        for (int i = 0; i < vStringa.Length; i++)
        {
            if (!Char.IsDigit(vStringa[i]))
            {
                return false;
            }
            // Set once a digit is seen, so the result is true only for a non-empty digit run.
            vTrovataCifra = true;
        }

        return vTrovataCifra;
    }
    #endregion
}
