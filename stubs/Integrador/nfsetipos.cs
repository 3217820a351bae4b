// Substituto (stand-in) da biblioteca nfsetipos do integrador de NFS-e: os pedidos Beltaro*Envio que o integrador
// lê dos seus arquivos XML (XmlSerializer) e os tipos ABRASF 2.0 sob eles, só com os membros que o plug-in lê.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        public ComplementoRps[] ComplementoRps;
    }

    public class ComplementoLote
    {
        public string NomeMunicipioPrestador;
        public tcDadosPrestador DadosPrestador;
    }

    public class ComplementoRps
    {
        public string InscricaoEstadualTomador;
        public string NomeMunicipioTomador;
    }

    public class BeltaroConsultarLoteRpsEnvio { public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio; }
    public class BeltaroConsultarNfseRpsEnvio { public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio; }
    public class BeltaroConsultarNfseEnvio { public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio; }
    public class BeltaroCancelarNfseEnvio { public CancelarNfseEnvio CancelarNfseEnvio; }

    public class EnviarLoteRpsEnvio { public tcLoteRps LoteRps; }

    public class tcLoteRps
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico { public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico; }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public int OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public string ItemListaServico;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos, ValorPis, ValorCofins, ValorInss, ValorIr, ValorCsll, ValorIss, Aliquota, DescontoIncondicionado, DescontoCondicionado;
    }

    public class tcDadosPrestador { public tcEndereco Endereco; }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador { public tcCpfCnpj CpfCnpj; }

    public class tcEndereco
    {
        public string Endereco, Numero, Complemento, Bairro;
        public int CodigoMunicipio;
        public string Uf, Cep;
    }

    public class tcContato { public string Telefone, Email; }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcIdentificacaoPrestador { public tcCpfCnpj CpfCnpj; }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    public class ConsultarNfseFaixaEnvioFaixa { public string NumeroNfseInicial; }

    public class CancelarNfseEnvio { public tcPedidoCancelamento Pedido; }
    public class tcPedidoCancelamento { public tcInfPedidoCancelamento InfPedidoCancelamento; }
    public class tcInfPedidoCancelamento { public tcIdentificacaoNfse IdentificacaoNfse; }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }
}
