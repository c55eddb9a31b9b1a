/*
 * Exercises the sending side through Ambiente, which each test disposes at the end of its using
 * block. A sample lot is run as an operation, then the response text, the declaration kept in
 * Servico.Notas and the record files are checked. Cases cover the version and endpoints, number
 * offset settings, tax tags that are sent or left out, a resent RPS and a schema failure.
 */
using System.IO;
using System.Linq;
using System.Xml.Schema;
using nfsecomum;
using Xunit;

namespace tests
{
    public class EnvioTestes
    {
        [Fact]
        public void Versao_e_enderecos_da_prefeitura()
        {
            IPluginSolucao plugin = new plugins.plugin_cidades_rtc();
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("1", versao);
            Assert.Equal("https://govdigital.com.br/ws/SIGLAMUNICIPIO", producao);
            Assert.Equal("https://homolog.govdigital.com.br/ws/SIGLAMUNICIPIO", homologacao);
        }

        [Theory]
        [InlineData("EnviarLoteRps", "lote.xml", "1")]
        [InlineData("EnviarLoteRpsSincrono", "lote_sincrono.xml", "2")]
        public void Envio_emite_a_nota_e_grava_os_registros(string operacao, string exemplo, string rps)
        {
            using (Ambiente a = new Ambiente())
            {
                string resposta = a.Executa(operacao, exemplo);

                Assert.Contains("<NumeroLote>7</NumeroLote><DataRecebimento>2026-12-14T10:00:00</DataRecebimento><Protocolo>100000001</Protocolo>", resposta);
                Assert.Contains("<Prestador><CpfCnpj><Cnpj>" + Ambiente.CNPJ + "</Cnpj></CpfCnpj>", a.Servico.Notas[0].Declaracao);
                // One record is written under each of three keys: the protocol, the RPS number
                // with its series, and the note number. All three must hold the same entries.
                foreach (string registro in new[] { "100000001", rps + ".A", "7" })
                {
                    string[] linhas = a.Registro(registro);
                    // Entries 0 to 3 are RPS number, series, type and issue date. Entry 4 is not
                    // checked, entries 5 and 6 are note number and verification code, and entry 8
                    // holds the response XML.
                    Assert.Equal(new[] { rps, "A", "1", "2026-12-14T10:00:00" }, linhas.Take(4));
                    Assert.Equal(new[] { "7", a.Servico.Notas[0].CodigoVerificacao }, linhas.Skip(5).Take(2));
                    Assert.Contains("<Protocolo>100000001</Protocolo>", linhas[8]);
                }
            }
        }

        [Theory]
        [InlineData("nao", "7")]
        [InlineData("sim", "1007")]
        public void FormatacaoNumero_soma_no_rps_e_tira_da_nota(string numeroNotaPrefeitura, string numeroHost)
        {
            // With an offset of 1000 and first note 1007, the sample's RPS 1 is sent as 1001. With
            // NumeroNotaPrefeitura nao the host sees 1007 - 1000 = 7, and with sim it sees 1007
            // unchanged.
            using (Ambiente a = new Ambiente("<FormatacaoNumero>1000</FormatacaoNumero><NumeroNotaPrefeitura>" + numeroNotaPrefeitura + "</NumeroNotaPrefeitura>", 1007))
            {
                string resposta = a.Executa("EnviarLoteRps", "lote.xml");

                Assert.Equal("1001", a.Servico.Notas[0].Rps);
                Assert.Contains("<NumeroLote>" + numeroHost + "</NumeroLote>", resposta);
                Assert.Equal(numeroHost, a.Registro("1.A")[5]);
                Assert.True(File.Exists(Path.Combine("lotes", Ambiente.CNPJ + "." + numeroHost)));
            }
        }

        [Theory]
        [InlineData("1", "2", "RS", "<simplesNacAliqISS>2.5</simplesNacAliqISS>", "<Aliquota>2.5</Aliquota>", "<ValorIss>")]
        [InlineData("1", "2", "RS", "<naoEnviaTagIssAliq>sim</naoEnviaTagIssAliq>", "<ValorServicos>1000.00</ValorServicos></Valores>", "<Aliquota>")]
        [InlineData("1", "2", "RS", "", "<ValorIss>50.00</ValorIss><Aliquota>5.00</Aliquota>", null)]
        [InlineData("2", "2", "RS", "", "<ValorServicos>1000.00</ValorServicos></Valores>", "<Aliquota>")]
        [InlineData("2", "1", "RS", "", "<ValorIss>50.00</ValorIss><Aliquota>5.00</Aliquota>", null)]
        [InlineData("1", "2", "EX", "", "<Tomador><RazaoSocial>Maria da Silva</RazaoSocial>", "<IdentificacaoTomador>")]
        public void Regras_do_lote_enviado(string optante, string issRetido, string uf, string configuracoes, string enviado, string ausente)
        {
            using (Ambiente a = new Ambiente(configuracoes))
            {
                // With no settings, ValorIss 50.00 and Aliquota 5.00 are sent, except that optant
                // 2 with ISS flag 2 drops Aliquota. naoEnviaTagIssAliq also drops Aliquota, and
                // simplesNacAliqISS sends 2.5 with no ValorIss. State EX sends the taker without
                // IdentificacaoTomador.
                a.Executa("EnviarLoteRps", "lote.xml", "<OptanteSimplesNacional>1<", "<OptanteSimplesNacional>" + optante + "<", "<IssRetido>2<", "<IssRetido>" + issRetido + "<", "<Uf>RS<", "<Uf>" + uf + "<");

                string declaracao = a.Servico.Notas[0].Declaracao;
                Assert.Contains(enviado, declaracao);
                if (ausente != null)
                    Assert.DoesNotContain(ausente, declaracao);
            }
        }

        [Fact]
        public void Rps_reenviado_responde_a_lista_de_mensagens()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Executa("EnviarLoteRps", "lote.xml");
                // Sending the same sample twice repeats RPS 1 series A. The second call gets error
                // E10 instead of a lot number, and no second note is kept.
                string resposta = a.Executa("EnviarLoteRps", "lote.xml");

                Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS 1 serie A ja informado.</Mensagem><Correcao>", resposta);
                Assert.DoesNotContain("<NumeroLote>", resposta);
                Assert.Single(a.Servico.Notas);
            }
        }

        [Fact]
        public void Lote_sem_discriminacao_e_recusado_pelo_schema()
        {
            using (Ambiente a = new Ambiente())
            {
                // Replacing the Discriminacao element with empty text makes the sample fail schema
                // validation. The exception leaves Executa before any note is stored.
                Assert.Throws<XmlSchemaValidationException>(() => a.Executa("EnviarLoteRpsSincrono", "lote.xml", "<Discriminacao>Suporte tecnico em informatica</Discriminacao>", ""));
                Assert.Empty(a.Servico.Notas);
            }
        }
    }
}
