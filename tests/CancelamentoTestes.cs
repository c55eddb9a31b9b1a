/*
 * Checks cancellation end to end. Each test sends a batch through the host so the in-memory
 * service issues a note, then sends cancela.xml and inspects both the text the host returns and
 * the service's note list. One case covers a successful cancel where the host and the service
 * number the note differently. The other covers a second cancel of the same note.
 */
using System.IO;
using Xunit;

namespace tests
{
    public class CancelamentoTestes
    {
        [Fact]
        public void Cancelamento_confirma_a_nota_que_o_host_conhece()
        {
            // The service numbers its first note 1001 while cancela.xml asks for note 1; with
            // FormatacaoNumero set to 1000, the test expects the cancel to still reach that note.
            using (Ambiente a = new Ambiente("<FormatacaoNumero>1000</FormatacaoNumero>", 1001))
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                string resposta = a.Executa("CancelarNfse", "cancela.xml");

                // The expected text shows the request echoed under Pedido with number 1 and no
                // namespace declaration. It stops before DataHora because that holds the time of
                // the call.
                Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>4314407</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>", resposta);
                // Notas[0] is the first note the batch issued, and the service has now flagged it
                // as cancelled.
                Assert.True(a.Servico.Notas[0].Cancelada);
                // The stored confirmation is named with the service's number 1001, not the 1 of
                // the request.
                Assert.Contains("<NfseCancelamento><Confirmacao>", File.ReadAllText(Ambiente.CNPJ + ".1001.cancelamento.xml"));
            }
        }

        [Fact]
        public void Cancelar_de_novo_responde_a_lista_de_mensagens()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                // Without settings the first note is 7, the Ambiente default, so every
                // "<Numero>1</Numero>" in cancela.xml becomes 7 to hit that note directly. This
                // first cancel succeeds and marks the note cancelled.
                a.Executa("CancelarNfse", "cancela.xml", "<Numero>1</Numero>", "<Numero>7</Numero>");
                // The same request again finds no note that is both issued and not cancelled, so
                // the service answers with its E78 message list instead of a confirmation.
                string resposta = a.Executa("CancelarNfse", "cancela.xml", "<Numero>1</Numero>", "<Numero>7</Numero>");

                Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo><Mensagem>NFS-e nao encontrada ou ja cancelada.</Mensagem>", resposta);
                Assert.DoesNotContain("<Confirmacao>", resposta);
            }
        }
    }
}
