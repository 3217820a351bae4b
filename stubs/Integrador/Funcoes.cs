// Substituto (stand-in) da biblioteca Funcoes do integrador de NFS-e: a chave de acesso que o configurador
// do integrador guarda para cada CNPJ, aqui num arquivo configurador.ini na pasta de trabalho, com linhas CNPJ=CHAVE.
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaChaveConfigurador(string cnpj)
        {
            if (File.Exists("configurador.ini"))
                foreach (string linha in File.ReadAllLines("configurador.ini"))
                {
                    string[] partes = linha.Split(new[] { '=' }, 2);
                    if (partes.Length == 2 && partes[0].Trim() == cnpj)
                        return partes[1].Trim();
                }
            return "";
        }

        public static string BuscaChaveConfigurador(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            return BuscaChaveConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
        }
    }
}
