/*
 * xUnit tests that call the plug-in through IPluginSolucao and check both its reply strings and
 * what the local Servico stored. xUnit creates a new instance for each test. The constructor finds
 * a free loopback port, starts a Servico on it, copies configurador.ini into a fresh temporary
 * folder and makes that folder the current directory; Dispose undoes all three. The current
 * directory matters because the key lookup opens configurador.ini by a relative path and the tests
 * read lot files from a relative lotes folder. Requests are deserialized from XML files next to
 * the test assembly, and a test may edit the object before sending it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

// O plug-in como o integrador o chama, com os pedidos do exemplo, contra o substituto do serviço de Salto
// numa porta de loopback; cada teste numa pasta de trabalho nova, com o configurador.ini do exemplo.
public class PluginSaltoTestes : IDisposable
{
    /// <summary>
    /// Saved so that Dispose can restore the process-wide current directory after the test has
    /// moved into its own folder.
    /// </summary>
    private readonly string pastaAnterior = Directory.GetCurrentDirectory();
    /// <summary>
    /// A GUID name gives each test its own empty folder under the temp path, so lot files from one
    /// test are not seen by another.
    /// </summary>
    private readonly string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly IPluginSolucao plugin = new plugins.plugin_salto();
    private readonly WsNfseSalto.Servico salto;
    private readonly string url;
    /// <summary>
    /// Passed by ref to every plug-in call, which leaves its reply here for the assertions.
    /// </summary>
    private string resposta = "";

    public PluginSaltoTestes()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the port is read back and
        // released so that Servico can bind it.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        salto = new WsNfseSalto.Servico(porta);
        url = "http://127.0.0.1:" + porta + "/WSNFESalto/WsIntegration";

        Directory.CreateDirectory(pasta);
        // Without this copy the key lookup finds nothing and returns an empty key, and the service
        // then refuses every request.
        File.Copy(Arquivo("configurador.ini"), Path.Combine(pasta, "configurador.ini"));
        Directory.SetCurrentDirectory(pasta);
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw, which ends the background accept loop; the
        // directory is switched back before the folder and its lotes contents are deleted.
        salto.Parar();
        Directory.SetCurrentDirectory(pastaAnterior);
        Directory.Delete(pasta, true);
    }

    private static string Arquivo(string nome)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
    }

    /// <summary>
    /// Each call deserializes a new object from the file, so edits made by one test never carry
    /// into the next read.
    /// </summary>
    private static T Ler<T>(string nome)
    {
        using (Stream r = File.OpenRead(Arquivo(nome)))
            return (T)new XmlSerializer(typeof(T)).Deserialize(r);
    }

    /// <summary>
    /// Sends enviar.xml unless a modified request is given, with a null certificate, and returns
    /// whatever reply the plug-in left in resposta.
    /// </summary>
    private string Enviar(BeltaroEnviarLoteRpsEnvio envio = null)
    {
        plugin.BeltaroEnviarLoteRps(envio ?? Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, null, ref resposta);
        return resposta;
    }

    /// <summary>
    /// Throws if nothing was stored under inscription 12345, and Single throws unless exactly one
    /// note is there, so each use also asserts a single emission.
    /// </summary>
    private XmlElement NotaEmSalto()
    {
        return salto.Notas["12345"].Single().Emissao;
    }

    [Fact]
    public void EnviarLoteRps_EnviaANotaConvertidaEGravaOsTresArquivosDoLote()
    {
        // By default . does not match a newline, so NumeroLote and Protocolo must sit on the same
        // line of the reply for the protocol to be captured.
        string protocolo = Regex.Match(Enviar(), "<NumeroLote>1</NumeroLote>.*<Protocolo>(\\w+)</Protocolo>").Groups[1].Value;

        Assert.NotEqual("", protocolo);
        // Ordering by length fixes the sequence. Take the protocol 0A1B2C3D4E: the names are
        // 11222333000181.1 (16 characters), 11222333000181.101.A (20) and
        // 11222333000181.0A1B2C3D4E (25). The protocol file sorts last only while the protocol is
        // longer than five characters.
        Assert.Equal(new[] { "11222333000181.1", "11222333000181.101.A", "11222333000181." + protocolo },
            Directory.GetFiles("lotes").Select(Path.GetFileName).OrderBy(n => n.Length));
        Assert.Equal(new[] { "101", "A", "1", "2026-12-01T10:30:00" }, File.ReadLines("lotes/11222333000181.1").Take(4));
        XmlElement nota = NotaEmSalto();
        Assert.Equal("101 5 12345", nota.GetAttribute("NumeroRps") + " " + nota.GetAttribute("Operacao") + " " + nota.GetAttribute("InscricaoMunicipal"));
        // The emission date arrives as 01/12/2026 and amounts keep a dot, as in 500.00.
        // AliquotaSimplesNascional is 0 here, while the optant test below expects the rate itself.
        Assert.Equal("01/12/2026 500.00 20.00 7.50 1.07 0 Salto SP", string.Join(" ", new[] { "DataCompetencia", "ValorNf",
            "DescontosLegais", "ValorIrrf", "CnaeItemLista", "AliquotaSimplesNascional", "NomCidadePrestacao", "NomUfPrestacao" }.Select(n => nota[n].InnerText)));
        Assert.Equal("44555666000172", nota["DadosTomador"]["NumCnpj"].InnerText);
        Assert.Null(nota["DadosTomador"]["NumCpf"]);
        Assert.Equal("600123456119", nota["DadosTomador"]["InscricaoEstadual"].InnerText);
    }

    [Fact]
    public void EnviarLoteRps_TomadorComCpf_SaltoRecebeONumCpf()
    {
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        tcCpfCnpj tomador = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj;
        // ItemElementName is what marks the number as a CPF, so it is changed together with Item.
        tomador.ItemElementName = ItemChoiceType.Cpf;
        tomador.Item = "52998224725";

        Enviar(envio);

        Assert.Equal("52998224725", NotaEmSalto()["DadosTomador"]["NumCpf"].InnerText);
        Assert.Null(NotaEmSalto()["DadosTomador"]["NumCnpj"]);
    }

    [Fact]
    public void EnviarLoteRps_TomadorSemEndereco_SaltoRecebeStaEstrangeiroN()
    {
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        // With the tomador's address removed entirely, the send is still expected to go through,
        // with StaEstrangeiro N.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco = null;

        Enviar(envio);

        Assert.Equal("N", NotaEmSalto()["DadosTomador"]["StaEstrangeiro"].InnerText);
    }

    [Fact]
    public void EnviarLoteRps_OptanteSimplesNacional_SaltoRecebeAAliquota()
    {
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        tcInfDeclaracaoPrestacaoServico declaracao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        // The flag and the rate are set together, and the service must receive 2.5 as the text of
        // AliquotaSimplesNascional.
        declaracao.OptanteSimplesNacional = 1;
        declaracao.Servico.Valores.Aliquota = 2.5m;

        Enviar(envio);

        Assert.Equal("2.5", NotaEmSalto()["AliquotaSimplesNascional"].InnerText);
    }

    [Fact]
    public void EnviarLoteRps_MesmoRpsDeNovo_E98ComAMensagemDeSalto()
    {
        Enviar();

        // The service rejects a second RPS 101 for inscription 12345, and the plug-in must pass
        // that message on under code E98 while only the first note stays stored.
        Assert.Contains("<Codigo>E98</Codigo><Mensagem>Erro Mensagem=\"RPS 101 já emitido para a inscrição 12345\"", Enviar());
        Assert.Single(salto.Notas["12345"]);
    }

    [Fact]
    public void EnviarLoteRps_CnpjForaDoConfigurador_E98()
    {
        BeltaroEnviarLoteRpsEnvio envio = Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        // A provider CNPJ that is not in configurador.ini gives an empty key, which the service
        // rejects before it parses the XML, so nothing is stored.
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";

        Assert.Contains("<Codigo>E98</Codigo><Mensagem>Erro Mensagem=\"Chave de acesso não informada\"", Enviar(envio));
        Assert.Empty(salto.Notas);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_EnviaOLote()
    {
        // Called with 1 and 0 for tentativas and intervalo; the reply must still report lot number
        // 1 and the note must reach the service.
        plugin.BeltaroEnviarLoteRpsSincrono(Ler<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, null, 1, 0, ref resposta);

        Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
        Assert.Equal("101", NotaEmSalto().GetAttribute("NumeroRps"));
    }

    [Fact]
    public void ConsultarLoteRps_PeloProtocolo_DesconhecidoOuForaDaPastaE97()
    {
        Enviar();
        BeltaroConsultarLoteRpsEnvio envio = Ler<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");

        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        // The protocol fixed in consultarlote.xml must equal the verification code the service
        // issued, taken from a SHA-1 of the stored element, so this only matches while the XML
        // sent for enviar.xml stays byte-identical.
        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero><CodigoVerificacao>" +
            envio.ConsultarLoteRpsEnvio.Protocolo + "</CodigoVerificacao>", resposta);

        // An unknown protocol is expected to give Situacao 3 with E97, not an exception.
        envio.ConsultarLoteRpsEnvio.Protocolo = "0000000000";
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo>", resposta);

        // A protocol containing .. must be refused as a path outside the lotes folder.
        envio.ConsultarLoteRpsEnvio.Protocolo = "/../../x";
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        Assert.Contains("<Codigo>E97</Codigo><Mensagem>Nome de arquivo fora da pasta lotes", resposta);
    }

    [Fact]
    public void ConsultarNfseRps_PeloNumeroESerieDoRps()
    {
        Enviar();

        plugin.BeltaroConsultarNfseRps(Ler<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref resposta);

        // The RPS number and series in consultarrps.xml must find NFS-e 1 and echo RPS 101, series
        // A.
        Assert.Contains("<CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie>", resposta);
    }

    [Fact]
    public void ConsultarNfse_PeloNumeroComOAno()
    {
        Enviar();

        plugin.BeltaroConsultarNfse(Ler<BeltaroConsultarNfseEnvio>("consultarnfse.xml"), url, null, ref resposta);

        // The search by the NFS-e number in consultarnfse.xml must list note 1 together with its
        // RPS.
        Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie>", resposta);
    }

    [Fact]
    public void CancelarNfse_CancelaEmSalto_DeNovoE99ComAMensagemDeSalto()
    {
        Enviar();
        BeltaroCancelarNfseEnvio envio = Ler<BeltaroCancelarNfseEnvio>("cancelar.xml");

        // The first cancellation is confirmed in NfseCancelamento 2.00 form and flags the stored
        // note.
        plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
        Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>", resposta);
        Assert.True(salto.Notas["12345"].Single().Cancelada);

        // Sending the same request again hits the service's already-cancelled check, and the
        // plug-in must report it as E99 with the service's message.
        plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro Mensagem=\"Nota 1 já cancelada\"", resposta);
    }

    [Fact]
    public void Versao_E_RetornaURLs()
    {
        string versao = "", producao = "", homologacao = "";

        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);

        // The three values are compared as one space-joined string, so a change to any of them
        // breaks this assertion.
        Assert.Equal("4 URL_PRODUCAO http://webservice.obaratec.com.br/WSNFESalto/WsIntegration?wsdl", versao + " " + producao + " " + homologacao);
    }
}
