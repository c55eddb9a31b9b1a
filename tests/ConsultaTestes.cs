/*
 * Checks that each query operation, run after a lot is sent, answers with the note built from the
 * stored records. The first call sends lote.xml, which creates note 7 from RPS 1 series A. The
 * second call runs the query with its sample rewritten to ask for the given note or RPS number.
 */
using System.IO;
using Xunit;

namespace tests
{
    public class ConsultaTestes
    {
        [Theory]
        [InlineData("ConsultarLoteRps", "consulta_lote.xml", "7", "<ConsultarLoteRpsResposta")]
        [InlineData("ConsultarNfseRps", "consulta_rps.xml", "0001", "<ConsultarNfseRpsResposta")]
        [InlineData("ConsultarNfse", "consulta_nfse.xml", "7", "<ConsultarNfseFaixaResposta")]
        [InlineData("ConsultarNfse", "consulta_nfse.xml", "202600000000007", "<ConsultarNfseFaixaResposta")]
        public void Consulta_responde_a_nota_dos_registros(string operacao, string exemplo, string numeroNfse, string raiz)
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                // The padded RPS 0001 and the long note form 202600000000007 must still lead to
                // note 7 and RPS 1. Each trailing pair of strings gives the text to find in the
                // sample, then its replacement.
                string resposta = a.Executa(operacao, exemplo, "<NumeroNfseInicial>1<", "<NumeroNfseInicial>" + numeroNfse + "<", "<Numero>1<", "<Numero>" + numeroNfse + "<");

                Assert.StartsWith(raiz, resposta);
                Assert.Contains("<InfNfse><Numero>7</Numero><CodigoVerificacao>" + a.Servico.Notas[0].CodigoVerificacao + "</CodigoVerificacao>", resposta);
                Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
                // The query also leaves a file named after the CNPJ and the note number. It holds
                // the synchronous send response, starting with an XML declaration and the platform
                // newline.
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + System.Environment.NewLine + "<EnviarLoteRpsSincronoResposta", File.ReadAllText(Ambiente.CNPJ + ".7.consulta.xml"));
            }
        }
    }
}
