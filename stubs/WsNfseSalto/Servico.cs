// Substituto (stand-in) do web service da prefeitura de Salto (WSNFESalto/WsIntegration), que não se alcança daqui.
// `mono WsNfseSalto.exe PORTA` atende à operação run do proxy.WsIntegration (SOAP 1.1) em
// http://127.0.0.1:PORTA/WSNFESalto/WsIntegration e guarda as notas na memória enquanto roda.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace WsNfseSalto
{
    public class Nota
    {
        public XmlElement Emissao;
        public bool Cancelada;
    }

    public class Servico
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        // notas emitidas por inscrição municipal; o número da NFS-e é a posição na lista mais um
        public readonly Dictionary<string, List<Nota>> Notas = new Dictionary<string, List<Nota>>();
        private readonly HttpListener ouvinte = new HttpListener();

        public static void Main(string[] args)
        {
            new Servico(int.Parse(args[0]));
            Console.WriteLine("WsNfseSalto em http://127.0.0.1:" + args[0] + "/WSNFESalto/WsIntegration");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servico(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/WSNFESalto/WsIntegration/");
            ouvinte.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            ouvinte.Close();
        }

        private void Atender()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); }
                catch (Exception) { return; }

                XmlDocument pedido = new XmlDocument();
                pedido.Load(contexto.Request.InputStream);
                XmlNode run = pedido.GetElementsByTagName("run", "*")[0];

                StringBuilder saida = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(saida, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    w.WriteStartElement("soap", "Envelope", SOAP);
                    w.WriteStartElement("soap", "Body", SOAP);
                    w.WriteStartElement("runResponse", run.NamespaceURI);
                    w.WriteElementString("runResult", run.NamespaceURI, Run(run["chave"].InnerText, run["xml"].InnerText, run["operacao"].InnerText));
                    w.WriteEndDocument();
                }

                byte[] octetos = Encoding.UTF8.GetBytes(saida.ToString());
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(octetos, 0, octetos.Length);
                contexto.Response.Close();
            }
        }

        public string Run(string chave, string xml, string operacao)
        {
            try
            {
                if (chave == "")
                    return Erro("Chave de acesso não informada");

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                if (operacao == "5")
                    return Emitir(doc.DocumentElement["EmissaoNota"]);
                if (operacao == "4")
                    return Cancelar(doc.DocumentElement["CancelaNota"]);
                return Erro("Operação inválida: " + operacao);
            }
            catch (Exception e)
            {
                return Erro(e.Message);
            }
        }

        private string Emitir(XmlElement nota)
        {
            string im = nota.GetAttribute("InscricaoMunicipal");
            string rps = nota.GetAttribute("NumeroRps");
            if (im == "" || rps == "")
                return Erro("InscricaoMunicipal e NumeroRps são obrigatórios");

            List<Nota> notas;
            if (!Notas.TryGetValue(im, out notas))
                Notas[im] = notas = new List<Nota>();
            if (notas.Exists(n => n.Emissao.GetAttribute("NumeroRps") == rps))
                return Erro("RPS " + rps + " já emitido para a inscrição " + im);

            notas.Add(new Nota { Emissao = nota });
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(nota.OuterXml));
            return "<nfse><NumeroNfse>" + notas.Count + "</NumeroNfse><NumeroVerificacao>" +
                BitConverter.ToString(hash, 0, 5).Replace("-", "") + "</NumeroVerificacao></nfse>";
        }

        private string Cancelar(XmlElement pedido)
        {
            List<Nota> notas;
            int numero = int.Parse(pedido["NumeroNota"].InnerText);
            if (!Notas.TryGetValue(pedido.GetAttribute("InscricaoMunicipal"), out notas) || numero < 1 || numero > notas.Count)
                return Erro("Nota " + numero + " não encontrada");
            if (notas[numero - 1].Cancelada)
                return Erro("Nota " + numero + " já cancelada");

            notas[numero - 1].Cancelada = true;
            return "<nfse><Sucesso Mensagem=\"Nota " + numero + " cancelada\"/></nfse>";
        }

        private static string Erro(string mensagem)
        {
            return "<nfse><Erro Mensagem=\"" + SecurityElement.Escape(mensagem) + "\"/></nfse>";
        }
    }
}
