/*
 * XmlSerializer shapes for the document carried in the xml argument of run. The root element holds
 * a single EmissaoNota. Its NumeroRps, Operacao and InscricaoMunicipal are written as attributes,
 * every other field becomes a child element, and the service taker's data is nested under
 * DadosTomador.
 */
using System.Xml.Serialization;

namespace nfse_salto
{
    public class Nfse
    {
        public NfseEmissaoNota EmissaoNota;
    }

    public class NfseEmissaoNota
    {
        /// <summary>
        /// These three are written as attributes because the service's Emitir reads
        /// InscricaoMunicipal and NumeroRps with GetAttribute, and refuses the note if either is
        /// empty.
        /// </summary>
        [XmlAttribute]
        public string NumeroRps;
        [XmlAttribute]
        public string Operacao;
        [XmlAttribute]
        public string InscricaoMunicipal;

        /// <summary>
        /// Every value is a string, so dates and amounts reach the service in whatever text form
        /// the caller formats, such as 01/12/2026 and 500.00 in the tests.
        /// </summary>
        public string DataCompetencia;
        public string ValorNf;
        public string DescontosLegais;
        public string ValorInss;
        public string ValorIrrf;
        public string ValorCsll;
        public string ValorPis;
        public string ValorCofins;
        public NfseEmissaoNotaDadosTomador DadosTomador;
        public string NumeroCnaeAtividade;
        public string CnaeItemLista;
        public string AliquotaSimplesNascional;
        public string DescricaoObservacao;
        public string NomCidadePrestacao;
        public string NomUfPrestacao;
        public string IssPagoTomadorServico;
        public string AbatimentoPadrao;
        public string ObraIsenta;
    }

    public class NfseEmissaoNotaDadosTomador
    {
        public string RazaoSocial;
        public string NumCnpj;
        /// <summary>
        /// XmlSerializer leaves out a null string field entirely, so leaving NumCpf or NumCnpj null
        /// keeps that element absent; the tests expect exactly one of the two.
        /// </summary>
        public string NumCpf;
        public string InscricaoEstadual;
        public string StaEstrangeiro;
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public string Cidade;
        public string Uf;
        public string Cep;
        public string Telefone;
        public string Fax;
        public string Email;
        public string Siaf;
    }
}
