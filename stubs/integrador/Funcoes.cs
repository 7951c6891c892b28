// Stand-in for the Beltaro Integrador's own library Funcoes (the host that loads the plug-in, not to be had here):
// only the members that plugin_sigiss_valinhos uses.
using System.Configuration;
using System.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Configuração da empresa no integrador: chave "<cnpj>.<campo>" do appSettings do programa
        public static string BuscaComplementosConfigurador(string cnpj, string campo)
        {
            return ConfigurationManager.AppSettings[cnpj + "." + campo] ?? "";
        }

        // Campo nomeado do ComplementoRps que completa o RPS numero/serie/tipo
        public static string BuscaCampoComplementoRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
        {
            var complemento = (envio.ComplementoRps ?? new nfsetipos.ComplementoRps[0]).FirstOrDefault(c =>
                c.IdentificacaoRps.Numero == numero && c.IdentificacaoRps.Serie == serie && c.IdentificacaoRps.Tipo == tipo);
            var achado = complemento?.Campos?.FirstOrDefault(c => c.Nome == campo);
            return achado?.Valor ?? "";
        }
    }
}
