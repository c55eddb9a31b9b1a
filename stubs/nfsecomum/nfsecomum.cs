// Stand-in for the integrator host's shared library nfsecomum: the plugin interface, the log,
// the XMLDSig signer, the schema validator and the store of the city's XML, as the plugin calls them.
namespace nfsecomum
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;

    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        private class AssinaturaElemento : SignedXml
        {
            private readonly XmlElement elemento;

            public AssinaturaElemento(XmlDocument xml, XmlElement elemento) : base(xml)
            {
                this.elemento = elemento;
            }

            public override XmlElement GetIdElement(XmlDocument documento, string id)
            {
                return elemento;
            }
        }

        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagReferencia, ref XmlDocument xml)
        {
            XmlNodeList lista = xml.GetElementsByTagName(tag, "*");
            XmlElement[] elementos = new XmlElement[lista.Count];
            for (int i = 0; i < lista.Count; i++)
                elementos[i] = (XmlElement)lista[i];

            foreach (XmlElement elemento in elementos)
            {
                XmlElement assinado = tagReferencia == null ? elemento : elemento[tagReferencia, elemento.NamespaceURI];
                if (assinado == null)
                    continue;

                AssinaturaElemento assinatura = new AssinaturaElemento(xml, assinado);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();

                assinado.ParentNode.InsertAfter(xml.ImportNode(assinatura.GetXml(), true), assinado);
            }
        }
    }

    public static class ValidadorXml
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidaXML(string ns, string xsd, XmlDocument xml)
        {
            string pasta = Path.GetDirectoryName(new Uri(Assembly.GetCallingAssembly().CodeBase).LocalPath);
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(pasta, xsd));

            StringBuilder erros = new StringBuilder();
            xml.Schemas = esquemas;
            xml.Validate((origem, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML invalido para " + xsd + ": " + erros);
        }
    }

    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml)
        {
            File.WriteAllText(cnpj + "." + numero + ".consulta.xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml)
        {
            File.WriteAllText(cnpj + "." + numero + ".cancelamento.xml", xml);
        }
    }
}
