namespace MessaggiTrayGeco
{
    public enum TipoMessaggioEnum
    {
        Nessuno,
        HELLO,
        RichiestaAggiornamentoConfigurazione
    }

    /// <summary>
    /// Messaggio scambiato sulla named pipe. Il client avvolge ogni messaggio (salvo HELLO) mettendone
    /// il JSON in Dati e il nome del tipo in TipoConcreto; CHelper.Unwrap lo ricostruisce.
    /// </summary>
    public class CMessaggioNamedPipesBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RispondeAId { get; set; }
        public TipoMessaggioEnum Action { get; set; }
        public string Dati { get; set; }
        public string TipoConcreto { get; set; }
        public bool Errore { get; set; }
        public string MessaggioErrore { get; set; }
    }

    public class CMessaggioRispostaHello : CMessaggioNamedPipesBase
    {
    }
}
