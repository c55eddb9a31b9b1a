// Stand-in for the integrator host's library Funcoes: the company settings of the host's configurator,
// read here from configurador.xml in the working folder, and the note number rule.
namespace Funcoes
{
    using System.IO;
    using System.Xml;

    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            if (!File.Exists("configurador.xml"))
                return "";

            XmlDocument doc = new XmlDocument();
            doc.Load("configurador.xml");
            foreach (XmlElement empresa in doc.GetElementsByTagName("Empresa"))
            {
                if (empresa.GetAttribute("Cnpj") == cnpj && empresa[nome] != null)
                    return empresa[nome].InnerText;
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").Trim().ToLower() == "sim";
        }

        public static string retornaNumeroNfse(string numero)
        {
            return numero.Trim().Length > 11 ? numero.Trim().Substring(4) : numero.Trim();
        }
    }
}
