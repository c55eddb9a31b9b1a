/*
 * Covers substitution of a note. A synchronous lot first issues note 7 from RPS 2, then
 * substitui.xml is sent as an ordinary lot that names that RPS as replaced. The opsubstituirnf
 * setting must be sim, and a note that is already cancelled cannot be replaced.
 */
using Xunit;

namespace tests
{
    public class SubstituicaoTestes
    {
        [Theory]
        [InlineData("", 7, "2", "3")]
        [InlineData("<FormatacaoNumero>1000</FormatacaoNumero>", 1007, "2", "1003")]
        [InlineData("", 7, "0002", "3")]
        public void Substituicao_emite_a_nova_nota_e_registra_a_substituida(string configuracoes, long primeiraNota, string rpsSubstituido, string rpsEnviado)
        {
            // With FormatacaoNumero 1000 the first note is 1007 and the sent RPS 3 becomes 1003.
            // The new note still reads 8 and the replaced one 7, so the offset is taken off both.
            // The 0002 case checks that a padded RPS number still matches.
            using (Ambiente a = new Ambiente("<opsubstituirnf>sim</opsubstituirnf>" + configuracoes, primeiraNota))
            {
                a.Executa("EnviarLoteRpsSincrono", "lote_sincrono.xml");
                string resposta = a.Executa("EnviarLoteRps", "substitui.xml", "<RpsSubstituido><Numero>2<", "<RpsSubstituido><Numero>" + rpsSubstituido + "<");

                Assert.Contains("<NumeroLote>8</NumeroLote>", resposta);
                Assert.True(a.Servico.Notas[0].Cancelada);
                Assert.Equal(rpsEnviado, a.Servico.Notas[1].Rps);
                // Querying RPS 3 returns the new note 8 along with the number of the note it
                // replaced.
                string consulta = a.Executa("ConsultarNfseRps", "consulta_rps.xml", "<Numero>1</Numero>", "<Numero>3</Numero>");
                Assert.Contains("<InfNfse><Numero>8</Numero><CodigoVerificacao>" + a.Servico.Notas[1].CodigoVerificacao + "</CodigoVerificacao>", consulta);
                Assert.Contains("<NfseSubstituida>7</NfseSubstituida>", consulta);
            }
        }

        [Fact]
        public void Sem_opsubstituirnf_sim_nada_e_enviado_e_o_host_e_avisado()
        {
            using (Ambiente a = new Ambiente("<opsubstituirnf>nao</opsubstituirnf>"))
            {
                a.Executa("EnviarLoteRpsSincrono", "lote_sincrono.xml");
                // With opsubstituirnf nao the host gets error E98, nothing is sent and note 7
                // stays active.
                string resposta = a.Executa("EnviarLoteRps", "substitui.xml");

                Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Operação de substituição com parâmetro opsubstituirnf inválido no configurador</Mensagem>", resposta);
                Assert.Single(a.Servico.Notas);
                Assert.False(a.Servico.Notas[0].Cancelada);
            }
        }

        [Fact]
        public void Substituir_nota_cancelada_responde_a_lista_de_mensagens()
        {
            using (Ambiente a = new Ambiente("<opsubstituirnf>sim</opsubstituirnf>"))
            {
                a.Executa("EnviarLoteRpsSincrono", "lote_sincrono.xml");
                // Note 7 is cancelled first, so the substitution meets an already cancelled note
                // and answers E78 without issuing a new one.
                a.Executa("CancelarNfse", "cancela.xml", "<Numero>1</Numero>", "<Numero>7</Numero>");
                string resposta = a.Executa("EnviarLoteRps", "substitui.xml");

                Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo>", resposta);
                Assert.Single(a.Servico.Notas);
            }
        }
    }
}
