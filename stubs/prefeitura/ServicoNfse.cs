// Stand-in for the city's NFS-e web service (ABRASF 2.x over SOAP): a small HttpListener server on
// localhost that issues, cancels and replaces notes, kept in memory while it runs.
namespace prefeitura
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public class Nota
    {
        public string Cnpj, Rps, Serie, Declaracao, CodigoVerificacao;
        public long Numero;
        public DateTime DataEmissao;
        public bool Cancelada;
    }

    public class ServicoNfse
    {
        private const string NFSE = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        public readonly List<Nota> Notas = new List<Nota>();
        public bool Imprime;
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly long primeiraNota;
        private long protocolo = 100000000;

        public ServicoNfse(int porta, long primeiraNota = 1)
        {
            this.primeiraNota = primeiraNota;
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
        }

        public static void Main(string[] args)
        {
            new ServicoNfse(int.Parse(args[0])) { Imprime = true }.Inicia();
            Console.WriteLine("Servico NFS-e em http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                XElement corpo;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlNode pedido = envelope.GetElementsByTagName("Body", "*")[0].SelectSingleNode("*");
                    string operacao = pedido.LocalName.Replace("Request", "");
                    XmlDocument dados = new XmlDocument();
                    dados.LoadXml(pedido.SelectSingleNode("nfseDadosMsg").InnerText);
                    if (Imprime)
                        Console.WriteLine(operacao + "\n" + dados.OuterXml);

                    string saida = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + Responde(operacao, dados);
                    corpo = new XElement(XName.Get(operacao + "Response", "http://nfse.abrasf.org.br"), new XElement("outputXML", saida));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    contexto.Response.StatusCode = 500;
                    corpo = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                }

                byte[] resposta = Encoding.UTF8.GetBytes(new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo)).ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string operacao, XmlDocument dados)
        {
            if (operacao == "RecepcionarLoteRpsSincrono")
                return Recepciona(dados);
            if (operacao == "CancelarNfse")
                return Cancela(dados);
            if (operacao == "SubstituirNfse")
                return Substitui(dados);
            throw new InvalidOperationException("Operacao desconhecida: " + operacao);
        }

        private string Recepciona(XmlDocument dados)
        {
            List<Nota> novas = new List<Nota>();
            foreach (XmlElement declaracao in dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NFSE))
            {
                Nota nova = Le(declaracao);
                if (Repetida(nova))
                    return RpsRepetido("EnviarLoteRpsSincronoResposta", nova);
                novas.Add(nova);
            }

            StringBuilder lista = new StringBuilder();
            foreach (Nota nova in novas)
                lista.Append(CompNfse(Emite(nova)));
            return "<EnviarLoteRpsSincronoResposta xmlns=\"" + NFSE + "\"><NumeroLote>" + Texto(dados.DocumentElement, "//n:NumeroLote") + "</NumeroLote><DataRecebimento>" + DateTime.Now.ToString("s") + "</DataRecebimento><Protocolo>" + (++protocolo) + "</Protocolo><ListaNfse>" + lista + "</ListaNfse></EnviarLoteRpsSincronoResposta>";
        }

        private string Cancela(XmlDocument dados)
        {
            XmlElement pedido = (XmlElement)dados.GetElementsByTagName("InfPedidoCancelamento", NFSE)[0];
            Nota nota = BuscaCancelavel(pedido);
            if (nota == null)
                return Erro("CancelarNfseResposta", "E78", "NFS-e nao encontrada ou ja cancelada.", "Informe o numero de uma NFS-e emitida e nao cancelada.");

            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"" + NFSE + "\"><RetCancelamento><NfseCancelamento><Confirmacao><Pedido>" + pedido.OuterXml + "</Pedido><DataHora>" + DateTime.Now.ToString("s") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
        }

        private string Substitui(XmlDocument dados)
        {
            Nota substituida = BuscaCancelavel((XmlElement)dados.GetElementsByTagName("InfPedidoCancelamento", NFSE)[0]);
            if (substituida == null)
                return Erro("SubstituirNfseResposta", "E78", "NFS-e a substituir nao encontrada ou ja cancelada.", "Informe o numero de uma NFS-e emitida e nao cancelada.");
            Nota nova = Le((XmlElement)dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NFSE)[0]);
            if (Repetida(nova))
                return RpsRepetido("SubstituirNfseResposta", nova);

            substituida.Cancelada = true;
            return "<SubstituirNfseResposta xmlns=\"" + NFSE + "\"><RetSubstituicao><NfseSubstituida>" + CompNfse(substituida) + "</NfseSubstituida><NfseSubstituidora>" + CompNfse(Emite(nova)) + "</NfseSubstituidora></RetSubstituicao></SubstituirNfseResposta>";
        }

        private Nota Le(XmlElement declaracao)
        {
            Nota nota = new Nota();
            nota.Cnpj = Texto(declaracao, "n:Prestador/n:CpfCnpj/*");
            nota.Rps = Texto(declaracao, "n:Rps/n:IdentificacaoRps/n:Numero");
            nota.Serie = Texto(declaracao, "n:Rps/n:IdentificacaoRps/n:Serie");
            nota.Declaracao = declaracao.OuterXml;
            return nota;
        }

        private bool Repetida(Nota nova)
        {
            return Notas.Exists(n => n.Cnpj == nova.Cnpj && n.Rps == nova.Rps && n.Serie == nova.Serie);
        }

        private Nota Emite(Nota nova)
        {
            nova.Numero = primeiraNota + Notas.Count;
            nova.DataEmissao = DateTime.Now;
            using (SHA1 sha = SHA1.Create())
                nova.CodigoVerificacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(nova.Cnpj + "|" + nova.Numero + "|" + nova.DataEmissao.ToString("s")))).Replace("-", "").Substring(0, 9);
            Notas.Add(nova);
            return nova;
        }

        private Nota BuscaCancelavel(XmlElement pedido)
        {
            string cnpj = Texto(pedido, "n:IdentificacaoNfse/n:CpfCnpj/*");
            long numero;
            long.TryParse(Texto(pedido, "n:IdentificacaoNfse/n:Numero"), out numero);
            return Notas.Find(n => n.Cnpj == cnpj && n.Numero == numero && !n.Cancelada);
        }

        private static string CompNfse(Nota nota)
        {
            return "<CompNfse><Nfse versao=\"2.01\"><InfNfse><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao.ToString("s") + "</DataEmissao><DeclaracaoPrestacaoServico>" + nota.Declaracao + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }

        private static string RpsRepetido(string raiz, Nota nova)
        {
            return Erro(raiz, "E10", "RPS " + nova.Rps + " serie " + nova.Serie + " ja informado.", "Envie um RPS com outro numero.");
        }

        private static string Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + " xmlns=\"" + NFSE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        private static string Texto(XmlElement elemento, string caminho)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(elemento.OwnerDocument.NameTable);
            ns.AddNamespace("n", NFSE);
            XmlNode no = elemento.SelectSingleNode(caminho, ns);
            return no == null ? "" : no.InnerText;
        }
    }
}
