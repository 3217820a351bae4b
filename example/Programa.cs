// Exemplo: faz o papel do integrador de NFS-e que carrega o plug-in, e só isso.
// mono exemplo.exe OPERACAO [PEDIDO.xml] [URL]
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    /// <summary>
    /// Command-line driver for the salto plug-in. It picks one operation from the first argument,
    /// reads a request XML file named by the second argument into that operation's request type,
    /// and calls the matching plug-in method against the third argument's URL or a local default.
    /// Every branch leaves its result in one string, which is printed at the end.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// Deserializes the whole file as T; the using block closes the stream even when
        /// deserialization throws.
        /// </summary>
        private static T Ler<T>(string arquivo)
        {
            using (Stream r = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(r);
        }

        public static void Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_salto();
            string url = args.Length > 2 ? args[2] : "http://127.0.0.1:8080/WSNFESalto/WsIntegration";
            string resposta = "", homologacao = "";

            // With no arguments the empty string matches no case and falls to the usage text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "versao": plugin.Versao(ref resposta); break;
                // The production and homologation URLs are printed on separate lines.
                case "urls": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
                // This and the other request operations read args[1], so they need a request file
                // path as the second argument.
                case "enviar": plugin.BeltaroEnviarLoteRps(Ler<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "enviarsincrono": plugin.BeltaroEnviarLoteRpsSincrono(Ler<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, 1, 0, ref resposta); break;
                case "consultarlote": plugin.BeltaroConsultarLoteRps(Ler<BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "consultarrps": plugin.BeltaroConsultarNfseRps(Ler<BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta); break;
                case "consultarnfse": plugin.BeltaroConsultarNfse(Ler<BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta); break;
                case "cancelar": plugin.BeltaroCancelarNfse(Ler<BeltaroCancelarNfseEnvio>(args[1]), url, null, ref resposta); break;
                default: resposta = "uso: mono exemplo.exe versao|urls|enviar|enviarsincrono|consultarlote|consultarrps|consultarnfse|cancelar [PEDIDO.xml] [URL]"; break;
            }

            // Prints whatever the chosen branch left in resposta, including the usage text.
            Console.WriteLine(resposta);
        }
    }
}
