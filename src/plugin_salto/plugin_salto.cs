/*
 * Translates ABRASF-style NFS-e requests into the XML that the municipal web service expects, and
 * sends emissions and cancellations through proxy.WsIntegration.run. After a successful emission,
 * BeltaroEnviarLoteRps writes three seven-line files under the "lotes" folder, each keyed by the
 * provider's document plus another identifier. The consultation methods do not call the service;
 * they read those files back and assemble ABRASF responses by string concatenation.
 * BeltaroCancelarNfse reads the RPS number from the file keyed by the NFS-e number. An emission
 * must therefore run in the same working directory before a consultation or cancellation can find
 * its data. CaminhoLote keeps every file name inside "lotes".
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using System.Web.Services;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfse_salto;
using nfsetipos;
using nfsecomum;

using Funcoes;

namespace plugins
{
    /// <summary>
    /// Keeps no instance state beyond constants, so its methods share data only through the files
    /// in "lotes", and every result is returned through the ref string resposta.
    /// </summary>
    public class plugin_salto: nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value reported to the host by Versao; VERSAO below is used only in log lines.
        /// </summary>
        private const string VERSAONOVA = "4";
        private const string VERSAO = "v4 11/11/2019";

        /// <summary>
        /// Hands the host the short version string, not the descriptive VERSAO text.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both addresses are fixed strings returned through the ref parameters; the send methods
        /// use whatever url they receive as an argument.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "URL_PRODUCAO";
            homologacao = "http://webservice.obaratec.com.br/WSNFESalto/WsIntegration?wsdl";
        }

        /// <summary>
        /// Certificate callback for HTTPS calls: it logs the subject and accepts the server
        /// certificate only when the SSL policy reported no errors at all.
        /// </summary>
        static private bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Resolves a file name inside the "lotes" folder of the current working directory and
        /// throws ArgumentException when the result escapes it. For example, with the folder at
        /// C:\app\lotes, the name "..\lotes2\a" resolves to C:\app\lotes2\a, fails the prefix test
        /// and throws.
        /// </summary>
        static private string CaminhoLote(string nome)
        {
            string pasta = Path.GetFullPath("lotes");
            string caminho = Path.GetFullPath(Path.Combine(pasta, nome));

            // The separator is appended so that a sibling such as C:\app\lotesX cannot pass the
            // prefix test; the comparison ignores case.
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo fora da pasta lotes: " + nome);

            return caminho;
        }
        
        /// <summary>
        /// Sends the first RPS of the lot as a single note, then turns the service reply into an
        /// ABRASF EnviarLoteRpsResposta. On success it records the note in three files that the
        /// consultation and cancellation methods later read.
        /// </summary>
        public void BeltaroEnviarLoteRps
            (
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroEnviarLoteRps " + VERSAO);

            // Only ListaRps[0] is converted; see ConverteEnviarLoteRpsEnvio.
            nfse_salto.Nfse nf = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

            // Serializes into a memory buffer (initial capacity 512000 bytes) and reads all of it
            // back, so the service receives the XmlSerializer output decoded as UTF-8 text.
            System.IO.Stream os = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(nfse_salto.Nfse));
            x.Serialize(os, nf);

            os.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] octetos = new byte[os.Length];
            os.Read(octetos, 0, Convert.ToInt32(os.Length));
            string s = System.Text.Encoding.UTF8.GetString(octetos);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + s);

            // The text is parsed and reserialized as OuterXml. Nothing changes the document in
            // between, so the logged text is the serialized Nfse.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(s);

            if (certificado != null) {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
            }

            s = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + s);

            proxy.WsIntegration ws = new proxy.WsIntegration();
            ws.Url = url;

            // The test is case-sensitive on the URL prefix; plain HTTP calls attach no client
            // certificate. The validation callback is a process-wide ServicePointManager setting,
            // so it also applies to any later HTTPS request in the process.
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            }

            // The third argument "5" is the same value that ConverteEnviarLoteRpsEnvio puts in
            // EmissaoNota.Operacao. The key comes from the configurator lookup on the whole envio
            // object.
            string g_resposta = ws.run(Funcoes.FunGenericas.BuscaChaveConfigurador(envio), s, "5");

            Log.WriteLine("RESPOSTA\r\n" + g_resposta);

            // The folder must exist before any StreamWriter below is opened; the consultation
            // methods never create it.
            if (!System.IO.Directory.Exists("lotes"))
                System.IO.Directory.CreateDirectory("lotes");

            XmlDocument d_resposta = new XmlDocument();

            // Any exception in this block, including XML parse errors and file write failures,
            // falls through to the catch below.
            try
            {
                d_resposta.LoadXml(g_resposta);
                Log.WriteLine(g_resposta);

                // The namespace "*" matches the local name in any namespace. A NumeroVerificacao
                // element anywhere in the reply is the only test for success.
                XmlNodeList listVerificacao = d_resposta.GetElementsByTagName("NumeroVerificacao", "*");

                if (listVerificacao != null && listVerificacao.Count > 0)
                {
                    Log.WriteLine("Nota efetivada");

                    XmlNodeList listNumero = d_resposta.GetElementsByTagName("NumeroNfse", "*");

                    string codVerif;

                    // First file, keyed by document and verification code, for example
                    // "12345678000199.ABC123". BeltaroConsultarLoteRps finds it because the
                    // verification code is returned below as the Protocolo.
                    codVerif = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + listVerificacao[0].InnerText;

                    DateTime h = DateTime.Now;

                    System.IO.StreamWriter w = new System.IO.StreamWriter(CaminhoLote(codVerif));

                    // Record layout, identical in all three files: RPS number, series, type as an
                    // integer, RPS issue date, local time of this reply, NFS-e number and
                    // verification code. The readers take the fields by line position, so the
                    // order must not change. long.Parse drops leading zeros, so "000012" is stored
                    // as 12.
                    w.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    w.WriteLine(((int)envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo).ToString());
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(h.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(listNumero[0].InnerText);
                    w.WriteLine(listVerificacao[0].InnerText);

                    w.Close();

                    // Second file, keyed by document, RPS number without leading zeros and series,
                    // for example "12345678000199.12.A". BeltaroConsultarNfseRps reads it.
                    codVerif = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + 
                    long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + 
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                    w = new System.IO.StreamWriter(CaminhoLote(codVerif));

                    w.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    w.WriteLine(((int)envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo).ToString());
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(h.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(listNumero[0].InnerText);
                    w.WriteLine(listVerificacao[0].InnerText);

                    w.Close();

                    // Third file, keyed by document and NFS-e number, for example
                    // "12345678000199.345". BeltaroConsultarNfse and BeltaroCancelarNfse read it.
                    codVerif = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + listNumero[0].InnerText;

                    w = new System.IO.StreamWriter(CaminhoLote(codVerif));

                    w.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    w.WriteLine(((int)envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo).ToString());
                    w.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(h.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteLine(listNumero[0].InnerText);
                    w.WriteLine(listVerificacao[0].InnerText);

                    w.Close();

                    // NumeroLote carries the NFS-e number, DataRecebimento the RPS issue date and
                    // Protocolo the verification code, so the caller's next lot query lands on the
                    // first file.
                    resposta = 
                        "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                        listNumero[0].InnerText + "</NumeroLote><DataRecebimento>" +
                        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + 
                        "</DataRecebimento><Protocolo>" + listVerificacao[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    // The reply parsed but had no verification number. The file keyed by RPS
                    // number and series receives "E98" followed by the inner XML of the first nfse
                    // element, or the whole reply when there is none.
                    Log.WriteLine("Nota com erro");

                    string codVerif = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                    long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." +
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;


                    System.IO.StreamWriter w = new System.IO.StreamWriter(CaminhoLote(codVerif));

                    XmlNodeList listNfse = d_resposta.GetElementsByTagName("nfse", "*");
                    w.WriteLine("E98");
                    if(listNfse != null && listNfse.Count > 0)
                        w.WriteLine(listNfse[0].InnerXml);
                    else
                        w.WriteLine(g_resposta);

                    w.Close();

                    string tmpresp = listNfse[0].InnerXml;

                    // Removing "<" and then "/>" flattens tags into text for the Mensagem element;
                    // for example "<Erro/>" becomes "Erro".
                    tmpresp = tmpresp.Replace("<", "");
                    tmpresp = tmpresp.Replace("/>", "");

                    resposta =
                        "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>" 
                        + tmpresp + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch
            {
                // Reached when the reply is not well-formed XML or any step above throws. The raw
                // reply goes both to the file keyed by RPS number and series and, as is, into
                // Mensagem under code E98.
                Log.WriteLine("Nota com erro 2");

                string codVerif = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                    long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." +
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                System.IO.StreamWriter w = new System.IO.StreamWriter(CaminhoLote(codVerif));
                w.WriteLine("E98");
                w.WriteLine(g_resposta);

                w.Close();

                resposta =
                        "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>" 
                        + g_resposta + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Delegates directly to BeltaroEnviarLoteRps with the same envio, url and certificate, so
        /// its response has the same shape as the asynchronous one.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono (
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            int tentativas,
            int intervalo,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroEnviarLoteRpsSincrono " + VERSAO);

            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
        }

        /// <summary>
        /// Answers locally from the file named by the document and the Protocolo, which is the
        /// verification code that BeltaroEnviarLoteRps returned; the service is not contacted.
        /// </summary>
        public void BeltaroConsultarLoteRps
            (
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroConsultarLoteRps " + VERSAO);

            try 
            {
                string codVerif =   envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;

                // Reads the seven record lines in the order BeltaroEnviarLoteRps wrote them. A
                // missing file or a missing "lotes" folder throws and is reported through the
                // catch.
                System.IO.StreamReader r = new System.IO.StreamReader(CaminhoLote(codVerif));
                string rpsn = r.ReadLine();
                string rpss = r.ReadLine();
                string rpstp = r.ReadLine();
                string emissao = r.ReadLine();
                string h = r.ReadLine();
                string numero = r.ReadLine();
                string verificacao = r.ReadLine();
                r.Close();

                // Situacao 4 is returned with one CompNfse. The stored reply time becomes the
                // NFS-e DataEmissao, and the RPS issue date fills both the Rps DataEmissao and
                // Competencia.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>" +
                    "<ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + 
                    numero + "</Numero><CodigoVerificacao>" 
                    + verificacao + "</CodigoVerificacao><DataEmissao>" 
                    + h + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                    "<Numero>" + rpsn + "</Numero><Serie>" + rpss + "</Serie><Tipo>" + rpstp + "</Tipo></IdentificacaoRps>" +
                    "<DataEmissao>" + emissao + "</DataEmissao> <Status>0</Status></Rps><Competencia>"+emissao+"</Competencia>" +
                    "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                    "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

            }
            catch (Exception e)
            {
                Log.WriteLine("ERRO: " + e.ToString());
                // Any failure, most often a file not found, yields Situacao 3 with code E97 and
                // the exception message as text.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao>" + 
                "<ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + e.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno>" +
                "</ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Looks up the file keyed by document, RPS number and series. Numero is used exactly as
        /// received, while the emission stored long.Parse of it, so a caller must send the number
        /// without leading zeros: "0012" and "12" name different files.
        /// </summary>
        public void BeltaroConsultarNfseRps
            (
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroConsultarNfseRps " + VERSAO);

            try
            {
                string codVerif = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." +
                    envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." +
                    envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;


                System.IO.StreamReader r = new System.IO.StreamReader(CaminhoLote(codVerif));
                string rpsn = r.ReadLine();
                string rpss = r.ReadLine();
                string rpstp = r.ReadLine();
                string emissao = r.ReadLine();
                string h = r.ReadLine();
                string numero = r.ReadLine();
                string verificacao = r.ReadLine();
                r.Close();

                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" +
                    numero + "</Numero><CodigoVerificacao>"
                    + verificacao + "</CodigoVerificacao><DataEmissao>"
                    + h + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                    "<Numero>" + rpsn + "</Numero><Serie>" + rpss + "</Serie><Tipo>" + rpstp + "</Tipo></IdentificacaoRps>" +
                    "<DataEmissao>" + emissao + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + emissao + "</Competencia>" +
                    "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                    "</InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";

            }
            catch (Exception e)
            {
                // Unlike the other consultations, this failure path writes nothing to the log.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + e.Message +
                "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Answers a range query locally from the single file keyed by NumeroNfseInicial; the final
        /// number of the range is not consulted.
        /// </summary>
        public void BeltaroConsultarNfse
            (
            nfsetipos.BeltaroConsultarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroConsultarNfse " + VERSAO);
            Log.WriteLine("plugin_giap2 BeltaroConsultarNfse " + VERSAO);

            try
            {
                string nfini;
                // Inputs longer than 11 characters after trimming lose their first four
                // characters, taken from the untrimmed string. For example, "000100000123" (12
                // characters) becomes "00000123", and int.Parse below turns it into 123, giving
                // the key "document.123".
                if (envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11)
                    nfini = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4);
                else
                    nfini = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

                // int.Parse strips leading zeros so the key matches the NFS-e number that
                // BeltaroEnviarLoteRps used. A non-numeric value or one beyond Int32 throws and
                // produces the E97 reply.
                string codVerif = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." +
                   int.Parse(nfini).ToString();

                System.IO.StreamReader r = new System.IO.StreamReader(CaminhoLote(codVerif));
                string rpsn = r.ReadLine();
                string rpss = r.ReadLine();
                string rpstp = r.ReadLine();
                string emissao = r.ReadLine();
                string h = r.ReadLine();
                string numero = r.ReadLine();
                string verificacao = r.ReadLine();
                r.Close();

                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaNfse><CompNfse><Nfse><InfNfse><Numero>" +
                    numero + "</Numero><CodigoVerificacao>"
                    + verificacao + "</CodigoVerificacao><DataEmissao>"
                    + h + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                    "<Numero>" + rpsn + "</Numero><Serie>" + rpss + "</Serie><Tipo>" + rpstp + "</Tipo></IdentificacaoRps>" +
                    "<DataEmissao>" + emissao + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + emissao + "</Competencia>" +
                    "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>" +
                    "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";

            }
            catch (Exception e)
            {
                Log.WriteLine("ERRO: " + e.ToString());
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>" + e.Message +
                "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Reads the RPS number recorded at emission and sends a cancellation request to the
        /// service. It then maps the reply to either a confirmation or an error list.
        /// </summary>
        public void BeltaroCancelarNfse
            (
            nfsetipos.BeltaroCancelarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta
            )
        {
            Log.WriteLine("plugin_salto BeltaroCancelarNfse " + VERSAO);

            string cnpjcpf = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // The first five characters of the NFS-e number are dropped and leading zeros removed,
            // for example "000010000042" gives "0000042" and then "42". This runs outside any try
            // block, so a shorter or non-numeric value throws to the caller.
            string nfse = Convert.ToInt64(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(5)).ToString();

            string codVerif = cnpjcpf + "." + nfse;
            string rpsn = "";

            // The RPS number is the first line of the file keyed by the NFS-e number. If the file
            // cannot be read, rpsn stays empty and the request is still sent with NumeroRps="".
            try
            {
                System.IO.StreamReader r = new System.IO.StreamReader(CaminhoLote(codVerif));
                rpsn = r.ReadLine();
                r.Close();
            }
            catch (Exception e)
            {
                Log.WriteLine("ERRO: Arquivo não encontrado: lotes\\" + codVerif + " - /n" + e.ToString());
            }

            string codigo = "1023";

            string IM = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            int codm = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            // Built by concatenation, so rpsn, IM and nfse go into the XML exactly as they are.
            string env = "<Nfse><CancelaNota NumeroRps=\"" + rpsn + "\" Operacao=\"4\" InscricaoMunicipal=\"" + IM + "\"><NumeroNota>" +
               nfse + "</NumeroNota><CodigoMotivo>" + codigo + "</CodigoMotivo>"
                + "</CancelaNota></Nfse>";

            // This is a process-wide setting, so POST bodies are sent without first waiting for a
            // 100-Continue reply. No client certificate is attached for this call.
            System.Net.ServicePointManager.Expect100Continue = false;
            proxy.WsIntegration ws = new proxy.WsIntegration();
            ws.Url = url;

            Log.WriteLine("ENVIO convertido\r\n" + env);

            string r_resposta;
            // The operation argument "4" matches the Operacao attribute in env. The configurator
            // key here is looked up from the document string, not from the envio object.
            r_resposta = ws.run(FunGenericas.BuscaChaveConfigurador(cnpjcpf), env, "4");

            Log.WriteLine("RESPOSTA\r\n" + r_resposta);

            XmlDocument d_resposta = new XmlDocument();

            try
            {
                d_resposta.LoadXml(r_resposta);
                Log.WriteLine(r_resposta);

                string tmpresp = r_resposta;
                // Success requires the reply to begin exactly with "<nfse>" and to contain
                // "Sucesso", both case-sensitive; anything else is reported as E99.
                if (tmpresp.StartsWith("<nfse>") && r_resposta.Contains("Sucesso"))
                {
                    tmpresp = tmpresp.Replace("<nfse>", "");
                    tmpresp = tmpresp.Replace("</nfse>", "");
                    tmpresp = tmpresp.Replace("<", "");
                    tmpresp = tmpresp.Replace("/>", "");

                    // The confirmation is assembled locally with the current local time and
                    // CodigoCancelamento 2, and the document is always placed in a Cnpj element.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento>" +
                    "<NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse>" +
                    "<Numero>" + nfse + "</Numero>" +
                    "<CpfCnpj><Cnpj>" + cnpjcpf + "</Cnpj></CpfCnpj>" +
                    "<InscricaoMunicipal>" + IM + "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + codm + "</CodigoMunicipio></IdentificacaoNfse>" +
                    "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                    "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao>" +
                    "</NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {
                    Log.WriteLine("Erro no cancelamento");

                    tmpresp = r_resposta;
                    // Strips the nfse wrapper and tag characters so the reply reads as text inside
                    // Mensagem.
                    tmpresp = tmpresp.Replace("<nfse>", "").Replace("</nfse>", "").Replace("<", "").Replace("/>", "");
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>"
                    + tmpresp + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                }

                Log.WriteLine("resposta:" + resposta);
            }
            catch (Exception e)
            {
                // Reached when the reply is not well-formed XML; the reply text, stripped the same
                // way, is returned under code E97.
                Log.WriteLine("Erro no cancelamento: " + e.ToString());

                string tmpresp = r_resposta;
                tmpresp = tmpresp.Replace("<nfse>", "");
                tmpresp = tmpresp.Replace("</nfse>", "");
                tmpresp = tmpresp.Replace("<", "");
                tmpresp = tmpresp.Replace("/>", "");
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E97</Codigo><Mensagem>"
                    + tmpresp + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }

        /// <summary>
        /// Builds the service's Nfse object from the first RPS of the lot, combining fields from
        /// orig with prestador data from the complement on envio. Monetary values are written as
        /// culture-formatted text.
        /// </summary>
        private nfse_salto.Nfse ConverteEnviarLoteRpsEnvio(
            EnviarLoteRpsEnvio orig,
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            var novo = new nfse_salto.Nfse();

            // The provider's municipality code is read only to be logged; a null ComplementoLote
            // or DadosPrestador throws here before any field is set.
            int codm = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            Log.WriteLine("condigomunicipioprestador:" + codm);
            novo.EmissaoNota = new NfseEmissaoNota();

            // The RPS number is passed as received, with any leading zeros kept, unlike the file
            // names built after sending.
            novo.EmissaoNota.NumeroRps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;

            novo.EmissaoNota.Operacao = "5";

            novo.EmissaoNota.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;

            // The RPS issue date becomes the competence date in dd/MM/yyyy format.
            novo.EmissaoNota.DataCompetencia = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy");

            tcValoresDeclaracaoServico valores = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores;
            decimal valornf = valores.ValorServicos;
            // "N2" uses the current culture's group and decimal separators, for example 1234.5
            // gives "1,234.50" under en-US or "1.234,50" under pt-BR.
            novo.EmissaoNota.ValorNf = valornf.ToString("N2");

            // Formatting to "N2" and parsing back with the current culture rounds each value to
            // two decimals, for example 10.237 becomes 10.24. The parsed value is then formatted
            // again for the field.
            decimal descontoslegais = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado.ToString("N2"));
            novo.EmissaoNota.DescontosLegais = descontoslegais.ToString("N2");
            valornf -= valores.DescontoCondicionado + valores.DescontoIncondicionado;

            decimal valorinss = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss.ToString("N2"));
            novo.EmissaoNota.ValorInss = valorinss.ToString("N2");

            decimal valorirrf = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr.ToString("N2"));
            novo.EmissaoNota.ValorIrrf = valorirrf.ToString("N2");

            decimal valorcsll = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll.ToString("N2"));
            novo.EmissaoNota.ValorCsll = valorcsll.ToString("N2");

            decimal valorpis = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis.ToString("N2"));
            novo.EmissaoNota.ValorPis = valorpis.ToString("N2");

            decimal valorcofins = Convert.ToDecimal(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins.ToString("N2"));
            novo.EmissaoNota.ValorCofins = valorcofins.ToString("N2");

            tcInfDeclaracaoPrestacaoServico decpres = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            // DadosTomador is created even when the RPS has no tomador, so the serializer still
            // emits the element with empty fields.
            novo.EmissaoNota.DadosTomador = new NfseEmissaoNotaDadosTomador();

            tcDadosTomador tomador = decpres.Tomador;

            if (tomador != null)
            {
                novo.EmissaoNota.DadosTomador.RazaoSocial = tomador.RazaoSocial;

                if (tomador.Endereco != null)
                {
                    if(tomador.Endereco.Endereco != null)
                        novo.EmissaoNota.DadosTomador.Endereco = tomador.Endereco.Endereco;

                    novo.EmissaoNota.DadosTomador.Numero = tomador.Endereco.Numero;

                    if(tomador.Endereco.Complemento != null)
                        novo.EmissaoNota.DadosTomador.Complemento = tomador.Endereco.Complemento;

                    if(tomador.Endereco.Bairro != null)
                        novo.EmissaoNota.DadosTomador.Bairro = tomador.Endereco.Bairro;

                    if(tomador.Endereco.Uf != null)
                        novo.EmissaoNota.DadosTomador.Uf = tomador.Endereco.Uf;
                    
                    novo.EmissaoNota.DadosTomador.Cep = tomador.Endereco.Cep;
                }

                if (tomador.Contato != null)
                {
                    // The phone number fills both Telefone and Fax.
                    novo.EmissaoNota.DadosTomador.Telefone = tomador.Contato.Telefone;

                    if (tomador.Contato.Email != null)
                        novo.EmissaoNota.DadosTomador.Email = tomador.Contato.Email;

                    if(tomador.Contato.Telefone != null)
                        novo.EmissaoNota.DadosTomador.Fax = tomador.Contato.Telefone;
                }

                // IdentificacaoTomador and its CpfCnpj must be present. The number goes to NumCnpj
                // or NumCpf according to the element name, and the other field is left null.
                if (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj)
                {
                    novo.EmissaoNota.DadosTomador.NumCpf = null;
                    novo.EmissaoNota.DadosTomador.NumCnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;
                }
                else
                {
                    novo.EmissaoNota.DadosTomador.NumCnpj = null;
                    novo.EmissaoNota.DadosTomador.NumCpf = tomador.IdentificacaoTomador.CpfCnpj.Item;
                }

                // The UF value "EX" marks a foreign customer with "S"; a null address yields "N"
                // through the null-conditional operator.
                novo.EmissaoNota.DadosTomador.StaEstrangeiro = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco?.Uf == "EX" ? "S" : "N";
                // Only the first RPS complement is read, matching the single RPS that is sent.
                if (envio.ComplementoRps != null && envio.ComplementoRps.Length > 0)
                {
                    novo.EmissaoNota.DadosTomador.InscricaoEstadual = envio.ComplementoRps[0].InscricaoEstadualTomador;
                    novo.EmissaoNota.DadosTomador.Cidade = envio.ComplementoRps[0].NomeMunicipioTomador;
                }
                novo.EmissaoNota.DadosTomador.Siaf = "N";
            }

            if (orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio != null)
                novo.EmissaoNota.NumeroCnaeAtividade = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio;

            novo.EmissaoNota.CnaeItemLista = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;

            // The Aliquota value is sent only when OptanteSimplesNacional is 1, otherwise "0".
            // decimal.ToString uses the current culture's decimal separator.
            if (orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1)
            {
                novo.EmissaoNota.AliquotaSimplesNascional = valores.Aliquota.ToString();
            }
            else
            {
                novo.EmissaoNota.AliquotaSimplesNascional = "0";
            }

            if(orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao != null)
                novo.EmissaoNota.DescricaoObservacao = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao;

            // The service location is taken from the provider data in the lot complement, not from
            // the service block of the RPS.
            novo.EmissaoNota.NomCidadePrestacao = envio.ComplementoLote.NomeMunicipioPrestador;

            novo.EmissaoNota.NomUfPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Uf;

            novo.EmissaoNota.IssPagoTomadorServico = "N";
            novo.EmissaoNota.AbatimentoPadrao = "N";
            novo.EmissaoNota.ObraIsenta = "N";

            return novo;
        }
    }
}
