// The host's part, and no more: creates the plug-in as the Beltaro Integrador does, reads one request,
// calls the operation named on the command line and prints the plug-in's answer.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace example
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error whenever the selected path leaves the answer null, including
        /// unknown operation names and a missing request file.
        /// </summary>
        private const string USO = "usage: example.exe Versao | RetornaURLs | <operation> <url> <request.xml>\n" +
            "  operation: EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse, CancelarNfse";

        public static int Main(string[] args)
        {
            // Set before any plug-in call so culture-sensitive formatting and parsing on this
            // thread follows pt-BR conventions, for example a comma as the decimal separator.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_sigiss_valinhos();
            // The answer starts as null and stays null unless one of the branches below fills it,
            // which is what routes bad input to the usage message.
            string operacao = args.Length > 0 ? args[0] : "", resposta = null, homologacao = null;

            if (operacao == "Versao")
                plugin.Versao(ref resposta);
            else if (operacao == "RetornaURLs")
            {
                plugin.RetornaURLs(ref resposta, ref homologacao);
                // Joins both URLs the plug-in returned into one printed answer, one per line.
                resposta = "producao: " + resposta + "\nhomologacao: " + homologacao;
            }
            else if (args.Length == 3 && File.Exists(args[2]))
            {
                string url = args[1], arquivo = args[2];
                // A name not listed here matches no case, so the answer stays null and usage is
                // shown.
                switch (operacao)
                {
                    case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, ref resposta); break;
                    case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, 3, 1, ref resposta); break;
                    case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, null, ref resposta); break;
                    case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, null, ref resposta); break;
                    case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, null, ref resposta); break;
                    case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, null, ref resposta); break;
                }
            }

            // Null also covers a plug-in call that returned without setting the answer; either way
            // the process exits with 1.
            if (resposta == null)
            {
                Console.Error.WriteLine(USO);
                return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Opens the request file and deserializes it into the request type the chosen operation
        /// expects; a root element that does not match T makes XmlSerializer throw, which Main does
        /// not catch.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (var leitor = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
