using System.IO;
using Xunit;

namespace tests
{
    public class ConsultaTestes
    {
        private static void ConfereNotaEnviada(Ambiente a, string resposta)
        {
            Assert.Contains("<InfNfse><Numero>7</Numero><CodigoVerificacao>" + a.Servico.Notas[0].CodigoVerificacao + "</CodigoVerificacao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
            Assert.StartsWith("<EnviarLoteRpsSincronoResposta", File.ReadAllText(Ambiente.CNPJ + ".7.consulta.xml"));
        }

        [Fact]
        public void ConsultarLoteRps_pelo_protocolo()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                string resposta = a.Executa("ConsultarLoteRps", "consulta_lote.xml");

                Assert.StartsWith("<ConsultarLoteRpsResposta", resposta);
                ConfereNotaEnviada(a, resposta);
            }
        }

        [Fact]
        public void ConsultarNfseRps_pelo_rps()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                string resposta = a.Executa("ConsultarNfseRps", "consulta_rps.xml");

                Assert.StartsWith("<ConsultarNfseRpsResposta", resposta);
                ConfereNotaEnviada(a, resposta);
            }
        }

        [Theory]
        [InlineData("7")]
        [InlineData("202600000000007")]
        public void ConsultarNfse_pelo_numero_com_ou_sem_ano(string numero)
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                string resposta = a.Executa("ConsultarNfse", "consulta_nfse.xml", "<NumeroNfseInicial>1<", "<NumeroNfseInicial>" + numero + "<");

                Assert.StartsWith("<ConsultarNfseFaixaResposta", resposta);
                ConfereNotaEnviada(a, resposta);
            }
        }
    }
}
