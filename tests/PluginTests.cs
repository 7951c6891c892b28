/*
 * Drives the plug-in through IPluginSolucao, as the host would, against a SIGISS server that xUnit
 * starts once for the whole class on a free loopback port. Each helper deserialises the example
 * request of one operation from the XML file beside the test binary, overrides a field or two,
 * calls the plug-in with a null certificate and returns the ref reply. Tests read that reply with
 * a regex or inspect the note the server keeps in its public Notas list. Every emission takes a
 * fresh RPS number from a static counter, because the shared server refuses a repeated RPS and
 * series.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace tests
{
    // O stand-in do SIGISS numa porta livre de 127.0.0.1, para os testes da classe
    public class Sigiss : IDisposable
    {
        public readonly sigiss.ServidorSigiss Servidor;
        public readonly string Url;

        public Sigiss()
        {
            // Binding port 0 makes the OS pick an unused port; the listener is stopped at once so
            // HttpListener can register that same number.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Servidor = new sigiss.ServidorSigiss(porta);
            Servidor.Start();
            Url = "http://127.0.0.1:" + porta + "/";
        }

        /// <summary>
        /// xUnit disposes the class fixture once, after the last test of PluginTests; closing the
        /// listener makes the server's GetContext throw, which ends its background loop.
        /// </summary>
        public void Dispose()
        {
            Servidor.Stop();
        }
    }

    // Cada operação pelo IPluginSolucao, como o integrador chama, com os pedidos de example/
    public class PluginTests : IClassFixture<Sigiss>
    {
        /// <summary>
        /// Static because xUnit builds a new PluginTests for each test while the server and its
        /// notes live for the whole class; starting at 100, the first Rps call yields 101.
        /// </summary>
        private static int ultimoRps = 100;
        private readonly Sigiss sigiss;
        /// <summary>
        /// A new plug-in and reply field per test, since xUnit creates the instance again for each
        /// test.
        /// </summary>
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_sigiss_valinhos();
        private string resposta;

        public PluginTests(Sigiss sigiss)
        {
            this.sigiss = sigiss;
            // Sets the running thread to pt-BR, so any culture-dependent parsing or formatting the
            // plug-in does, such as a decimal comma, follows that culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        }

        private static T Pedido<T>(string operacao)
        {
            // Reads "<operacao>.xml" from the test binary's folder on every call, so each test
            // gets its own deserialised object and its edits never reach another test.
            using (var arquivo = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, operacao + ".xml")))
                return (T)new XmlSerializer(typeof(T)).Deserialize(arquivo);
        }

        private static string Tag(string xml, string nome)
        {
            // Non-greedy and line-bound: returns the text of the first <nome> element written
            // without attributes, or "" when none matches; e.g.
            // Tag("<a><Numero>7</Numero><Numero>8</Numero></a>", "Numero") gives "7".
            return Regex.Match(xml, "<" + nome + ">(.*?)</" + nome + ">").Groups[1].Value;
        }

        // O RPS de example/EnviarLoteRps.xml com um número ainda não emitido
        private static nfsetipos.BeltaroEnviarLoteRpsEnvio Rps()
        {
            var envio = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // The complement and the RPS must carry the same number, since the complement lookup
            // matches RPS number, series and type; changing only one would leave the plug-in
            // without the complement's fields.
            envio.ComplementoRps[0].IdentificacaoRps.Numero = (++ultimoRps).ToString();
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = ultimoRps.ToString();
            return envio;
        }

        // Envia o RPS e devolve a nota que o SIGISS guardou
        private XmlElement Emite(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // No certificate is passed; the plain-HTTP loopback server needs none.
            plugin.BeltaroEnviarLoteRps(envio, sigiss.Url, null, ref resposta);
            string rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            // Exact text match on rps alone: null when the plug-in emitted nothing, while two
            // stored notes with that number would make SingleOrDefault throw.
            return sigiss.Servidor.Notas.SingleOrDefault(n => n["rps"].InnerText == rps);
        }

        private string ConsultaLote(string protocolo)
        {
            var envio = Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // Only the protocol changes; credentials and everything else come from the example
            // file, as in the helpers below.
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            plugin.BeltaroConsultarLoteRps(envio, sigiss.Url, null, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string numero)
        {
            var envio = Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            plugin.BeltaroConsultarNfseRps(envio, sigiss.Url, null, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string numero)
        {
            var envio = Pedido<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            plugin.BeltaroConsultarNfse(envio, sigiss.Url, null, ref resposta);
            return resposta;
        }

        private string Cancela(string numero)
        {
            var envio = Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            plugin.BeltaroCancelarNfse(envio, sigiss.Url, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void VersaoEURLs()
        {
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("9", versao);
            Assert.Equal("https://wsmunicipio.sigissweb.com/", producao);
            Assert.Equal("https://wshml.sigissweb.com/", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsSincronoNaoImplementado()
        {
            // The synchronous send gets the host's canned reply:
            // OperacaoNaoImplementada("EnviarLoteRps") builds an EnviarLoteRpsResposta whose
            // Mensagem reads "Operação EnviarLoteRps não implementada pelo plugin".
            plugin.BeltaroEnviarLoteRpsSincrono(Rps(), sigiss.Url, null, 3, 1, ref resposta);
            Assert.Contains("<EnviarLoteRpsResposta", resposta);
            Assert.Contains("EnviarLoteRps não implementada", resposta);
        }

        [Fact]
        public void EnviarLoteRpsDevolveProtocoloEGravaOLote()
        {
            var nota = Emite(Rps());
            string numero = nota["numero_nf"].InnerText;
            // The protocol joins RPS number and series, so RPS 101 of series A gives "101.A";
            // ConsultarLoteRps later sends that text back.
            Assert.Equal(ultimoRps + ".A", Tag(resposta, "Protocolo"));
            Assert.Equal("2026-12-10T00:00:00", Tag(resposta, "DataRecebimento"));
            // The plug-in must leave one file per note under lotes, relative to the working
            // directory, with the note number as extension and six lines, the last equal to the
            // reply's DataRecebimento.
            Assert.Equal(new[] { numero, "A", "11222333000181", "123456", "3556206", Tag(resposta, "DataRecebimento") },
                File.ReadAllLines("lotes\\11222333000181." + numero));
        }

        [Fact]
        public void EnviarLoteRpsRecusadoDevolveOTextoDoSigiss()
        {
            var envio = Rps();
            var nota = Emite(envio);
            // Sending the same request twice: the server refuses the repeated RPS, so no second
            // note is stored and Emite finds the first one again; the refusal text, prefixed
            // "Erro: " by Recusa, reaches the reply as Mensagem under code E99.
            Assert.Same(nota, Emite(envio));
            Assert.Equal("E99", Tag(resposta, "Codigo"));
            Assert.Equal("Erro: RPS " + ultimoRps + " série A já emitido", Tag(resposta, "Mensagem"));
        }

        [Fact]
        public void SenhaErradaChegaAoIntegrador()
        {
            var envio = Pedido<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse");
            envio.Credenciais.Senha = "errada";
            // The server answers a wrong password with 401, and the plug-in lets the resulting
            // WebException escape instead of building a reply, so the host sees the HTTP status.
            var erro = Assert.Throws<WebException>(() => plugin.BeltaroConsultarNfse(envio, sigiss.Url, null, ref resposta));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)erro.Response).StatusCode);
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            var nota = Emite(Rps());
            // Queries the protocol just returned; for a lot that produced a note the reply must
            // say Situacao 4 and carry the note's number and code.
            ConsultaLote(ultimoRps + ".A");
            Assert.Equal("4", Tag(resposta, "Situacao"));
            Assert.Equal(nota["numero_nf"].InnerText, Tag(resposta, "Numero"));
            Assert.Equal(nota["codigo"].InnerText, Tag(resposta, "CodigoVerificacao"));

            // A protocol never issued must give Situacao 1 together with an E99 message.
            ConsultaLote("99999.A");
            Assert.Equal("1", Tag(resposta, "Situacao"));
            Assert.Equal("E99", Tag(resposta, "Codigo"));
        }

        [Fact]
        public void ConsultarNfseRps()
        {
            var nota = Emite(Rps());
            ConsultaRps(ultimoRps.ToString());
            Assert.Equal(nota["numero_nf"].InnerText, Tag(resposta, "Numero"));
            Assert.Equal(nota["codigo"].InnerText, Tag(resposta, "CodigoVerificacao"));
            // The series in the reply comes from the note the server stored.
            Assert.Contains("<Serie>A</Serie>", resposta);

            // The server's 404 text "nota não encontrada" must be passed on inside the reply.
            ConsultaRps("99999");
            Assert.Equal("E99", Tag(resposta, "Codigo"));
            Assert.Contains("nota não encontrada", resposta);
        }

        [Fact]
        public void ConsultarNfsePeloNumeroComASerieDaConfiguracao()
        {
            var nota = Emite(Rps());
            // The request sets only the note number, yet the server's lookup by note number also
            // needs a series, so the plug-in has to supply one itself; the reply must then give
            // back the RPS number stored in that note.
            ConsultaNfse(nota["numero_nf"].InnerText);
            Assert.Equal(nota["numero_nf"].InnerText, Tag(resposta, "Numero"));
            Assert.Equal(nota["codigo"].InnerText, Tag(resposta, "CodigoVerificacao"));
            Assert.Equal(ultimoRps.ToString(), Regex.Match(resposta, "<IdentificacaoRps><Numero>(.*?)</Numero>").Groups[1].Value);

            ConsultaNfse("99999");
            Assert.Equal("E99", Tag(resposta, "Codigo"));
        }

        [Fact]
        public void CancelarNfse()
        {
            var nota = Emite(Rps());
            // The server marks the very XmlElement kept in Notas, so nota shows cancelada as S
            // right after this call.
            Cancela(nota["numero_nf"].InnerText);
            Assert.Contains("<Confirmacao>", resposta);
            Assert.Equal(nota["numero_nf"].InnerText, Tag(resposta, "Numero"));
            Assert.Equal("123456", Tag(resposta, "InscricaoMunicipal"));
            Assert.Equal("S", nota["cancelada"].InnerText);

            // A second cancel is refused by the server as already cancelled and must come back as
            // an E99 reply, as must a number never issued.
            Cancela(nota["numero_nf"].InnerText);
            Assert.Equal("E99", Tag(resposta, "Codigo"));
            Assert.Contains("já cancelada", resposta);

            Cancela("99999");
            Assert.Equal("E99", Tag(resposta, "Codigo"));
        }

        /// <summary>
        /// Each row gives IssRetido, the service's municipality code and the iss_retido letter the
        /// plug-in must write; the same IssRetido maps to different letters depending on the code.
        /// </summary>
        [Theory]
        [InlineData(1, 3556206, "S")]
        [InlineData(1, 3509502, "F")]
        [InlineData(2, 3556206, "N")]
        [InlineData(2, 3509502, "D")]
        public void IssRetidoPeloLocalDoServico(sbyte issRetido, int codigoMunicipio, string esperado)
        {
            var envio = Rps();
            var servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            servico.IssRetido = issRetido;
            servico.CodigoMunicipio = codigoMunicipio;
            Assert.Equal(esperado, Emite(envio)["iss_retido"].InnerText);
        }

        [Fact]
        public void TomadorConvertido()
        {
            // First the example tomador as it stands, then a new RPS with an 11-digit document, no
            // inscrição municipal, UF "EX", a country code and a NomePaisTomador field in the
            // complement.
            var nota = Emite(Rps());
            Assert.Equal(new[] { "J", "0", "Brasil", "000098765", "115013000", "2,00" },
                new[] { "pessoa_destinatario", "exterior_dest", "pais_destinatario", "im_destinatario", "codigo_nbs", "aliq_iss" }.Select(c => nota[c].InnerText));

            var envio = Rps();
            var tomador = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador;
            tomador.IdentificacaoTomador.CpfCnpj.Item = "12345678909";
            tomador.IdentificacaoTomador.InscricaoMunicipal = null;
            tomador.Endereco.Uf = "EX";
            tomador.Endereco.CodigoPais = 1600;
            // The new Campos go into the complement whose number Rps() already aligned with the
            // RPS, so the plug-in's lookup by field name finds "China".
            envio.ComplementoRps[0].Campos = new[] { new nfsetipos.Campo { Nome = "NomePaisTomador", Valor = "China" } };
            nota = Emite(envio);
            // Expected: F instead of J, exterior flag 1, the country taken from the field, an
            // empty inscrição and codigo_nbs 0.
            Assert.Equal(new[] { "F", "1", "China", "", "0" },
                new[] { "pessoa_destinatario", "exterior_dest", "pais_destinatario", "im_destinatario", "codigo_nbs" }.Select(c => nota[c].InnerText));
        }
    }
}
