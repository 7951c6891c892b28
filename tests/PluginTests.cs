using Xunit;

namespace tests
{
    public class PluginTests
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_sigiss_valinhos();

        [Fact]
        public void EnviarLoteRpsSincronoNaoImplementado()
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRpsSincrono(new nfsetipos.BeltaroEnviarLoteRpsEnvio(), "http://127.0.0.1:1", null, 3, 1, ref resposta);
            Assert.Contains("<EnviarLoteRpsResposta", resposta);
            Assert.Contains("EnviarLoteRps não implementada", resposta);
        }
    }
}
