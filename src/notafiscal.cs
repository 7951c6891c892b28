/*
 * Defines one SIGISS invoice as a flat set of public string fields: provider, recipient and
 * address, service, totals, tax base, rate and amount for each tax, and the RPS series and number.
 * Nothing here formats or checks values, so whatever fills the fields decides their text.
 */
namespace nfse_sigiss_valinhos
{
    // A nota fiscal do SIGISS, serializada pelo XmlSerializer e enviada por POST a /rest/nfes
    public class notafiscal
    {
        /// <summary>
        /// These fields carry no XML attributes, so XmlSerializer uses each field name as its
        /// element name, and renaming a field changes the XML produced.
        /// </summary>
        public string cnpj_cpf_prestador;
        public string exterior_dest;
        public string cnpj_cpf_destinatario;
        public string pessoa_destinatario;
        public string ie_destinatario;
        public string im_destinatario;
        public string codigo_nbs;
        public string uf_local_prest;
        public string cidade_local_prest;
        public string razao_social_destinatario;
        public string endereco_destinatario;
        public string numero_ende_destinatario;
        public string complemento_ende_destinatario;
        public string bairro_destinatario;
        public string cep_destinatario;
        public string cidade_destinatario;
        public string uf_destinatario;
        public string pais_destinatario;
        public string fone_destinatario;
        public string email_destinatario;
        /// <summary>
        /// Amounts are strings, so the decimal separator and precision are whatever the caller
        /// writes.
        /// </summary>
        public string valor_nf;
        public string deducao;
        public string valor_servico;
        /// <summary>
        /// No date format is imposed here; the caller supplies the text.
        /// </summary>
        public string data_emissao;
        public string forma_de_pagamento;
        public string descricao;
        public string id_codigo_servico;
        public string cancelada;
        public string iss_retido;
        public string aliq_iss;
        public string valor_iss;
        public string bc_pis;
        public string aliq_pis;
        public string valor_pis;
        public string bc_cofins;
        public string aliq_cofins;
        public string valor_cofins;
        public string bc_csll;
        public string aliq_csll;
        public string valor_csll;
        public string bc_irrf;
        public string aliq_irrf;
        public string valor_irrf;
        public string bc_inss;
        public string aliq_inss;
        public string valor_inss;
        public string sistema_gerador;
        public string serie_rps;
        public string rps;
    }
}
