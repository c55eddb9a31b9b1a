/*
 * Sets up one isolated run of the host against the local city service: the constructor creates a
 * fresh temp folder, makes it the current directory, writes configurador.xml with the given
 * company settings and starts the service on a free loopback port. Executa then feeds an example
 * request through the host, and Dispose stops the service and removes the folder. The current
 * directory is shared by the whole process, so the assembly attribute below turns off parallel
 * tests and no two instances change it at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using prefeitura;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public sealed class Ambiente : IDisposable
    {
        public const string CNPJ = "11222333000181";
        /// <summary>
        /// Read once, before any instance changes the current directory, so the example files and
        /// the certificate are still found next to the test binaries.
        /// </summary>
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        public readonly ServicoNfse Servico;
        public readonly string Url;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory in use
        /// before the switch to the temp folder, and Dispose returns to it.
        /// </summary>
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new GUID for each instance keeps the configurator, the request file and anything the
        /// host writes there, such as nfse.log, from leaking between tests.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "nfse_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// configuracoes is raw XML placed inside the Empresa element for CNPJ; for example
        /// "&lt;FormatacaoNumero&gt;1000&lt;/FormatacaoNumero&gt;" makes
        /// BuscaComplementosConfigurador(CNPJ, "FormatacaoNumero") return "1000". primeiraNota is
        /// the number the service gives its first note, 7 unless set.
        /// </summary>
        public Ambiente(string configuracoes = "", long primeiraNota = 7)
        {
            Directory.CreateDirectory(pasta);
            Directory.SetCurrentDirectory(pasta);
            File.WriteAllText("configurador.xml", "<Configurador><Empresa Cnpj=\"" + CNPJ + "\">" + configuracoes + "</Empresa></Configurador>");

            // Binding to port 0 lets the system pick a free port, and the listener is stopped
            // again so the service's HttpListener can bind that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Servico = new ServicoNfse(porta, primeiraNota);
            Servico.Inicia();
            Url = "http://localhost:" + porta + "/";
        }

        /// <summary>
        /// trocas holds pairs of old and new text applied in order with string.Replace, each
        /// changing every occurrence, so ("&lt;Numero&gt;1&lt;/Numero&gt;",
        /// "&lt;Numero&gt;7&lt;/Numero&gt;") renumbers all matching elements; an odd count makes
        /// trocas[i + 1] throw IndexOutOfRangeException.
        /// </summary>
        public string Executa(string operacao, string exemplo, params string[] trocas)
        {
            string xml = File.ReadAllText(Path.Combine(Base, "exemplos", exemplo));
            for (int i = 0; i < trocas.Length; i += 2)
                xml = xml.Replace(trocas[i], trocas[i + 1]);
            File.WriteAllText("pedido.xml", xml);
            // The request goes through pedido.xml in the temp folder because Hospedeiro.Executa
            // reads its request from a file; the certificate comes from the binaries folder.
            return host.Hospedeiro.Executa(operacao, "pedido.xml", Url, Path.Combine(Base, "certificado.pfx"), "1234");
        }

        /// <summary>
        /// Reads lotes/CNPJ.nome relative to the temp folder; File.ReadAllLines throws if that
        /// folder or file was not written.
        /// </summary>
        public string[] Registro(string nome)
        {
            return File.ReadAllLines(Path.Combine("lotes", CNPJ + "." + nome));
        }

        /// <summary>
        /// The service is stopped first, so its listening thread leaves GetContext and ends. The
        /// previous directory is then restored before the temp folder, which is current until that
        /// point, is deleted with its contents.
        /// </summary>
        public void Dispose()
        {
            Servico.Para();
            Directory.SetCurrentDirectory(pastaAnterior);
            Directory.Delete(pasta, true);
        }
    }
}
