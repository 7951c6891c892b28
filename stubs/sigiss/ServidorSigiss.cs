// Stand-in for the SIGISS web service of Valinhos, whose REST API cannot be had here: a small working
// replacement on HttpListener, loopback only, keeping the issued notes in memory. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace sigiss
{
    /// <summary>
    /// Serves an in-memory REST API on loopback: the constructor loads prestadores from
    /// prestadores.txt (semicolon fields, blank and # lines skipped), and Start runs one background
    /// thread that handles requests one after another through Atende, which turns a Recusa into its
    /// status and any other exception into 400. POST rest/login takes JSON login and senha and
    /// returns a new token that rest/nfes calls must send in the Authorization header. POST
    /// rest/nfes checks a notafiscal, refuses a repeated RPS and series, adds the next note number,
    /// the series, a code from the first four SHA-1 bytes and the inscrição, and keeps the element
    /// in Notas. GET routes fetch a note by RPS or note number, or cancel it; lookups ignore
    /// leading zeros in the first field.
    /// </summary>
    public class Prestador
    {
        public string Cnpj, Senha, Im;
        public int UltimaNota;
    }

    public class Recusa : Exception
    {
        public readonly int Status;
        public Recusa(int status, string mensagem) : base("Erro: " + mensagem) { Status = status; }
    }

    public class ServidorSigiss
    {
        private const string DECLARACAO = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>";
        private static readonly CultureInfo ptBR = new CultureInfo("pt-BR");
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Prestador> prestadores;
        private readonly Dictionary<string, Prestador> tokens = new Dictionary<string, Prestador>();
        public readonly List<XmlElement> Notas = new List<XmlElement>();

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: sigiss.exe <port>");
                return;
            }
            new ServidorSigiss(int.Parse(args[0])).Start();
            Console.WriteLine("SIGISS stand-in listening at http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        // Prestadores de prestadores.txt, ao lado do programa: cnpj;senha;inscricao_municipal
        public ServidorSigiss(int porta)
        {
            prestadores = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.txt"))
                .Where(l => l.Trim() != "" && !l.StartsWith("#")).Select(l => l.Split(';'))
                .ToDictionary(c => c[0], c => new Prestador { Cnpj = c[0], Senha = c[1], Im = c[2] });
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = listener.GetContext(); }
                    catch (Exception) { return; }
                    Atende(contexto);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Atende(HttpListenerContext contexto)
        {
            string texto;
            int status = 200;
            try { texto = Responde(contexto.Request); }
            catch (Recusa e) { status = e.Status; texto = e.Message; }
            catch (Exception e) { status = 400; texto = "Erro: " + e.Message; }
            var bytes = Encoding.UTF8.GetBytes(texto);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = (texto.StartsWith("<") ? "application/xml" : "text/plain") + "; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Responde(HttpListenerRequest pedido)
        {
            var partes = pedido.RawUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string corpo = new StreamReader(pedido.InputStream, Encoding.UTF8).ReadToEnd();
            bool post = pedido.HttpMethod == "POST";
            if (partes.Length < 2 || partes[0] != "rest" || (post && partes.Length > 2))
                throw new Recusa(404, "caminho desconhecido " + pedido.RawUrl);
            if (post && partes[1] == "login")
                return Login(corpo);
            if (partes[1] != "nfes")
                throw new Recusa(404, "caminho desconhecido " + pedido.RawUrl);
            Prestador prestador;
            if (!tokens.TryGetValue(pedido.Headers["AUTHORIZATION"] ?? "", out prestador))
                throw new Recusa(401, "token de acesso inválido, faça o login");
            if (post)
                return Emite(prestador, corpo);
            if (partes.Length == 6 && partes[2] == "pegaxml" && partes[4] == "serierps")
                return DECLARACAO + Busca(prestador, "rps", partes[3], "serie_rps", partes[5]).OuterXml;
            if (partes.Length == 6 && partes[2] == "pegaxmlpelonumeronf" && partes[4] == "serienf")
                return DECLARACAO + Busca(prestador, "numero_nf", partes[3], "serie", partes[5]).OuterXml;
            if (partes.Length == 8 && partes[2] == "cancela" && partes[4] == "serie" && partes[6] == "motivo")
                return Cancela(Busca(prestador, "numero_nf", partes[3], "serie", partes[5]), partes[7]);
            throw new Recusa(404, "caminho desconhecido " + pedido.RawUrl);
        }

        private string Login(string corpo)
        {
            var json = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(corpo), XmlDictionaryReaderQuotas.Max));
            Prestador prestador;
            if (!prestadores.TryGetValue((string)json.Element("login") ?? "", out prestador) || prestador.Senha != (string)json.Element("senha"))
                throw new Recusa(401, "login ou senha inválidos");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = prestador;
            return token;
        }

        private string Emite(Prestador prestador, string corpo)
        {
            var documento = new XmlDocument();
            documento.LoadXml(corpo);
            var nota = documento.DocumentElement;
            Func<string, string> valor = nome => nota[nome]?.InnerText.Trim() ?? "";
            if (nota.Name != "notafiscal")
                throw new Recusa(400, "esperada uma notafiscal");
            if (valor("cnpj_cpf_prestador") != prestador.Cnpj)
                throw new Recusa(400, "prestador " + valor("cnpj_cpf_prestador") + " não é o do login");
            foreach (var campo in new[] { "cnpj_cpf_destinatario", "razao_social_destinatario", "descricao", "id_codigo_servico", "rps", "serie_rps" })
                if (valor(campo) == "")
                    throw new Recusa(400, "campo " + campo + " não informado");
            decimal valorNota;
            DateTime data;
            if (!decimal.TryParse(valor("valor_nf"), NumberStyles.Number, ptBR, out valorNota) || valorNota <= 0)
                throw new Recusa(400, "valor_nf inválido: " + valor("valor_nf"));
            if (!DateTime.TryParseExact(valor("data_emissao"), "dd/MM/yyyy", ptBR, DateTimeStyles.None, out data))
                throw new Recusa(400, "data_emissao inválida: " + valor("data_emissao"));
            if (Acha(prestador, "rps", valor("rps"), "serie_rps", valor("serie_rps")) != null)
                throw new Recusa(400, "RPS " + valor("rps") + " série " + valor("serie_rps") + " já emitido");

            Define(nota, "numero_nf", (++prestador.UltimaNota).ToString());
            Define(nota, "serie", valor("serie_rps"));
            using (var sha = SHA1.Create())
                Define(nota, "codigo", BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(nota.OuterXml)), 0, 4).Replace("-", ""));
            Define(nota, "im_prestador", prestador.Im);
            Notas.Add(nota);
            return DECLARACAO + nota.OuterXml;
        }

        private string Cancela(XmlElement nota, string motivo)
        {
            if (nota["cancelada"]?.InnerText == "S")
                throw new Recusa(400, "nota " + nota["numero_nf"].InnerText + " já cancelada");
            Define(nota, "cancelada", "S");
            Define(nota, "data_canc", DateTime.Today.ToString("dd/MM/yyyy", ptBR));
            Define(nota, "motivo_canc", motivo);
            return "Nota " + nota["numero_nf"].InnerText + " cancelada com sucesso";
        }

        private XmlElement Acha(Prestador prestador, string campo1, string valor1, string campo2, string valor2)
        {
            return Notas.FirstOrDefault(n => n["cnpj_cpf_prestador"].InnerText == prestador.Cnpj
                && n[campo1].InnerText.TrimStart('0') == valor1.TrimStart('0') && n[campo2].InnerText == valor2);
        }

        private XmlElement Busca(Prestador prestador, string campo1, string valor1, string campo2, string valor2)
        {
            return Acha(prestador, campo1, valor1, campo2, valor2) ?? throw new Recusa(404, "nota não encontrada: " + campo1 + " " + valor1 + ", " + campo2 + " " + valor2);
        }

        private static void Define(XmlElement nota, string nome, string valor)
        {
            (nota[nome] ?? (XmlElement)nota.AppendChild(nota.OwnerDocument.CreateElement(nome))).InnerText = valor;
        }
    }
}
