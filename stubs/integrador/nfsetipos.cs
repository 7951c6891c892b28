// Stand-in for the Beltaro Integrador's own library nfsetipos (the host that loads the plug-in, not to be had here):
// the ABRASF requests the host hands the plug-in, with only the members that plugin_sigiss_valinhos reads.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Plain classes with public fields for the requests the host hands a plug-in: each
    /// Beltaro…Envio class adds Credenciais to one ABRASF request, and the lote request also
    /// carries a lot complement and per-RPS complements holding named Campo values. The tests fill
    /// them from example XML with XmlSerializer, where ListaRps items are read as Rps elements and
    /// a Campo keeps its name in an attribute and its value as element text.
    /// </summary>
    public class Credenciais { public string Usuario; public string Senha; }

    public class tcCpfCnpj { public string Item; }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public int CodigoPais;
        public string Cep;
    }

    public class tcContato { public string Telefone; public string Email; }

    public class tcIdentificacaoRps { public string Numero; public string Serie; public sbyte Tipo; }

    public class tcInfRps { public tcIdentificacaoRps IdentificacaoRps; public DateTime DataEmissao; }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal ValorIss;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcIdentificacaoPrestador { public tcCpfCnpj CpfCnpj; }

    public class tcIdentificacaoTomador { public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    public class tcDeclaracaoPrestacaoServico { public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico; }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio { public tcLoteRps LoteRps; }

    public class DadosPrestador { public tcEndereco Endereco; }

    public class ComplementoLote { public DadosPrestador DadosPrestador; public string NomeMunicipioPrestador; }

    public class Campo { [XmlAttribute] public string Nome; [XmlText] public string Valor; }

    // Complemento do integrador para o RPS identificado, com campos nomeados
    public class ComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
        public Campo[] Campos;
    }

    public class ConsultarLoteRpsEnvio { public string Protocolo; }

    public class ConsultarNfseRpsEnvio { public tcIdentificacaoRps IdentificacaoRps; }

    public class Faixa { public string NumeroNfseInicial; }

    public class ConsultarNfseFaixaEnvio { public tcIdentificacaoPrestador Prestador; public Faixa Faixa; }

    public class tcIdentificacaoNfse { public string Numero; public tcCpfCnpj CpfCnpj; }

    public class tcInfPedidoCancelamento { public tcIdentificacaoNfse IdentificacaoNfse; }

    public class tcPedidoCancelamento { public tcInfPedidoCancelamento InfPedidoCancelamento; }

    public class CancelarNfseEnvio { public tcPedidoCancelamento Pedido; }

    public class BeltaroEnvio { public Credenciais Credenciais; }

    public class BeltaroEnviarLoteRpsEnvio : BeltaroEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        public ComplementoRps[] ComplementoRps;
    }

    public class BeltaroConsultarLoteRpsEnvio : BeltaroEnvio { public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio; }

    public class BeltaroConsultarNfseRpsEnvio : BeltaroEnvio { public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio; }

    public class BeltaroConsultarNfseEnvio : BeltaroEnvio { public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio; }

    public class BeltaroCancelarNfseEnvio : BeltaroEnvio { public CancelarNfseEnvio CancelarNfseEnvio; }
}
