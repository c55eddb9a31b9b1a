// Stand-in for the NFS-e integrator host: creates the plugin as IPluginSolucao, reads a request file
// into the host's request class and calls the job named on the command line.
namespace host
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Serialization;
    using nfsecomum;

    public static class Hospedeiro
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("uso: host.exe OPERACAO pedido.xml URL [certificado.pfx senha]");
                return 2;
            }
            try
            {
                Console.WriteLine(Executa(args[0], args[1], args[2], args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : ""));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERRO: " + ex.Message);
                return 1;
            }
        }

        public static string Executa(string operacao, string arquivo, string url, string pfx, string senha)
        {
            IPluginSolucao plugin = new plugins.plugin_cidades_rtc();
            string versao = "", producao = "", homologacao = "", resposta = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("versao " + versao + "\nproducao " + producao + "\nhomologacao " + homologacao);

            X509Certificate2 certificado = pfx == null ? null : new X509Certificate2(pfx, senha);
            switch (operacao)
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                default:
                    throw new ArgumentException("operacao desconhecida: " + operacao);
            }
            return resposta;
        }

        private static T Le<T>(string arquivo)
        {
            using (FileStream f = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(f);
        }
    }
}
