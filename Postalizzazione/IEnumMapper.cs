using System;

namespace Postalizzazione
{
  /// <summary>
  /// Conversione tra un enumerativo del modello e il valore usato dal provider
  /// </summary>
  public interface IEnumMapper<TEnum> where TEnum : Enum
  {
    /// <summary>
    /// Reverse of CodificaEnum: turns the provider's value back into the model enum.
    /// </summary>
    TEnum DecodificaEnum(object pValore);

    object CodificaEnum(TEnum pValore);
  }
}
