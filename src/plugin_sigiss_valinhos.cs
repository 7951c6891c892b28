/*
 * Connects a municipal NFS-e web service to the plugin interface. Each public operation takes a
 * request object in the common schema, calls the service's REST endpoints and returns an XML
 * string in the nfse.xsd response format through the ref parameter. Every network operation first
 * sets process-wide ServicePointManager options, then calls LoginSistema, whose raw reply body
 * becomes the AUTHORIZATION header of the next request. Sending converts the first RPS into a
 * notafiscal, posts it and returns a protocol of the form rps.serie, which the lot query later
 * splits apart. A successful send also writes a six-line file under the relative folder lotes, and
 * cancellation must find that file again by prestador document plus note number.
 */
using nfse_sigiss_valinhos;
using System;
using System.IO;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Xml;
using System.Xml.Serialization;

namespace plugins
{
    /// <summary>
    /// Implements the plugin contract and keeps no instance fields, so the only state shared
    /// between calls is the ServicePointManager settings and the files under lotes.
    /// </summary>
    public class plugin_sigiss_valinhos : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value reported to the host by Versao.
        /// </summary>
        private const string VERSAONOVA = "9";
        /// <summary>
        /// Label appended to the log line that opens each operation; it is not reported through
        /// Versao.
        /// </summary>
        private const string VERSAO = "v9 23/07/2025";
		
		/// <summary>
		/// Reports VERSAONOVA, not VERSAO, through the ref parameter.
		/// </summary>
		public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

		/// <summary>
		/// Supplies the production and homologation base addresses; every operation appends a path
		/// starting with /rest to the url it receives.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
        {
             producao = "https://wsmunicipio.sigissweb.com/";
            homologacao = "https://wshml.sigissweb.com/";
        }

        /// <summary>
        /// Certificate callback that logs the subject name and accepts the connection only when the
        /// handshake reported no policy errors.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }
		
		/// <summary>
		/// Sends only the first RPS of the lot: converts it, serializes and trims the XML, logs in,
		/// posts it, then reads the emission date, RPS number and series from the reply. On
		/// success, resposta carries NumeroLote, the emission date as yyyy-MM-ddT00:00:00, and
		/// Protocolo built as rps.serie_rps, which the lot query splits on the dot. Conversion,
		/// login and transmission run outside the try, so their exceptions leave this method. Only
		/// reply parsing and file writing fall back to the E99 response.
		/// </summary>
		public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
			nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroEnviarLoteRps " + VERSAO);
			var notaorig = ConverteEnviarLoteRpsEnvio(envio);

            // Serializes into memory and reads the whole buffer back as UTF-8 text. The Seek to
            // the start is needed because Serialize leaves the position at the end.
            Stream stream = new MemoryStream(512000);
            XmlSerializer xmlizer = new XmlSerializer(typeof(notafiscal));
            xmlizer.Serialize(stream, notaorig);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

			// Removes the declaration the serializer writes, so the posted body starts at the root
			// element.
			xml = xml.Replace("<?xml version=\"1.0\"?>", "");

			// The serializer adds xsi and xsd namespace declarations to the root. Both attribute
			// orders are replaced so the root is always posted as a bare notafiscal element.
			xml = xml.Replace("<notafiscal xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<notafiscal>");
			xml = xml.Replace("<notafiscal xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<notafiscal>");
			// Rewrites the serializer's spaced empty-element form as the compact form for these
			// four fields, which can hold empty strings.
			xml = xml.Replace("<ie_destinatario />", "<ie_destinatario/>");
			xml = xml.Replace("<pais_destinatario />", "<pais_destinatario/>");
			xml = xml.Replace("<im_destinatario />", "<im_destinatario/>");
			xml = xml.Replace("<complemento_ende_destinatario />", "<complemento_ende_destinatario/>");

			nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

			// Process-wide settings applied before any request: the POST is sent without waiting
			// for a 100-continue reply, and the listed protocol versions are allowed. Each network
			// operation in this class repeats them.
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			// The login reply body is passed unchanged to Transmite, which sends it as the
			// AUTHORIZATION header.
			var login_sistema = this.LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
			nfsecomum.Log.WriteLine("resposta login: " + login_sistema);

			var resp = this.Transmite(url, xml, login_sistema, envio);
            nfsecomum.Log.WriteLine("Resposta: " + resp + "\n");

            // Strips an image tag and the uppercase ISO-8859-1 declaration from the reply before
            // it is logged again and parsed.
            resp = resp.Replace("<img src=./img/arrow_right.png class=seta>", "").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
            nfsecomum.Log.WriteLine("Resposta Alterada: " + resp);

            try
            {
                // Also removes the lowercase declaration, every single quote and every space, so
                // LoadXml sees compact markup. Element values that contained spaces are therefore
                // read without them.
                string s = resp.Replace("<?xml version=\"1.0\" encoding=\"iso-8859-1\" standalone=\"yes\"?>", "").Replace("'","").Replace(" ","");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(s);

                // Only the first match of each tag is used. If a tag is missing, index 0 returns
                // null, the InnerText access throws, and the catch builds the E99 response.
                XmlNodeList elemDataEmissao = xmlDoc.GetElementsByTagName("data_emissao");
                XmlNodeList elemSerieRps = xmlDoc.GetElementsByTagName("serie_rps");
                XmlNodeList elemRps = xmlDoc.GetElementsByTagName("rps");
                XmlNodeList elemNumeroNf = xmlDoc.GetElementsByTagName("numero_nf");
                XmlNodeList elemCnpjPrestador = xmlDoc.GetElementsByTagName("cnpj_cpf_prestador");
                XmlNodeList elemImPrestador = xmlDoc.GetElementsByTagName("im_prestador");

                // Example: rps 42 with serie_rps A gives Protocolo 42.A. The emission date goes
                // through Convert.ToDateTime and keeps only its date part, with a fixed midnight
                // time.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + System.Convert.ToDateTime(elemDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</DataRecebimento><Protocolo>" + elemRps[0].InnerText + "." + elemSerieRps[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";

                // Gravar log das notas
                if (!Directory.Exists("lotes"))
                    Directory.CreateDirectory("lotes");


                // The file name is the lot's CpfCnpj, a dot and the issued note number, for
                // example the CNPJ digits followed by .157. The cancel path rebuilds the same name
                // from the note identification, so both sides must yield the same number text.
                string arquivo = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + elemNumeroNf[0].InnerText; // CNPJ + Numero da nota
                // The line order is fixed because it is read back by position: Cancela uses the
                // first two lines and the cancel method reads all six. An existing file with the
                // same name is overwritten.
                StreamWriter write = new StreamWriter("lotes\\" + arquivo);
                write.WriteLine(elemNumeroNf[0].InnerText); // NumeroNF
                write.WriteLine(elemSerieRps[0].InnerText); // SerieNF
                write.WriteLine(elemCnpjPrestador[0].InnerText); // cnpf prestador
                write.WriteLine(elemImPrestador[0].InnerText); // im_prestador
                write.WriteLine(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio); // cod_municipio
                // This stored date is later written as DataHora in the cancellation confirmation.
                write.WriteLine(System.Convert.ToDateTime(elemDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00");  //data nf
                write.Close();
            }
            catch (Exception e)
            {
                // The raw reply text goes inside Mensagem so the host sees what the service
                // returned.
                nfsecomum.Log.WriteLine("Erro: " + e.Message);
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + resp + "</Mensagem>"
                    + "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }

 
        }

        /// <summary>
        /// Synchronous sending is not offered. resposta gets the common not-implemented response
        /// and no request is made.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
			nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroEnviarLoteRpsSincrono " + VERSAO);
			resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRps");
		}

        /// <summary>
        /// Queries a lot by the protocol produced when sending. If the reply has a numero_nf,
        /// resposta becomes a lot response with Situacao 4 and one NFS-e. If the reply parses but
        /// has no numero_nf, resposta keeps the value the caller passed in. An unparseable reply,
        /// including the fixed text ConsultarLote returns on a WebException, fails LoadXml and
        /// yields Situacao 1 with E99.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
			nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroConsultarLoteRps " + VERSAO);

			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Login runs before the try, so a login failure throws out of this method.
            var login_sistema = this.LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            nfsecomum.Log.WriteLine("resposta login: " + login_sistema);

            var resp = this.ConsultarLote(url, login_sistema, envio);

			nfsecomum.Log.WriteLine("Resposta: " + resp);

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Unlike the send path, this reply is loaded as received, without removing
                // declarations or spaces.
                xmlDoc.LoadXml(resp);
                XmlNodeList elemNumeroNf = xmlDoc.GetElementsByTagName("numero_nf");
                XmlNodeList elemDataEmissao = xmlDoc.GetElementsByTagName("data_emissao");
                XmlNodeList elemCodigo = xmlDoc.GetElementsByTagName("codigo");
                XmlNodeList elemRps = xmlDoc.GetElementsByTagName("rps");
                XmlNodeList elemSerieRps = xmlDoc.GetElementsByTagName("serie_rps");

                // The presence of numero_nf decides success. codigo, rps and serie_rps are then
                // read at index 0, and a missing one throws into the catch.
                if ((elemNumeroNf != null) && (elemNumeroNf.Count > 0))
                {
                    // All three dates come from data_emissao with only the date part kept. Status
                    // is written as 0 here, while both NFS-e queries write 1.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>\n" +
                        "<CompNfse><Nfse><InfNfse><Numero>" + elemNumeroNf[0].InnerText +"</Numero><CodigoVerificacao>" + elemCodigo[0].InnerText + "</CodigoVerificacao><DataEmissao>" + System.Convert.ToDateTime(elemDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</DataEmissao>" +                        
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                        "<Rps><IdentificacaoRps><Numero>" + elemRps[0].InnerText + "</Numero><Serie>" + elemSerieRps[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + System.Convert.ToDateTime(elemDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</DataEmissao> " +
                        "<Status>0</Status></Rps>" +
                        "<Competencia>" + System.Convert.ToDateTime(elemDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Erro: " + e.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>1</Situacao>" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + resp + "</Mensagem>" +
                    "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

        }

        /// <summary>
        /// Looks up one NFS-e by RPS number and series through the same pegaxml endpoint as the lot
        /// query. A reply containing "erro" in any letter case, which includes every error text
        /// ConsultarRps builds, is returned as E99 with the reply in both Mensagem and Correcao.
        /// Otherwise data_emissao must be exactly dd/MM/yyyy, because FormatDateTime uses
        /// ParseExact; any other form throws and the catch reports the exception message.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroConsultarNfseRps " + VERSAO);

			ServicePointManager.Expect100Continue = false;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Login happens before the try, so its exceptions are not turned into an E99 response.
            var login_sistema = this.LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            nfsecomum.Log.WriteLine("resposta login: " + login_sistema);

            string numero = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            string serie = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;


            try
            {
                var resp = this.ConsultarRps(url, login_sistema, numero, serie);
                nfsecomum.Log.WriteLine("resposta \n " + resp);

                // Case-insensitive substring test over the whole reply body.
                if (resp.ToLower().Contains("erro"))
                {
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + resp + "</Mensagem><Correcao>" + resp + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    return;

                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(resp);
                // The "*" namespace argument matches these local names in any namespace, so a
                // default namespace on the reply does not hide them.
                XmlNodeList elemNumeroNf = xmlDoc.GetElementsByTagName("numero_nf", "*");
                XmlNodeList elemCodigo = xmlDoc.GetElementsByTagName("codigo", "*");
                XmlNodeList elemDataEmissao = xmlDoc.GetElementsByTagName("data_emissao", "*");
                XmlNodeList elemRps = xmlDoc.GetElementsByTagName("rps", "*");
                XmlNodeList elemSerieRps = xmlDoc.GetElementsByTagName("serie_rps", "*");

                // Text in dd/MM/yyyy form becomes yyyy-MM-ddT00:00:00. The same value fills the
                // NFS-e, RPS and Competencia dates.
                string dataEmissao = FormatDateTime(elemDataEmissao[0].InnerText, "dd/MM/yyyy");

                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" +
                    elemNumeroNf[0].InnerText + "</Numero><CodigoVerificacao>" + elemCodigo[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataEmissao + "</DataEmissao>" +
                    "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + elemRps[0].InnerText + "</Numero><Serie>" + elemSerieRps[0].InnerText + "</Serie>" +
                    "<Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao + "</DataEmissao>" + 
                    "<Status>1</Status></Rps><Competencia>" + dataEmissao + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
            }
            catch (Exception e)
            {
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + e.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries by NFS-e number, using only NumeroNfseInicial of the range. The series comes
        /// from the configurator entry SerieNFSE for the prestador document, in upper case. Parsing
        /// and the error branch follow the RPS query, but the success response starts with an XML
        /// declaration and wraps the note in ListaNfse. The catch puts fixed text in Mensagem and
        /// the exception message in Correcao.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroConsultarNfse " + VERSAO);

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The configurator lookup and the login both run outside the try, so their exceptions
            // leave the method.
            var serieNota = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "SerieNFSE").ToUpper();
            var login_sistema = this.LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            nfsecomum.Log.WriteLine("resposta login: " + login_sistema);

            // The number is passed as received; ConsultarNota shortens it with FormataNumero
            // before building the path.
            string numero = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

            try
            {
                // Errors come back from ConsultarNota as text rather than exceptions, and the
                // "erro" test below routes them.
                var resp = this.ConsultarNota(url, login_sistema, numero, serieNota);
                nfsecomum.Log.WriteLine("resposta \n " + resp);

                if (resp.ToLower().Contains("erro"))
                {
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + resp + "</Mensagem><Correcao>" + resp + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                    return;
                }                    

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(resp);
                XmlNodeList elemNumeroNf = xmlDoc.GetElementsByTagName("numero_nf", "*");
                XmlNodeList elemCodigo = xmlDoc.GetElementsByTagName("codigo", "*");
                XmlNodeList elemDataEmissao = xmlDoc.GetElementsByTagName("data_emissao", "*");
                XmlNodeList elemRps = xmlDoc.GetElementsByTagName("rps", "*");
                XmlNodeList elemSerieRps = xmlDoc.GetElementsByTagName("serie_rps", "*");

                string dataEmissao = FormatDateTime(elemDataEmissao[0].InnerText, "dd/MM/yyyy");

                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse>" +
                    "<InfNfse><Numero>" + elemNumeroNf[0].InnerText + "</Numero><CodigoVerificacao>" + elemCodigo[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataEmissao + "</DataEmissao>" + 
                    "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + elemRps[0].InnerText + 
                    "</Numero><Serie>" + elemSerieRps[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao + "</DataEmissao><Status>1</Status></Rps><Competencia>" + 
                    dataEmissao + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
            }
            catch (Exception e)
            {
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_issintegra</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

        }

        /// <summary>
        /// Cancels in two steps. Cancela sends the request, then the lotes file written at send
        /// time is read again to fill the confirmation. The file is needed even when the service
        /// reports success; if it cannot be read, the catch returns E99 with the file exception
        /// message. Success is decided only by the reply containing "sucesso" in any letter case.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_sigiss_valinhos BeltaroCancelarNfse " + VERSAO);

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var login_sistema = this.LoginSistema(envio.Credenciais.Usuario, envio.Credenciais.Senha, url);
            nfsecomum.Log.WriteLine("resposta login: " + login_sistema);

            var resp = this.Cancela(url, login_sistema, envio);

            nfsecomum.Log.WriteLine("Resposta: " + resp);

            try
            {                  
                string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                // Uses the same name rule as Cancela. Example: 000123 has six characters, so
                // FormataNumero keeps it unchanged and TrimStart gives 123, matching a file
                // written for note 123.
                string nota = FormataNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

                string arquivo = cnpj + "." + nota.TrimStart('0');

                StreamReader ler = new StreamReader("lotes\\" + arquivo);
                // Lines are read in the order the send method wrote them. ser_nf is read only to
                // move past the second line, and the sixth line, the stored emission date, becomes
                // DataHora.
                string num_nf = ler.ReadLine();
                string ser_nf = ler.ReadLine();
                string cnpj_p = ler.ReadLine();
                string im_p = ler.ReadLine();
                string cod_mun = ler.ReadLine();
                string data_can = ler.ReadLine();
                ler.Close();

                if (resp.ToLower().Contains("sucesso"))
                {
                    // CodigoCancelamento is fixed at 2, and the prestador document from the file
                    // is always written inside a Cnpj element.
                    resposta = "<?xml version=\"1.0\" ?>"+
                               "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao>" +
                            "<Pedido><InfPedidoCancelamento>" +
                            "<IdentificacaoNfse><Numero>" + num_nf + "</Numero><CpfCnpj><Cnpj>" + cnpj_p + "</Cnpj></CpfCnpj>" +
                            "<InscricaoMunicipal>" + im_p + "</InscricaoMunicipal><CodigoMunicipio>" + cod_mun + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                            "<DataHora>" + data_can + "</DataHora></Confirmacao>" +
                            "</NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {

                    // Any reply without "sucesso", including the error text Cancela returns, is
                    // passed through in Mensagem.
                    resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + resp + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception e)
            {
                resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + e.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }

        /// <summary>
        /// Maps the first RPS of the lot and the first RPS complement onto the service's
        /// notafiscal; any other RPS in ListaRps is ignored. Amounts and rates are written with
        /// decimal.ToString. Every tax base is ValorServicos, not the value left after deductions.
        /// </summary>
        private nfse_sigiss_valinhos.notafiscal ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_sigiss_valinhos.notafiscal origem = new nfse_sigiss_valinhos.notafiscal();

            nfsetipos.tcInfDeclaracaoPrestacaoServico infor = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            decimal vlrBase = infor.Servico.Valores.ValorServicos;

            origem.cnpj_cpf_prestador = infor.Prestador.CpfCnpj.Item;
            // A tomador state code of EX marks a foreign tomador and gives 1; any other value
            // gives 0.
            origem.exterior_dest = infor.Tomador.Endereco.Uf != "EX" ? "0" : "1";
            origem.cnpj_cpf_destinatario = infor.Tomador.IdentificacaoTomador.CpfCnpj.Item;
            // Document length decides the person type: 14 characters gives J, any other length
            // gives F.
            origem.pessoa_destinatario = infor.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 14 ? "J" : "F";
            // The first complement is used without matching it to the RPS number, unlike the
            // codigoNBS and country lookups below, which match by number, series and type.
            origem.ie_destinatario = envio.ComplementoRps[0].InscricaoEstadualTomador;

            if (infor.Tomador.IdentificacaoTomador.InscricaoMunicipal != null)
            {
                // The municipal registration is padded or cut to 9 characters by num. A null
                // registration becomes an empty string, so the element is still written.
                origem.im_destinatario = num(infor.Tomador.IdentificacaoTomador.InscricaoMunicipal, 9);                
            }
            else
            {
                origem.im_destinatario = "";
            }

            string codigonbs = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "codigoNBS", infor.Rps.IdentificacaoRps.Numero, infor.Rps.IdentificacaoRps.Serie, infor.Rps.IdentificacaoRps.Tipo);
            // Stays 0 when the complement lookup returns null or an empty string.
            origem.codigo_nbs = "0";
            if (!string.IsNullOrEmpty(codigonbs))
            {
                origem.codigo_nbs = codigonbs;
            }


            origem.uf_local_prest = envio.ComplementoLote.DadosPrestador.Endereco.Uf;
            // The place of service is taken from the prestador's state and municipality name, not
            // from the service data.
            origem.cidade_local_prest = envio.ComplementoLote.NomeMunicipioPrestador;
            
            origem.razao_social_destinatario = infor.Tomador.RazaoSocial;
            origem.endereco_destinatario = infor.Tomador.Endereco.Endereco;
            origem.numero_ende_destinatario = infor.Tomador.Endereco.Numero;
            if (infor.Tomador.Endereco.Complemento != null)
            {
                origem.complemento_ende_destinatario = infor.Tomador.Endereco.Complemento;
            }
            else
            {
                origem.complemento_ende_destinatario = "";
            }

            origem.bairro_destinatario = infor.Tomador.Endereco.Bairro;
            origem.cep_destinatario = infor.Tomador.Endereco.Cep;
            origem.cidade_destinatario = envio.ComplementoRps[0].NomeMunicipioTomador;
            origem.uf_destinatario = infor.Tomador.Endereco.Uf;


            string nomePaisTomador = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "NomePaisTomador", envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
            // Country code 1058 is written as Brasil. Any other code uses the NomePaisTomador
            // complement, which may be null or empty.
            origem.pais_destinatario = infor.Tomador.Endereco.CodigoPais == 1058 ? "Brasil" : nomePaisTomador;

            origem.fone_destinatario = infor.Tomador.Contato.Telefone;
            origem.email_destinatario = infor.Tomador.Contato.Email;
            origem.valor_nf = infor.Servico.Valores.ValorServicos.ToString();
            origem.deducao = infor.Servico.Valores.ValorDeducoes.ToString();
            // Example: services of 1000.00 and deductions of 200.00 give valor_servico 800.00,
            // while valor_nf stays 1000.00.
            origem.valor_servico = (infor.Servico.Valores.ValorServicos - infor.Servico.Valores.ValorDeducoes).ToString();
            origem.data_emissao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy");
            origem.forma_de_pagamento = " ";
            origem.descricao = infor.Servico.Discriminacao;

            origem.id_codigo_servico = infor.Servico.ItemListaServico;
            origem.cancelada = "N";

            // The withholding code combines IssRetido with whether the service municipality equals
            // the prestador's. Retained and same gives S, retained and different gives F, not
            // retained and same gives N, not retained and different gives D.
            if (infor.Servico.IssRetido == 1)
            {
                if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == infor.Servico.CodigoMunicipio)
                {
                    origem.iss_retido = "S";
                }
                else
                {
                    origem.iss_retido = "F";
                }
            }
            else
            {
                if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == infor.Servico.CodigoMunicipio)
                {
                    origem.iss_retido = "N";
                }
                else
                {
                    origem.iss_retido = "D";
                }
            }

            // Rates are derived from the amounts rather than read from the input. Example: ISS of
            // 50.00 on a 1000.00 base gives 5.00.
            origem.aliq_iss = calculaAliquota(vlrBase, infor.Servico.Valores.ValorIss).ToString();
            origem.valor_iss = infor.Servico.Valores.ValorIss.ToString();

            origem.bc_pis = vlrBase.ToString();
            origem.aliq_pis = calculaAliquota(vlrBase, infor.Servico.Valores.ValorPis).ToString();
            origem.valor_pis = infor.Servico.Valores.ValorPis.ToString();

            origem.bc_cofins = vlrBase.ToString();
            origem.aliq_cofins = calculaAliquota(vlrBase, infor.Servico.Valores.ValorCofins).ToString();
            origem.valor_cofins = infor.Servico.Valores.ValorCofins.ToString();

            origem.bc_csll = vlrBase.ToString();
            origem.aliq_csll = calculaAliquota(vlrBase, infor.Servico.Valores.ValorCsll).ToString();
            origem.valor_csll = infor.Servico.Valores.ValorCsll.ToString();

            origem.bc_irrf = vlrBase.ToString();
            origem.aliq_irrf = calculaAliquota(vlrBase, infor.Servico.Valores.ValorIr).ToString();
            origem.valor_irrf = infor.Servico.Valores.ValorIr.ToString();

            origem.bc_inss = vlrBase.ToString();
            origem.aliq_inss = calculaAliquota(vlrBase, infor.Servico.Valores.ValorInss).ToString();
            origem.valor_inss = infor.Servico.Valores.ValorInss.ToString();

            // Fixed identifier sent as the generating system.
            origem.sistema_gerador = "Beltaro Integrador";

            // These RPS number and series values come back in the reply as rps and serie_rps, and
            // the send method builds the protocol from them.
            origem.serie_rps = infor.Rps.IdentificacaoRps.Serie;
            origem.rps = infor.Rps.IdentificacaoRps.Numero;
            
            return origem;
        }

        /// <summary>
        /// Posts login and senha as JSON to /rest/login and returns the raw response body, which
        /// callers use unchanged as the AUTHORIZATION header. There is no try here, so an HTTP
        /// error status or a network failure throws to the caller. The logged copy of the JSON
        /// masks the password.
        /// </summary>
        public string LoginSistema(string cnpj_cliente, string senha, string url)
        {
            string result = "";

            string json = "{ \"login\": \"" + cnpj_cliente + "\"," +
            "\"senha\":\"" + senha + "\"}";

            nfsecomum.Log.WriteLine("Json: { \"login\": \"" + cnpj_cliente + "\",\"senha\":\"***\"}");


            url = url + "/rest/login";
            nfsecomum.Log.WriteLine("Url Login: " + url);

            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";

            Stream stream = request.GetRequestStream();

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(json);
                streamWriter.Flush();
            }

            using (var httpResponse = request.GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            stream.Close();

            return result;
        }

        /// <summary>
        /// Posts the XML to /rest/nfes with the login token. Once the body is written, it returns a
        /// string instead of throwing: the body on status 200, the status description on any other
        /// success status, the error body when a WebException carries a response, or an exception
        /// message otherwise. The body is written before the try, so failures while connecting or
        /// writing propagate to the caller.
        /// </summary>
        private string Transmite(string url, string xml, string login_sistema, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            var result = "";

            url = url + "/rest/nfes";
            nfsecomum.Log.WriteLine("Url nfes: " + url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", login_sistema);

            request.Method = "POST";
            request.ContentType = "application/xml";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(xml);
                streamWriter.Flush();
            }

            try
            {
                var httpResponse = (HttpWebResponse)request.GetResponse();

                // Only 200 reads the body; any other non-error status returns just the description
                // line.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        result = streamReader.ReadToEnd();
                        return result;
                    }
                }

                return httpResponse.StatusDescription;
            }
            catch (WebException e)
            {
                // This message goes to the console, not to the plugin log.
                Console.WriteLine("\r\nWebException Raised. The following error occurred : {0}", e.Status);

                if (e.Response != null)
                {
                    using (var streamReader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        result = streamReader.ReadToEnd();
                    }
                }
                else
                {
                    result = e.Message;
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Splits the protocol built at send time on ".": the first part is the RPS number and the
        /// second is the RPS series. Example: 42.A requests pegaxml/42/serierps/A. A protocol
        /// without a dot makes protocolos[1] throw, and no try here catches it. On a WebException
        /// the fixed text Nota não encontrada is returned, and the caller then fails to load it as
        /// XML.
        /// </summary>
        private string ConsultarLote(string url, string login_sistema, nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            string[] protocolos = orig.ConsultarLoteRpsEnvio.Protocolo.Split('.');

            string result = "";

            url = url + "/rest/nfes/pegaxml/" + protocolos[0] + "/serierps/" + protocolos[1];
            nfsecomum.Log.WriteLine("Url consulta: " + url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", login_sistema);

            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";

            try
            {
                var response = request.GetResponse();
                var sr = new StreamReader(response.GetResponseStream());
                result = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException e)
            {
                nfsecomum.Log.WriteLine("Erro: " + e.Message);
                result = "Nota não encontrada";
            }

            return result;

        }

        /// <summary>
        /// Fetches the note XML by NFS-e number and series, passing the number through
        /// FormataNumero first. Errors come back as text beginning "Erro ao efetuar consulta:",
        /// "WebException Erro:" or "Exception Erro:". Each contains "erro", so the caller's check
        /// routes them to E99.
        /// </summary>
        private string ConsultarNota(string url, string token, string numeroNfse, string serieNfse)
        {
            numeroNfse = FormataNumero(numeroNfse);
            string res = "";

            url = url + "/rest/nfes/pegaxmlpelonumeronf/" + numeroNfse + "/serienf/" + serieNfse;
            nfsecomum.Log.WriteLine("Url consulta: " + url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", token);

            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";

            try
            {
                var response = request.GetResponse();
                var sr = new StreamReader(response.GetResponseStream());
                res = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException e)
            {
                string aux;
                if (e.Response != null)
                {
                    using (Stream data = e.Response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        aux = "Erro ao efetuar consulta: " + text;
                    }
                }
                else
                {
                    aux = "WebException Erro: " + e.Message;
                }
                res = aux;
                nfsecomum.Log.WriteLine(aux);
            }
            catch (Exception e)
            {
                var aux = "Exception Erro: " + e.Message;
                nfsecomum.Log.WriteLine(aux);
                res = aux;
            }


            return res;
        }

        /// <summary>
        /// Follows the same flow as ConsultarNota, but by RPS number and series through the pegaxml
        /// endpoint. Number and series are used as given, without FormataNumero.
        /// </summary>
        private string ConsultarRps(string url, string token, string numeroRps, string serieRps)
        {
           string res = "";

            url = url + "/rest/nfes/pegaxml/" + numeroRps + "/serierps/" + serieRps;
            nfsecomum.Log.WriteLine("Url consulta: " + url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("AUTHORIZATION", token);

            request.Method = "GET";
            request.ContentType = "text/xml; charset=utf-8";

            try
            {
                var response = request.GetResponse();
                var sr = new StreamReader(response.GetResponseStream());
                res = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException e)
            {
                string aux;
                if (e.Response != null)
                {
                    using (Stream data = e.Response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        aux = "Erro ao efetuar consulta: " + text;
                    }
                }
                else
                {
                    aux = "WebException Erro: " + e.Message;
                }
                res = aux;
                nfsecomum.Log.WriteLine(aux);
            }
            catch (Exception e)
            {
                var aux = "Exception Erro: " + e.Message;
                nfsecomum.Log.WriteLine(aux);
                res = aux;
            }


            return res;
        }

        /// <summary>
        /// Builds the cancel request from the lotes file. The first line gives the NFS-e number.
        /// The series is the configurator value SerieNFSE when it is non-empty, otherwise the
        /// file's second line. A missing file raises an IO exception, which the general catch turns
        /// into "Exception Erro:" text, so no request is made.
        /// </summary>
        private string Cancela(string url, string login_sistema, nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            string serieNota = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "SerieNFSE").ToUpper();

            string result = "";

            string cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string nota = FormataNumero(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            string arquivo = cnpj + "." + nota.TrimStart('0');

            try
            {
                StreamReader ler = new StreamReader("lotes\\" + arquivo);
                string num_nf = ler.ReadLine();
                // When the configurator series is used, the second line is never read; the reader
                // is closed right after.
                string ser_nf = !string.IsNullOrEmpty(serieNota) ? serieNota : ler.ReadLine();
                ler.Close();

                // The motivo segment is the same fixed text for every cancellation.
                url = url + "/rest/nfes/cancela/" + num_nf + "/serie/" + ser_nf + "/motivo/Erro na emissao";
                nfsecomum.Log.WriteLine("Url Cancelamento: " + url);

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("AUTHORIZATION", login_sistema);

                request.Method = "GET";
                request.ContentType = "text/xml; charset=utf-8";

                var response = request.GetResponse();
                var sr = new StreamReader(response.GetResponseStream());
                result = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException e)
            {
                string aux;
                if (e.Response != null)
                {
                    using (Stream data = e.Response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        string text = reader.ReadToEnd();
                        aux = "Erro ao efetuar cancelamento: " + text;
                    }
                }
                else
                {
                    aux = "WebException Erro: " + e.Message;
                }
                result = aux;
                nfsecomum.Log.WriteLine(aux);
            }
            catch (Exception e)
            {
                var aux = "Exception Erro: " + e.Message;
                nfsecomum.Log.WriteLine(aux);
                result = aux;
            }


            return result;
        }

        /// <summary>
        /// Parses exactly inputFormat with the invariant culture and returns the value as
        /// yyyy-MM-ddTHH:mm:ss with no zone. An input format without a time part yields T00:00:00.
        /// Text that does not match the format throws FormatException.
        /// </summary>
        public static string FormatDateTime(string originalString, string inputFormat)
        {
            DateTime formattedDateTime = DateTime.ParseExact(originalString, inputFormat, System.Globalization.CultureInfo.InvariantCulture);
            string outputString = formattedDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return outputString;
        }
               
		/// <summary>
		/// Normalizes a value to exactly tam characters: trims it, cuts it on the right when
		/// longer, and pads it with leading zeros when shorter. Example with tam 9: " 1234 "
		/// becomes 000001234 and 1234567890 becomes 123456789. Null is returned as null.
		/// </summary>
		private string num(string entrada, int tam) 
		{	
			if(entrada==null)  return null;
				
			entrada=entrada.Trim();   // apara os espaços

		    if (entrada.Length > tam) return entrada.Substring(0, tam); // corta na direita
	
            return entrada.PadLeft(tam, '0');  // completa a esquerda com 0
			
		}

        /// <summary>
        /// Returns vlrImposto as a percentage of vlrBase, rounded to two places by formatting with
        /// N2 and converting the text back. A tax of zero or less gives 0 without dividing.
        /// Example: 15.00 over 1000.00 is 1.5, formatted as 1.50, so the result is 1.50.
        /// </summary>
        public static decimal calculaAliquota(decimal vlrBase, decimal vlrImposto)
        {
            decimal Aliq = 0.00M;

            if (vlrImposto > 0)
            {
                Aliq = System.Convert.ToDecimal((vlrImposto * 100 / vlrBase).ToString("N2"));
            }

            return Aliq;
        }


        /// <summary>
        /// Numbers of up to 9 characters pass unchanged. Longer numbers lose their first 4
        /// characters and then any leading zeros. Example: 123400000057 has 12 characters,
        /// Substring(4) gives 00000057, and the result is 57.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            return psnumero.Length <= 9 ? psnumero : psnumero.Substring(4).TrimStart('0');
        }

    }
    
}
