/*
 * String and decimal helpers: an MD5 digest of a string written as lowercase hexadecimal, and the
 * spelling of an amount in uppercase Italian words with the cents as a two-digit fraction.
 */
#region using

using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

#endregion

namespace Postalizzazione.ClassiStatiche
{
	internal static class CStringExtension
	{
		internal static string CalcolaMD5(this string pInput)
		{
			// Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two lowercase hex
			// digits, giving a 32-character string.
			byte[] inputBytes = Encoding.UTF8.GetBytes(pInput);
			byte[] hashBytes = MD5.Create().ComputeHash(inputBytes);

			StringBuilder builder = new StringBuilder();
			foreach (byte singoloByte in hashBytes)
				builder.Append(singoloByte.ToString("x2"));

			return builder.ToString();
		}

		internal static string ImportoToLettere(this decimal pImporto)
		{
			// Accepts only amounts from 0 to 999999.99 with at most two decimals; anything else
			// throws ArgumentOutOfRangeException before any conversion.
			if (pImporto < 0 || pImporto > 999999.99M)
				throw new ArgumentOutOfRangeException("pImporto", "Il valore dev'essere compreso tra 0 e 999999.99");

			if (ContaCifreDecimali(pImporto) > 2)
				throw new ArgumentOutOfRangeException("pImporto", "Massimo due cifre decimali ammesse");

			int parteIntera = (int)Math.Truncate(pImporto);
			decimal parteDecimale = pImporto - parteIntera;

			string risultato = IntToLettere(parteIntera);
			// The fraction times 100 is printed with two digits, so 1234.5 gives "MILLE DUECENTO
			// TRENTAQUATTRO/50"; a whole amount gets no fraction.
			if (parteDecimale > 0)
				risultato += "/" + (parteDecimale * 100).ToString("00");

			return risultato;


			#region Local Functions

			string IntToLettere(int pInt)
			{
				string[] unita = { "ZERO", "UNO", "DUE", "TRE", "QUATTRO", "CINQUE", "SEI", "SETTE", "OTTO", "NOVE" };
				string[] decine = { "DIECI", "UNDICI", "DODICI", "TREDICI", "QUATTORDICI", "QUINDICI", "SEDICI", "DICIASSETTE", "DICIOTTO", "DICIANNOVE" };
				string[] decine_intere = { "", "", "VENTI", "TRENTA", "QUARANTA", "CINQUANTA", "SESSANTA", "SETTANTA", "OTTANTA", "NOVANTA" };

				if (pInt == 0)
					return unita[0];

				string risultato = "";
				if (pInt / 1000 > 0)
				{
					// Thousands are spelled recursively with the suffix MILA, except exactly one
					// thousand, which is MILLE; a space separates the groups.
					risultato += (pInt / 1000 == 1) ? "MILLE" : IntToLettere(pInt / 1000) + "MILA";
					pInt = pInt % 1000;
					if (pInt > 0)
						risultato += " ";
				}

				if (pInt / 100 > 0)
				{
					risultato += (pInt / 100 == 1) ? "CENTO" : IntToLettere(pInt / 100) + "CENTO";
					pInt = pInt % 100;
					if (pInt > 0)
						risultato += " ";
				}

				if (pInt > 0)
				{
					if (pInt < 10)
					{

						risultato += unita[pInt];
					}
					else if (pInt < 20)
					{
						risultato += decine[pInt - 10];
					}
					else
					{
						risultato += decine_intere[pInt / 10];
						if ((pInt % 10) > 0)
						{
							string cifraSingola = unita[pInt % 10];
							// When the units word starts with a vowel, the tens word loses its
							// last letter, so 21 becomes VENTUNO and 38 becomes TRENTOTTO.
							if (!string.IsNullOrEmpty(risultato) && "AEIOU".Contains(cifraSingola[0]))
								risultato = risultato.Remove(risultato.Length - 1, 1);

							risultato += unita[pInt % 10];
						}
					}
				}

				return risultato;
			}

			// Counts decimals from the invariant G29 text of the fractional part, which drops
			// trailing zeros, so 1.50M counts as 1 and 1.505M as 3.
			int ContaCifreDecimali(decimal pValore)
			{
				//Prendo la parte decimale del numero
				decimal parteDecimale = pValore - Math.Floor(pValore);
				//Converto in stringa
				string str = parteDecimale.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
				//Separo la parte decimale
				var parts = str.Split(".");
				//Restituisco la lunghezza della parte decimale
				if (parts.Length <= 1)
					return 0;

				return parts[1].Length;
			}

			#endregion
		}
	}
}
