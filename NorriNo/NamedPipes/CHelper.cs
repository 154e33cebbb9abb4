using MessaggiTrayGeco;
using Newtonsoft.Json;

namespace DalriNixLauncher.NamedPipes
{
    public static class CHelper
    {
        /// <summary>
        /// Ricostruisce il messaggio concreto avvolto dal client; un messaggio non avvolto torna com'è.
        /// </summary>
        public static CMessaggioNamedPipesBase Unwrap(CMessaggioNamedPipesBase pMessaggio)
        {
            var tipo = string.IsNullOrEmpty(pMessaggio.TipoConcreto) ? null : Type.GetType(pMessaggio.TipoConcreto);
            if (tipo == null || string.IsNullOrEmpty(pMessaggio.Dati))
                return pMessaggio;

            return (CMessaggioNamedPipesBase)JsonConvert.DeserializeObject(pMessaggio.Dati, tipo)!;
        }
    }
}
