/*
 * Adapts the program's generic NFS-e request objects to one municipal web service. Each sending
 * operation loads a numeric offset from configuration, converts the request into the
 * nfse_cidades_rtc types and serializes it with XmlSerializer. It then signs the XML, validates it
 * against the schema, calls the SOAP proxy and reduces the reply to a common response XML returned
 * through the ref string. Successful issues are written as line-based text files under a relative
 * lotes folder, and the three consultation operations answer only from those files, without
 * calling the service. Instance fields carry the offset, the computed numbers and the raw reply
 * between the steps of a call.
 */
namespace plugins
{
    using System;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Security.Cryptography.X509Certificates;
    using nfsecomum;
    using Funcoes;
    using proxy_cidades_rtc;
    using nfse_cidades_rtc;

    /// <summary>
    /// Every public operation takes the request object, the endpoint URL and an optional
    /// certificate, and writes its result into the ref resposta string. In the two lot-sending
    /// operations, failures while reading the service reply become an E98 message, but failures in
    /// conversion, signing, validation or the web call itself are not caught and reach the caller.
    /// The cancellation and consultation operations catch nothing of that kind.
    /// </summary>
    public class plugin_cidades_rtc : IPluginSolucao
    {
        /// <summary>
        /// Raw reply text of the last web service call, kept before any prefix stripping. It ends
        /// every lotes file, and the consultation methods rebuild it from those files before
        /// handing it to GravaXmlPrefeitura.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Note number handed to GravaXmlPrefeitura. It is assigned by the consultation methods and
        /// by a successful cancellation, and is read only by the non-empty checks that guard those
        /// GravaXmlPrefeitura calls.
        /// </summary>
        private string gsNumeroNota = "";
        /// <summary>
        /// Offset read from the FormatacaoNumero configurator entry, or 0 when that entry is absent
        /// or not numeric. It is added to every outgoing RPS number and, unless the note-number
        /// configuration check returns true, to outgoing NFS-e numbers; it is subtracted from NFS-e
        /// numbers found in replies. Example: with offset 1000, RPS 57 is sent as 1057.
        /// </summary>
        private long giFormatacaoNumero;
        /// <summary>
        /// Last RPS number computed by ConverteEnviarLoteRpsEnvio, which is the source number plus
        /// the offset; within that loop it also becomes the lot number.
        /// </summary>
        private long giNumeroRPS;
        /// <summary>
        /// NFS-e number after the offset is handled. In replies the offset is taken off the
        /// service's number; in ConverteCancelarNfseEnvio it holds the outgoing number after the
        /// offset was added.
        /// </summary>
        private long giNumeroNfse;
        /// <summary>
        /// Value reported by Versao to the host program.
        /// </summary>
        const string VERSAONOVA = "1";
        /// <summary>
        /// Tag appended to the first log line of each operation.
        /// </summary>
        const string VERSAO = "v1 07/01/2025";
        /// <summary>
        /// Target namespace passed to ValidadorXml together with the nfse_cidades_rtc.xsd schema
        /// name before every send.
        /// </summary>
        const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header XML sent as the first argument of every proxy call. It declares data version
        /// 2.00, while the lot body is serialized with versao 2.01 and the cancellation
        /// confirmation built below also says 2.01.
        /// </summary>
        const string CABECALHO = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><ns2:cabecalho xmlns=""http://www.w3.org/2000/09/xmldsig#"" xmlns:ns2=""http://www.abrasf.org.br/nfse.xsd"" versao=""2.00""><ns2:versaoDados>2.00</ns2:versaoDados></ns2:cabecalho>";

        /// <summary>
        /// Reports the plugin interface version through the ref parameter. This is VERSAONOVA, not
        /// the VERSAO log tag.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        /// <summary>
        /// Fills both endpoint addresses. The caller picks one and passes it as url to the sending
        /// operations, which also use its https prefix to decide whether to attach the client
        /// certificate.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://govdigital.com.br/ws/SIGLAMUNICIPIO";
            homologacao = "https://homolog.govdigital.com.br/ws/SIGLAMUNICIPIO";       
        }

        /// <summary>
        /// Certificate validation callback signature: it logs the server certificate name and
        /// accepts the certificate only when the SSL policy check reported no errors.
        /// </summary>
        private static bool ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one lot. The lot is always converted and serialized first. If the configurator
        /// entry opsubstituirnf is non-empty and the serialized lot contains an RpsSubstituido
        /// element, the call becomes a substitution through SubstituirNfse when the entry is
        /// exactly "sim", or an immediate E98 reply for any other value. Otherwise the lot goes to
        /// RecepcionarLoteRpsSincrono. On success the note data is stored in lotes files that the
        /// consultation methods read later.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroEnviarLoteRps " + VERSAO);

		    // Must run before the conversion, which adds giFormatacaoNumero to the RPS numbers.
		    // The returned bool is ignored, so a missing or invalid entry leaves the offset at 0.
		    FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            // The converted lot is serialized even when the substitution branch is taken, because
            // that branch is chosen by searching this serialized text.
            nfse_cidades_rtc.EnviarLoteRpsEnvio input = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            // 512000 is only the initial capacity; the MemoryStream grows if the serialized lot is
            // larger.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(typeof(nfse_cidades_rtc.EnviarLoteRpsEnvio));
		 
            serializer.Serialize(stream, input);

            // Serialize leaves the position at the end of the stream, so it is rewound before the
            // whole content is copied into the byte array.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            // XmlSerializer writes to a Stream in UTF-8 by default, so UTF-8 decoding gives back
            // the XML text together with its declaration.
            string msg = Encoding.UTF8.GetString(buffer);
            // Plain text replacement of every occurrence, which renames both the opening and the
            // closing root tags to EnviarLoteRpsSincronoEnvio, the root sent to
            // RecepcionarLoteRpsSincrono.
            msg = msg.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
			
            // Certificate details are only logged here; the signing happens later, inside
            // whichever branch runs.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
            }
			
			// Per-taxpayer configurator entry keyed by the lot's CpfCnpj. It decides whether a lot
			// that replaces an earlier RPS is sent as a substitution.
			string strOpSubstituirNf = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "opsubstituirnf");
			// XmlSerializer omits a null RpsSubstituido, so the substring appears only when
			// ConverteEnviarLoteRpsEnvio copied a replaced-RPS reference for at least one RPS. An
			// empty entry skips this branch, and the lot is then sent normally even if it carries
			// RpsSubstituido.
			if (strOpSubstituirNf != "" && msg.Contains("RpsSubstituido") ) {
			    // Exact, case-sensitive comparison: "Sim" or " sim" fall through to the E98 reply
			    // below.
			    if (("sim").Equals(strOpSubstituirNf)) {
				    Log.WriteLine("OPERAÇÃO SubstituirNfseEnvio!");
                    nfse_cidades_rtc.SubstituirNfseEnvio inputSubst;
                    // Builds a separate SubstituirNfseEnvio from the generic lot. On this path it
                    // replaces msg entirely, so the lot XML serialized above is not sent.
                    inputSubst = ConverteSubstituirNfse(envio.EnviarLoteRpsEnvio);

                    System.IO.Stream streamSubst = new System.IO.MemoryStream(512000);
                    System.Xml.Serialization.XmlSerializer serializerSubst = new XmlSerializer(typeof(nfse_cidades_rtc.SubstituirNfseEnvio));		 
                    serializerSubst.Serialize(streamSubst, inputSubst);
                    streamSubst.Seek(0, System.IO.SeekOrigin.Begin);
                    byte[] bufferSubst = new byte[streamSubst.Length];
                    streamSubst.Read(bufferSubst, 0, (int)streamSubst.Length);

                    // No root renaming is done here, unlike on the lot path; the serialized
                    // SubstituirNfseEnvio root is sent as it is.
                    msg = Encoding.UTF8.GetString(bufferSubst);
			        Log.WriteLine("ENVIO SUBSTITUIÇÃO convertido\r\n" + msg);

                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(msg);
      
                    if (certificado != null)
                    {
                        // Three signatures, one for each element with an Id attribute. All three
                        // Ids hold the lot number set by ConverteSubstituirNfse. Without a
                        // certificate the XML is sent unsigned.
                        AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref xml);
                        AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xml);
                        AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xml);
                    }

                    // Read back after signing, so that msg carries what the signer added to the
                    // document.
                    msg = xml.OuterXml;
                    Log.WriteLine("ENVIO assinado\r\n" + msg);
                    // Runs after signing, so the document checked against the schema is the one
                    // that is sent. Any exception from the validator is not caught here.
                    ValidadorXml.ValidaXML(NAMESPACE, "nfse_cidades_rtc.xsd", xml);
                    Log.WriteLine("VALIDOU O XML");

                    // Generated SOAP proxy. Its Url is replaced by the caller's url, so the same
                    // code serves both endpoints from RetornaURLs.
                    NfseServiceImplPctuService wsGov = new NfseServiceImplPctuService();
                    wsGov.Url = url;
                    // Turns off the HTTP 100-Continue handshake. Like SecurityProtocol below, this
                    // is a static ServicePointManager setting and applies to every later
                    // connection in the process.
                    System.Net.ServicePointManager.Expect100Continue = false;
                    // Combined set of allowed protocols, assigned to the process-wide
                    // ServicePointManager on the next line.
                    System.Net.SecurityProtocolType dwSecurityFlags = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.SecurityProtocol = dwSecurityFlags;

                    // The client certificate is attached only for https URLs; for other schemes
                    // the request goes out without it.
                    if (url.StartsWith("https"))
                    {
                        wsGov.ClientCertificates.Add(certificado);
                    }
                    // chama o metodo da prefeitura
                    resposta = wsGov.SubstituirNfse(CABECALHO, msg);

                    Log.WriteLine("RESPOSTA\r\n" + resposta);
                    // Raw reply saved before the prefix stripping below, so the lotes files keep
                    // the text exactly as it was received.
                    gsXmlPrefeitura = resposta;
                    // trata o resultado
                    XmlDocument doc = new XmlDocument();
                    XmlNodeList numRetorno = null;
                    XmlNodeList dRetorno = null;
                    XmlNodeList nNotas = null;
                    string sErrosDoLote = "";
                    // Everything that reads the reply is inside this try. A malformed reply, a
                    // missing element or a non-numeric number ends in the E98 reply of the catch.
                    try
                    {
                       // GetElementsByTagName(string) matches the qualified name, so removing the
                       // ns2: prefix lets the lookups below find ns2:CompNfse and the others by
                       // their plain names. Only ns2 is stripped on this path.
                       resposta = resposta.Replace("ns2:", "");
                        doc.LoadXml(resposta);
                        numRetorno = doc.GetElementsByTagName("NumeroLote");
                        dRetorno = doc.GetElementsByTagName("DataRecebimento");
                        // The presence of any CompNfse element is the only success test. Without
                        // one, control goes to the MensagemRetorno extraction.
                        nNotas = doc.GetElementsByTagName("CompNfse");

                        if (nNotas != null && nNotas.Count > 0)
                        {
                            Log.WriteLine("Nota efetivada");
                            // The "*" overload matches by local name in any namespace. An
                            // XmlNodeList index past the end returns null, so a reply with fewer
                            // elements than the indexes used below raises a NullReferenceException
                            // and lands in the catch.
                            XmlNodeList codRetorno = doc.GetElementsByTagName("CodigoVerificacao", "*");
                            XmlNodeList nroNfs = doc.GetElementsByTagName("Numero", "*");
                            // On this path the NFS-e number comes from InfNfse entries. Index 1
                            // supplies the number and index 0 supplies the key line, each taken
                            // from the element's first child.
                            XmlNodeList idNota = doc.GetElementsByTagName("InfNfse", "*");
                            XmlNodeList dtNota = doc.GetElementsByTagName("DataEmissao", "*");

                            // Relative path, resolved against the process's current directory, as
                            // are all lotes files read and written in this class.
                            if (!System.IO.Directory.Exists("lotes"))
                                System.IO.Directory.CreateDirectory("lotes");

                            // GRAVA O ARQUIVO COM A CHAVE - RPS X NFSE PARA CONSULTA
                            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                                giNumeroNfse = long.Parse(idNota[1].FirstChild.InnerText);
                            else
                                giNumeroNfse = long.Parse(idNota[1].FirstChild.InnerText) - giFormatacaoNumero;

                            // Local clock time of receipt. It is written as the return date, and
                            // the consultations later show it as the note's DataEmissao.
                            DateTime tDataRetorno = System.DateTime.Now;

                            string arq = "";
                            // The key is cnpj.rps.série. Parsing the RPS number through long drops
                            // leading zeros: "00057" with série A gives cnpj.57.A, the same key
                            // that BeltaroConsultarNfseRps and BuscaNfCancelar rebuild.
                            arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                            // StreamWriter(path) creates or overwrites the file. Unlike the lot
                            // path, eight data lines come before the raw reply here, and the
                            // consultations report the eighth line, the key, inside
                            // NfseSubstituida.
                            System.IO.StreamWriter file = new System.IO.StreamWriter(@"lotes\" + arq);
                            // numero do lote
                            file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                            // serie do lote
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                            // tipo do lote
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                            // data emissao
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                            // data retorno
                            file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                            // numero da nota
                            file.WriteLine(giNumeroNfse);
                            // codigo de verificação
                            file.WriteLine(codRetorno[1].InnerText);
                            // chave
                            file.WriteLine(long.Parse(idNota[0].FirstChild.InnerText) - (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item) ? 0 : giFormatacaoNumero));
                            // xml da prefeitura
                            file.WriteLine(gsXmlPrefeitura);
                            file.Close();

                            // GRAVA COM NUMERO NOTA
                            arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();
                            // Second copy, keyed by cnpj plus the offset-free NFS-e number; this
                            // is the key that BeltaroConsultarNfse opens.
                            file = new System.IO.StreamWriter(@"lotes\" + arq);
                            // numero do lote
                            file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                            // serie do lote
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                            // tipo do lote
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                            // data emissao
                            file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                            // data retorno
                            file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                            // numero da nota
                            file.WriteLine(giNumeroNfse);
                            // codigo de verificação
                            file.WriteLine(codRetorno[1].InnerText);
                            // chave
                            file.WriteLine(long.Parse(idNota[0].FirstChild.InnerText) - (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item) ? 0 : giFormatacaoNumero));
                            // xml da prefeitura
                            file.WriteLine(gsXmlPrefeitura);
                            file.Close();

                            // Success reply: NumeroLote carries the NFS-e number, DataRecebimento
                            // the RPS emission date, and Protocolo the rps.série pair. Joined with
                            // the CNPJ, that pair is the name of the first file written above, so
                            // BeltaroConsultarLoteRps can find it.
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse.ToString() + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "</Protocolo></EnviarLoteRpsResposta>";
                        }
                        else
                        {
                            Log.WriteLine("Nota não efetivada");

                            // Rejected substitution: each MensagemRetorno, matched by local name
                            // in any namespace, is rebuilt with only Codigo, Mensagem and
                            // Correcao.
                            XmlNodeList lErros = doc.GetElementsByTagName("MensagemRetorno", "*");

                            if (lErros != null && lErros.Count > 0)
                            {
                                for (int i = 0; i < lErros.Count; i++)
                                {
                                    System.Xml.XmlNode n = lErros[i];
                                    Log.WriteLine("erro: " + n.InnerText);
                                    string sCodigo = "", sMensagem = "", sCorreccao = "";

                                    // Children are matched by LocalName, so they are found whether
                                    // or not a prefix remained; a missing child leaves its value
                                    // empty.
                                    foreach (XmlNode c in n.ChildNodes)
                                    {
                                        if (c.LocalName.Equals("Codigo"))
                                            sCodigo = c.InnerText;
                                        else if (c.LocalName.Equals("Mensagem"))
                                            sMensagem = c.InnerText;
                                        else if (c.LocalName.Equals("Correcao"))
                                            sCorreccao = c.InnerText;
                                    }
                                    // Correcao is emitted only when it has non-blank text. The
                                    // values are concatenated into the markup as they were read.
                                    sErrosDoLote += "<MensagemRetorno><Codigo>" + sCodigo + "</Codigo><Mensagem>" + sMensagem + "</Mensagem>" + (sCorreccao.Trim().Length > 0 ? "<Correcao>" + sCorreccao + "</Correcao>" : "") + "</MensagemRetorno>";
                                }
                            }
                            // With no MensagemRetorno at all, this produces an empty
                            // ListaMensagemRetorno rather than an error code.
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + sErrosDoLote + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine("ERRO: " + ex.ToString());
                        // The reply is embedded with its angle brackets turned into '-', so it can
                        // sit inside Correcao without breaking the markup. At this point resposta
                        // may already have its ns2 prefixes removed.
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem><Correcao>" + resposta.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }  
                }
                else
                {
				  // Reached when the entry is set but is not exactly "sim"; nothing is sent to the
				  // service.
				  Log.WriteLine("OPERAÇÃO DE SUBSTITUIÇÃO COM PARAMETRO NO CONFIGURADOR INVÁLIDO. CASO USE A OPERAÇÃO, COLOCAR VALOR: sim ");
				  resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Operação de substituição com parâmetro opsubstituirnf inválido no configurador</Mensagem><Correcao>Caso use a operação, colocar valor: sim</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
				}
			}
			else {
                // Normal lot path: the renamed lot XML from above is sent without substitution.
                Log.WriteLine("ENVIO convertido\r\n" + msg);

			    XmlDocument xml = new XmlDocument();
                xml.LoadXml(msg);
      
                if (certificado != null)
                {
                    // InfDeclaracaoPrestacaoServico is signed before LoteRps. With no certificate
                    // the lot goes out unsigned.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xml);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xml);
                }

                msg = xml.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + msg);
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_cidades_rtc.xsd", xml);

                NfseServiceImplPctuService wsGov = new NfseServiceImplPctuService();
                wsGov.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.SecurityProtocolType dwSecurityFlags = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.SecurityProtocol = dwSecurityFlags;

                if (url.StartsWith("https"))
                {
                    wsGov.ClientCertificates.Add(certificado);
                }
                // chama o metodo da prefeitura
                resposta = wsGov.RecepcionarLoteRpsSincrono(CABECALHO, msg);

                Log.WriteLine("RESPOSTA\r\n" + resposta);
                gsXmlPrefeitura = resposta;
                // trata o resultado
                XmlDocument doc = new XmlDocument();
                XmlNodeList numRetorno = null;
                XmlNodeList dRetorno = null;
                XmlNodeList pRetorno = null;
                XmlNodeList nNotas = null;
                string sErrosDoLote = "";
                try
                {
                    // Both ns2: and ns3: prefixes are removed here, so the name lookups work
                    // whichever of the two prefixes the reply uses.
                    resposta = resposta.Replace("ns2:", "");
                    resposta = resposta.Replace("ns3:", "");
                    doc.LoadXml(resposta);
                    // Protocolo from the reply becomes part of a file name below and is echoed
                    // back as the Protocolo of the success reply.
                    pRetorno = doc.GetElementsByTagName("Protocolo");
                    numRetorno = doc.GetElementsByTagName("NumeroLote");
                    dRetorno = doc.GetElementsByTagName("DataRecebimento");
                    nNotas = doc.GetElementsByTagName("CompNfse");

                    // Same success test as on the substitution path: any CompNfse element.
                    if (nNotas != null && nNotas.Count > 0)
                    {
                        Log.WriteLine("Nota efetivada");
                        XmlNodeList codRetorno = doc.GetElementsByTagName("CodigoVerificacao", "*");
                        // The first element named Numero anywhere in the reply, in document order,
                        // is taken as the NFS-e number.
                        XmlNodeList nroNfs = doc.GetElementsByTagName("Numero", "*");

                        if (!System.IO.Directory.Exists("lotes"))
                            System.IO.Directory.CreateDirectory("lotes");

                        // GRAVA O ARQUIVO COM A CHAVE - RPS X NFSE PARA CONSULTA
                        if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                            giNumeroNfse = long.Parse(nroNfs[0].InnerText);
                        else
                            giNumeroNfse = long.Parse(nroNfs[0].InnerText) - giFormatacaoNumero;

                        string arq = "";
                        // First record, keyed by cnpj.protocolo and opened by
                        // BeltaroConsultarLoteRps. The protocol text is used unchanged in the file
                        // name.
                        arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + pRetorno[0].InnerText;
                        DateTime tDataRetorno = System.DateTime.Now;
                        // Seven data lines followed by the raw reply. Here the eighth line read
                        // back is the first line of the reply itself, so the consultations rejoin
                        // it with the rest.
                        System.IO.StreamWriter file = new System.IO.StreamWriter(@"lotes\" + arq);
                        // numero do lote
                        file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        // serie do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        // tipo do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        // data emissao
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // data retorno
                        file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // numero da nota
                        file.WriteLine(giNumeroNfse);
                        // codigo de verificação
                        file.WriteLine(codRetorno[0].InnerText);
                        // xml da prefeitura
                        file.WriteLine(gsXmlPrefeitura);
                        file.Close();

                        // GRAVA COM RPS;SERIE.TIPO
                        arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                        // Same content keyed by cnpj.rps.série, with leading zeros dropped from
                        // the RPS number, for BeltaroConsultarNfseRps and BuscaNfCancelar.
                        file = new System.IO.StreamWriter(@"lotes\" + arq);
                        // numero do lote
                        file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        // serie do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        // tipo do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        // data emissao
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // data retorno
                        file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // numero da nota
                        file.WriteLine(giNumeroNfse);
                        // codigo de verificação
                        file.WriteLine(codRetorno[0].InnerText);
                        // xml da prefeitura
                        file.WriteLine(gsXmlPrefeitura);
                        file.Close();

                        // GRAVA COM NUMERO NOTA
                        arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();
                        // Third copy, keyed by the offset-free NFS-e number, for
                        // BeltaroConsultarNfse.
                        file = new System.IO.StreamWriter(@"lotes\" + arq);
                        // numero do lote
                        file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        // serie do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        // tipo do lote
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        // data emissao
                        file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // data retorno
                        file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                        // numero da nota
                        file.WriteLine(giNumeroNfse);
                        // codigo de verificação
                        file.WriteLine(codRetorno[0].InnerText);
                        // xml da prefeitura
                        file.WriteLine(gsXmlPrefeitura);
                        file.Close();

                        // Unlike the substitution reply, Protocolo here is the service's own
                        // protocol, which matches the name of the first file.
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse.ToString() + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + pRetorno[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    else
                    {
                        Log.WriteLine("Nota não efetivada");

                        // Rejected lot: MensagemRetorno entries are flattened to Codigo, Mensagem
                        // and an optional Correcao, as on the substitution path.
                        XmlNodeList lErros = doc.GetElementsByTagName("MensagemRetorno", "*");

                        if (lErros != null && lErros.Count > 0)
                        {
                            for (int i = 0; i < lErros.Count; i++)
                            {
                                System.Xml.XmlNode n = lErros[i];
                                Log.WriteLine("erro: " + n.InnerText);
                                string sCodigo = "", sMensagem = "", sCorreccao = "";

                                foreach (XmlNode c in n.ChildNodes)
                                {
                                    if (c.LocalName.Equals("Codigo"))
                                        sCodigo = c.InnerText;
                                    else if (c.LocalName.Equals("Mensagem"))
                                        sMensagem = c.InnerText;
                                    else if (c.LocalName.Equals("Correcao"))
                                        sCorreccao = c.InnerText;
                                }
                                sErrosDoLote += "<MensagemRetorno><Codigo>" + sCodigo + "</Codigo><Mensagem>" + sMensagem + "</Mensagem>" + (sCorreccao.Trim().Length > 0 ? "<Correcao>" + sCorreccao + "</Correcao>" : "") + "</MensagemRetorno>";
                            }
                        }
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + sErrosDoLote + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("ERRO: " + ex.ToString());
                    // Same E98 reply as the other catch, with the raw reply folded into Correcao;
                    // only the message text differs, pointing to the logs.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote. Favor verificar os logs</Mensagem><Correcao>" + resposta.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }        
            }
        }

        /// <summary>
        /// Always sends the converted lot through RecepcionarLoteRpsSincrono with no substitution
        /// branch, makes one call, and on success stores the same three lotes files as the lot path
        /// of BeltaroEnviarLoteRps.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);

		    // Loaded before the conversion for the same reason as in BeltaroEnviarLoteRps: the
		    // offset is added to the RPS numbers there.
		    FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            nfse_cidades_rtc.EnviarLoteRpsEnvio input = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(typeof(nfse_cidades_rtc.EnviarLoteRpsEnvio));
		 
            serializer.Serialize(stream, input);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            // The root is renamed to EnviarLoteRpsSincronoEnvio by plain text replacement, as in
            // BeltaroEnviarLoteRps.
            string msg = Encoding.UTF8.GetString(buffer).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            Log.WriteLine("ENVIO convertido\r\n" + msg);

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(msg);
      
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Signing differs from BeltaroEnviarLoteRps: the first call names Rps and passes
                // InfDeclaracaoPrestacaoServico as a fourth argument, then LoteRps is signed.
                // Without a certificate nothing is signed.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xml);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xml);
            }

            msg = xml.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + msg);
            // The document is checked against the schema after signing, so the signed form is what
            // gets validated.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_cidades_rtc.xsd", xml);

            NfseServiceImplPctuService wsGov = new NfseServiceImplPctuService();
            wsGov.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.SecurityProtocolType dwSecurityFlags = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol = dwSecurityFlags;

            if (url.StartsWith("https"))
            {
                wsGov.ClientCertificates.Add(certificado);
            }
            // chama o metodo da prefeitura
            resposta = wsGov.RecepcionarLoteRpsSincrono(CABECALHO, msg);

            Log.WriteLine("RESPOSTA\r\n" + resposta);
            // Raw reply kept before stripping; it ends every file written below.
            gsXmlPrefeitura = resposta;
            // trata o resultado
            XmlDocument doc = new XmlDocument();
            XmlNodeList numRetorno = null;
            XmlNodeList dRetorno = null;
            XmlNodeList pRetorno = null;
            XmlNodeList nNotas = null;
            string sErrosDoLote = "";
            try
            {
                // Both prefixes are stripped so that the plain-name lookups match.
                resposta = resposta.Replace("ns2:", "");
                resposta = resposta.Replace("ns3:", "");
                doc.LoadXml(resposta);
                pRetorno = doc.GetElementsByTagName("Protocolo");
                numRetorno = doc.GetElementsByTagName("NumeroLote");
                dRetorno = doc.GetElementsByTagName("DataRecebimento");
                nNotas = doc.GetElementsByTagName("CompNfse");

                if (nNotas != null && nNotas.Count > 0)
                {
                    // The verification code is read first and logged at once, so a CompNfse
                    // without a CodigoVerificacao fails here with a NullReferenceException and
                    // goes to the catch.
                    XmlNodeList codRetorno = doc.GetElementsByTagName("CodigoVerificacao", "*");
                    Log.WriteLine("Nota efetivada - código verificação = " + codRetorno[0].InnerText);
                    // The first Numero in the document is the NFS-e number, and the offset is
                    // removed below unless the configuration check returns true. Example: service
                    // number 1057 with offset 1000 is stored and reported as 57.
                    XmlNodeList nroNfs = doc.GetElementsByTagName("Numero", "*");

                    if (!System.IO.Directory.Exists("lotes"))
                        System.IO.Directory.CreateDirectory("lotes");

                    // GRAVA O ARQUIVO COM A CHAVE - RPS X NFSE PARA CONSULTA
                    if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                        giNumeroNfse = long.Parse(nroNfs[0].InnerText);
                    else
                        giNumeroNfse = long.Parse(nroNfs[0].InnerText) - giFormatacaoNumero;

                    string arq = "";
                    // Key cnpj.protocolo, read later by BeltaroConsultarLoteRps.
                    arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + pRetorno[0].InnerText;
                    DateTime tDataRetorno = System.DateTime.Now;
                    // Each of the three writers creates or overwrites its file. The layout is
                    // seven data lines followed by the raw reply.
                    System.IO.StreamWriter file = new System.IO.StreamWriter(@"lotes\" + arq);
                    // numero do lote
                    file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    // serie do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    // tipo do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    // data emissao
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // data retorno
                    file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // numero da nota
                    file.WriteLine(giNumeroNfse);
                    // codigo de verificação
                    file.WriteLine(codRetorno[0].InnerText);
                    // xml da prefeitura
                    file.WriteLine(gsXmlPrefeitura);
                    file.Close();

                    // GRAVA COM RPS;SERIE.TIPO
                    arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    // Same record keyed by cnpj.rps.série, with the RPS number normalized through
                    // long.
                    file = new System.IO.StreamWriter(@"lotes\" + arq);
                    // numero do lote
                    file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    // serie do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    // tipo do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    // data emissao
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // data retorno
                    file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // numero da nota
                    file.WriteLine(giNumeroNfse);
                    // codigo de verificação
                    file.WriteLine(codRetorno[0].InnerText);
                    // xml da prefeitura
                    file.WriteLine(gsXmlPrefeitura);
                    file.Close();

                    // GRAVA COM NUMERO NOTA
                    arq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();
                    // Same record keyed by the offset-free note number.
                    file = new System.IO.StreamWriter(@"lotes\" + arq);
                    // numero do lote
                    file.WriteLine(long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    // serie do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    // tipo do lote
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    // data emissao
                    file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // data retorno
                    file.WriteLine(tDataRetorno.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // numero da nota
                    file.WriteLine(giNumeroNfse);
                    // codigo de verificação
                    file.WriteLine(codRetorno[0].InnerText);
                    // xml da prefeitura
                    file.WriteLine(gsXmlPrefeitura);
                    file.Close();

                    // The success reply points back to these files: Protocolo matches the first
                    // file's name, and NumeroLote carries the offset-free note number.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse.ToString() + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + pRetorno[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    XmlNodeList lErros = doc.GetElementsByTagName("MensagemRetorno", "*");

                    // Logs the count and the first message's text before the check below.
                    // GetElementsByTagName returns an empty list when nothing matches.
                    Log.WriteLine("Lista erros : " + lErros.Count + "|" + (lErros.Count > 0 ? lErros[0].InnerText : ""));
                    if (lErros != null && lErros.Count > 0)
                    {
                        for (int i = 0; i < lErros.Count; i++)
                        {
                            System.Xml.XmlNode n = lErros[i];
                            Log.WriteLine("erro: " + n.InnerText);
                            string sCodigo = "", sMensagem = "", sCorreccao = "";

                            foreach (XmlNode c in n.ChildNodes)
                            {
                                if (c.LocalName.Equals("Codigo"))
                                    sCodigo = c.InnerText;
                                else if (c.LocalName.Equals("Mensagem"))
                                    sMensagem = c.InnerText;
                                else if (c.LocalName.Equals("Correcao"))
                                    sCorreccao = c.InnerText;
                            }
                            sErrosDoLote += "<MensagemRetorno><Codigo>" + sCodigo + "</Codigo><Mensagem>" + sMensagem + "</Mensagem>" + (sCorreccao.Trim().Length > 0 ? "<Correcao>" + sCorreccao + "</Correcao>" : "") + "</MensagemRetorno>";
                        }
                    }
                    // An empty ListaMensagemRetorno results when the reply has neither CompNfse
                    // nor MensagemRetorno.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + sErrosDoLote + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERRO: " + ex.ToString());
                // Fixed E98 reply that, unlike BeltaroEnviarLoteRps, does not embed the raw reply;
                // it points to the log, where the raw reply was written above.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem><Correcao>Verificar o log para identificação do retorno da prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Answers from the lotes file named cnpj.protocolo without any service call. Situacao is
        /// always 4, and the stored fields are placed into one CompNfse.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroConsultarLoteRps " + VERSAO);

            // The protocol must match a name written by a sending operation: the service protocol
            // on the lot path, or rps.série on the substitution path.
            string arq = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            // A missing record throws FileNotFoundException to the caller.
            System.IO.StreamReader file = new System.IO.StreamReader(@"lotes\" + arq);
            // numero do rps
            string nRPS = file.ReadLine();
            // serie do lote
            string seRps = file.ReadLine();
            // tipo do lote
            string tpRps = file.ReadLine();
            // data emissao
            string dEmis = file.ReadLine();
            // data retorno
            string dRet = file.ReadLine();
            // numero da nota
            string nNFS = file.ReadLine();
            // codigo de verificação
            string cVer = file.ReadLine();
            // xml da prefeitura
            string xmlP = file.ReadLine();
            // The eighth line is either the first line of the stored reply, which starts with '<',
            // or the extra key line of a substitution record. ReadLine splits the stored XML at
            // its line breaks, so the first line is rejoined with a new line and ReadToEnd.
            try
            {gsXmlPrefeitura = (xmlP.StartsWith("<") ? xmlP + Environment.NewLine : "") + file.ReadToEnd();
                gsNumeroNota = nNFS;
            }
            catch { }
            string strXmlSubst = "";
            // A non-XML eighth line is the key written on the substitution path, and it is
            // reported inside NfseSubstituida.
            if (!xmlP.StartsWith("<"))
            {
                strXmlSubst = "<NfseSubstituida>" + xmlP + "</NfseSubstituida>";
            }
            file.Close();
			
			// Assembled by concatenation from the file's strings. Numero is the stored note
			// number, DataEmissao the local time the record was written, Competencia repeats the
			// RPS emission date, and Status is fixed at 0.
			resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nNFS + "</Numero><CodigoVerificacao>" + cVer+ "</CodigoVerificacao><DataEmissao>" + dRet + "</DataEmissao>" + strXmlSubst + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nRPS + "</Numero><Serie>"+ seRps +"</Serie><Tipo>"+tpRps+"</Tipo></IdentificacaoRps><DataEmissao>"+dEmis+"</DataEmissao> <Status>0</Status></Rps><Competencia>" + dEmis + "</Competencia> </InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
            // GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                // Hands the rebuilt raw reply to GravaXmlPrefeituraConsulta together with the note
                // number read from the file.
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }

        }

        /// <summary>
        /// Looks the record up by RPS number and série instead of by protocol, and returns the same
        /// fields under ConsultarNfseRpsResposta, without ListaNfse or Situacao.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroConsultarNfseRps " + VERSAO);

            // Normalizes the RPS number the same way as the writers, so "00057" and "57" with
            // série A both open cnpj.57.A. A non-numeric number throws FormatException.
            string arq = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero).ToString() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            System.IO.StreamReader file = new System.IO.StreamReader(@"lotes\" + arq);
            // numero do rps
            string nRPS = file.ReadLine();
            // serie do lote
            string seRps = file.ReadLine();
            // tipo do lote
            string tpRps = file.ReadLine();
            // data emissao
            string dEmis = file.ReadLine();
            // data retorno
            string dRet = file.ReadLine();
            // numero da nota
            string nNFS = file.ReadLine();
            // codigo de verificação
            string cVer = file.ReadLine();
            // xml da prefeitura
            string xmlP = file.ReadLine();
            try
            {
                // Same rejoining of the stored reply as in BeltaroConsultarLoteRps.
                gsXmlPrefeitura = (xmlP.StartsWith("<") ? xmlP + Environment.NewLine : "") + file.ReadToEnd();
                gsNumeroNota = nNFS;
            }
            catch { }
            string strXmlSubst = "";
            if (!xmlP.StartsWith("<"))
            {
                strXmlSubst = "<NfseSubstituida>" + xmlP + "</NfseSubstituida>";
            }
            file.Close();

            // Same fields as the lot consultation, wrapped directly in CompNfse.
            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + nNFS + "</Numero><CodigoVerificacao>" + cVer + "</CodigoVerificacao><DataEmissao>" + dRet + "</DataEmissao>" + strXmlSubst + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nRPS + "</Numero><Serie>" + seRps + "</Serie><Tipo>" + tpRps + "</Tipo></IdentificacaoRps><DataEmissao>" + dEmis + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + dEmis + "</Competencia> </InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
            // GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Looks up a single record from the initial number of the requested range. Only
        /// NumeroNfseInicial is read, so at most one note is returned.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroConsultarNfse " + VERSAO);
           
            // A number longer than 11 characters after trimming loses its first four characters.
            // Example: "123400000057" has 12 characters and becomes "00000057"; "57" is used as it
            // is. Substring is applied to the untrimmed string.
            string pseChave = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11 ? envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4) : envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial; 
            // int.Parse drops leading zeros, so the key matches cnpj.57 as written by the senders.
            // A non-numeric value or one beyond the int range throws.
            string CHAVE = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + int.Parse(pseChave).ToString();
            
            System.IO.StreamReader file = new System.IO.StreamReader(@"lotes\"+CHAVE);
            string nRPS = file.ReadLine();
            string seRps = file.ReadLine();
            string tpRps = file.ReadLine();
            string dEmis = file.ReadLine();
            string dRet = file.ReadLine();
            string nNFS = file.ReadLine();
            string cVer = file.ReadLine();
            string xmlP = file.ReadLine();
            try
            {
                gsXmlPrefeitura = (xmlP.StartsWith("<") ? xmlP + Environment.NewLine : "") + file.ReadToEnd();
                gsNumeroNota = nNFS;
            }
            catch { }
            string strXmlSubst = "";
            if (!xmlP.StartsWith("<"))
            {
                strXmlSubst = "<NfseSubstituida>" + xmlP + "</NfseSubstituida>";
            }
            file.Close();

            // Same fields as the other consultations, wrapped in ListaNfse under
            // ConsultarNfseFaixaResposta.
            resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nNFS + "</Numero><CodigoVerificacao>" + cVer + "</CodigoVerificacao><DataEmissao>" + dRet + "</DataEmissao>" + strXmlSubst + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nRPS + "</Numero><Serie>" + seRps + "</Serie><Tipo>" + tpRps + "</Tipo></IdentificacaoRps><DataEmissao>" + dEmis + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + dEmis + "</Competencia> </InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
            // GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels one NFS-e: converts the request with the offset added back, signs
        /// InfPedidoCancelamento, validates, calls CancelarNfse and rebuilds either a confirmation
        /// or a message list. Nothing here is wrapped in try/catch, so parsing or lookup failures
        /// reach the caller instead of producing an E98 reply.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_cidades_rtc BeltaroCancelarNfse " + VERSAO);

		    // Offset keyed by the CNPJ of the note being cancelled. It must be loaded before
		    // ConverteCancelarNfseEnvio uses it.
		    FormatacaoNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, ref giFormatacaoNumero);

            nfse_cidades_rtc.CancelarNfseEnvio input = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(typeof(nfse_cidades_rtc.CancelarNfseEnvio));
		 
            serializer.Serialize(stream, input);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            string msg = Encoding.UTF8.GetString(buffer);
            // Textual replacement applied to the whole serialized request before it is parsed.
            msg = msg.Replace("calcelamento", "cancelamento");
            Log.WriteLine("ENVIO convertido\r\n" + msg);

			XmlDocument xml = new XmlDocument();
            xml.LoadXml(msg);
                            
            // Only the signed case refreshes msg. When unsigned, msg is still the serialized text
            // that xml was loaded from.
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xml);
                msg = xml.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + msg);
            // The validator receives the in-memory document, whether or not it was signed.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_cidades_rtc.xsd", xml);

            NfseServiceImplPctuService wsGov = new NfseServiceImplPctuService();
            wsGov.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.SecurityProtocolType dwSecurityFlags = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol = dwSecurityFlags;
            
            if (url.StartsWith("https"))
            {
                wsGov.ClientCertificates.Add(certificado);
            }
            // The raw reply is stored in gsXmlPrefeitura right after this call, for
            // GravaXmlPrefeituraCancelamento.
            resposta = wsGov.CancelarNfse(CABECALHO, msg);
            Log.WriteLine("RESPOSTA\r\n" + resposta);
            gsXmlPrefeitura = resposta;

			// Removes this exact pair of namespace declarations when present and then the
			// prefixes, so the plain-name lookups below can match.
			resposta = resposta.Replace("xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns2=\"http://www.abrasf.org.br/nfse.xsd\"", "");
            resposta = resposta.Replace("ns2:", "");
            resposta = resposta.Replace("ns3:", "");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);

            // trata o resultado	
            XmlNodeList xRetorno = null;
            // Any MensagemRetorno means failure, even when confirmation elements are also present.
            xRetorno = doc.GetElementsByTagName("MensagemRetorno");
            if (xRetorno != null && xRetorno.Count > 0)
            {
                // retornaMesagemRetorno parses resposta again, now without prefixes.
                string erroValidacao = this.retornaMesagemRetorno(resposta);

                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + erroValidacao + "</ListaMensagemRetorno></CancelarNfseResposta>";
            }
            else
            {
                // The first element of each list is used, in document order. A missing element
                // gives null from the indexer and a NullReferenceException to the caller.
                XmlNodeList xnroNota = doc.GetElementsByTagName("Numero");
                XmlNodeList xCnpj = doc.GetElementsByTagName("Cnpj");
                XmlNodeList xInscMun = doc.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList xCodCanc = doc.GetElementsByTagName("CodigoCancelamento");
                XmlNodeList xCodMun = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList xDtHr = doc.GetElementsByTagName("DataHora");

				// Example: service number 1057 with offset 1000 and a false check gives 57 in the
				// confirmation, while gsNumeroNota keeps 1057.
				if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                    giNumeroNfse = long.Parse(xnroNota[0].InnerText);
                else
                    giNumeroNfse = long.Parse(xnroNota[0].InnerText) - giFormatacaoNumero;

                gsNumeroNota = xnroNota[0].InnerText;
                // CpfCnpj is always emitted as Cnpj, with the first Cnpj value found, whatever the
                // reply held.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + giNumeroNfse.ToString() + "</Numero><CpfCnpj><Cnpj>" + xCnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + xInscMun[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + xCodMun[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + xCodCanc[0].InnerText + "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + xDtHr[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
            }
            // GRAVAR XML PREFEITURA
            if (gsNumeroNota != "")
            {
                // Called with the service's own number, not the offset-free one.
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            } 

        } 

        /// <summary>
        /// Builds one SubstituirNfseEnvio from a lot whose RPS carry RpsSubstituido. The loop
        /// writes into the same single Rps and Pedido objects, so afterwards they hold the data of
        /// the last RPS in the lot. The number of the note to cancel comes from the lotes record of
        /// the replaced RPS.
        /// </summary>
        private nfse_cidades_rtc.SubstituirNfseEnvio ConverteSubstituirNfse(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            nfse_cidades_rtc.SubstituirNfseEnvio dest = new nfse_cidades_rtc.SubstituirNfseEnvio();
            dest.SubstituicaoNfse = new nfse_cidades_rtc.SubstituirNfseEnvioSubstituicaoNfse();
            // The lot number is reused as the Id of SubstituicaoNfse, InfPedidoCancelamento and
            // InfDeclaracaoPrestacaoServico, the three elements the caller signs.
            dest.SubstituicaoNfse.Id = orig.LoteRps.NumeroLote;
            dest.SubstituicaoNfse.Pedido = new nfse_cidades_rtc.tcPedidoCancelamento();
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new nfse_cidades_rtc.tcInfPedidoCancelamento();
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_cidades_rtc.tcIdentificacaoNfse();
            // Fixed municipality code, used again for MunicipioIncidencia below.
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = 4314407;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
            // ItemElementName is left at its default, Cnpj, the first enum member, so this value
            // is always serialized as a Cnpj element.
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            // Specified must be true, or XmlSerializer omits CodigoCancelamento.
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2; // sempre substituicão por rps 
            dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = orig.LoteRps.NumeroLote;
            dest.SubstituicaoNfse.Rps = new nfse_cidades_rtc.tcDeclaracaoPrestacaoServico();
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new nfse_cidades_rtc.tcInfDeclaracaoPrestacaoServico();
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = orig.LoteRps.NumeroLote;
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new nfse_cidades_rtc.tcInfRps();
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfse_cidades_rtc.tcIdentificacaoRps();
            // IdentificacaoRps and RpsSubstituido are created once, before the loop, and refilled
            // on each iteration.
            dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new nfse_cidades_rtc.tcIdentificacaoRps();

            // Iterates QuantidadeRps, not ListaRps.Length. Each RPS must have RpsSubstituido and a
            // lotes record for it, or BuscaNfCancelar or long.Parse throws.
            for (int i = 0; i < orig.LoteRps.QuantidadeRps; ++i)
            {    
                // Reads the stored offset-free note number of the replaced RPS and adds the offset
                // back unless the configuration check returns true. Example: RpsSubstituido
                // "00050", série A, offset 1000: the record cnpj.50.A holds 57, which is sent as
                // 1057.
                dest.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = (long.Parse(BuscaNfCancelar(orig.LoteRps.CpfCnpj.Item, long.Parse(orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero).ToString(), orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie)) + (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.LoteRps.CpfCnpj.Item) ? 0 : giFormatacaoNumero)).ToString();

                nfsetipos.tcInfRps orig_rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico orig_dps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // The new RPS number always gets the offset, so 58 becomes 1058, while
                // RpsSubstituido below is copied without it.
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (long.Parse(orig_rps.IdentificacaoRps.Numero) + giFormatacaoNumero).ToString();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = orig_rps.IdentificacaoRps.Serie;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = orig_rps.IdentificacaoRps.Tipo;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = orig_rps.DataEmissao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = orig_rps.Status;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = orig_rps.RpsSubstituido.Numero;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = orig_rps.RpsSubstituido.Serie;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = orig_rps.RpsSubstituido.Tipo;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = orig_dps.Competencia;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = orig_dps.RegimeEspecialTributacaoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = orig_dps.RegimeEspecialTributacao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = orig_dps.OptanteSimplesNacional;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = orig_dps.IncentivoFiscal;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new nfse_cidades_rtc.tcDadosServico();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new nfse_cidades_rtc.tcValoresDeclaracaoServico();
                nfsetipos.tcDadosServico orig_serv = orig_dps.Servico;
                nfsetipos.tcValoresDeclaracaoServico orig_serv_vlr = orig_dps.Servico.Valores;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = orig_serv_vlr.ValorServicos;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = orig_serv_vlr.ValorDeducoesSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = orig_serv_vlr.ValorDeducoes;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = orig_serv_vlr.ValorPisSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = orig_serv_vlr.ValorPis;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = orig_serv_vlr.ValorCofinsSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = orig_serv_vlr.ValorCofins;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = orig_serv_vlr.ValorInssSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = orig_serv_vlr.ValorInss;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = orig_serv_vlr.ValorIrSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = orig_serv_vlr.ValorIr;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = orig_serv_vlr.ValorCsllSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = orig_serv_vlr.ValorCsll;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = orig_serv_vlr.OutrasRetencoesSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = orig_serv_vlr.OutrasRetencoes;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = orig_serv_vlr.ValorIssSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = orig_serv_vlr.ValorIss;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = orig_serv_vlr.AliquotaSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = orig_serv_vlr.Aliquota;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = orig_serv_vlr.DescontoIncondicionadoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = orig_serv_vlr.DescontoIncondicionado;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = orig_serv_vlr.DescontoCondicionadoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = orig_serv_vlr.DescontoCondicionado;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido = orig_serv.IssRetido;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = orig_serv.ResponsavelRetencaoSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = orig_serv.ResponsavelRetencao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = orig_serv.ItemListaServico;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = orig_serv.CodigoCnaeSpecified;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = orig_serv.CodigoCnae;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = orig_serv.CodigoTributacaoMunicipio;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = orig_serv.Discriminacao;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = orig_serv.CodigoMunicipio;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = orig_serv.CodigoPais;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = orig_serv.ExigibilidadeISS;
                // MunicipioIncidencia is fixed here, unlike in the lot conversion, which copies
                // CodigoMunicipio. MunicipioPrestacao, PaisPrestacao, CodigoNBS and the IBSCBS
                // fields are not filled on this path.
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = 4314407;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = orig_serv.NumeroProcesso;

                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new nfse_cidades_rtc.tcIdentificacaoPrestador();
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig_dps.Prestador.InscricaoMunicipal;
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
                // ItemElementName is not set, so the prestador is serialized as Cnpj.
                dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = orig_dps.Prestador.CpfCnpj.Item;

				nfse_cidades_rtc.tcDadosTomador dest_tom;
				nfsetipos.tcDadosTomador orig_tom;

                // A tomador whose address Uf is EX, in any letter case, is treated as foreign:
                // IdentificacaoTomador is left out, while the name, address and contact are still
                // copied.
                string strEstrangeiro = "N";
                if (orig_dps.Tomador != null)
                {
                    if (orig_dps.Tomador.Endereco != null)
                    {
                        if (orig_dps.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            strEstrangeiro = "S";
                        }
                    }
                    Log.WriteLine("Estrangeiro=> " + strEstrangeiro);

                    dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new nfse_cidades_rtc.tcDadosTomador();

					dest_tom = dest.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador;
                    orig_tom = orig_dps.Tomador;

                    if (strEstrangeiro.Equals("N"))
                    {
                        if (orig_dps.Tomador.IdentificacaoTomador != null)
                        {
                            dest_tom.IdentificacaoTomador = new nfse_cidades_rtc.tcIdentificacaoTomador();
                        
                            if (orig_tom.IdentificacaoTomador.CpfCnpj != null)
                            {
                                dest_tom.IdentificacaoTomador.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
                                // Maps the choice between the two enum types by name; any value
                                // other than Cnpj becomes Cpf.
                                dest_tom.IdentificacaoTomador.CpfCnpj.ItemElementName = (orig_tom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_cidades_rtc.ItemChoiceType.Cnpj : nfse_cidades_rtc.ItemChoiceType.Cpf;
                                dest_tom.IdentificacaoTomador.CpfCnpj.Item = orig_tom.IdentificacaoTomador.CpfCnpj.Item;
                            }

                            dest_tom.IdentificacaoTomador.InscricaoMunicipal = orig_tom.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    dest_tom.RazaoSocial = orig_tom.RazaoSocial;

                    if (orig_dps.Tomador.Endereco != null)
                    {
                        dest_tom.Endereco = new nfse_cidades_rtc.tcEndereco();
                        dest_tom.Endereco.Endereco = orig_tom.Endereco.Endereco;
                        dest_tom.Endereco.Numero = orig_tom.Endereco.Numero;
                        dest_tom.Endereco.Complemento = orig_tom.Endereco.Complemento;
                        dest_tom.Endereco.Bairro = orig_tom.Endereco.Bairro;
                        dest_tom.Endereco.CodigoMunicipioSpecified = orig_tom.Endereco.CodigoMunicipioSpecified;
                        dest_tom.Endereco.CodigoMunicipio = orig_tom.Endereco.CodigoMunicipio;
                        // Cep is not copied here, unlike in ConverteEnviarLoteRpsEnvio.
                        dest_tom.Endereco.Uf = orig_tom.Endereco.Uf;
                    }

                    if (orig_dps.Tomador.Contato != null)
                    {
                        dest_tom.Contato = new nfse_cidades_rtc.tcContato();
                        dest_tom.Contato.Email = orig_tom.Contato.Email;
                        dest_tom.Contato.Telefone = orig_tom.Contato.Telefone;
                    }
                }

            }
            // Holds the data of the last loop iteration. With QuantidadeRps 0 the Rps sub-objects
            // stay empty and the Pedido has no Numero.
            return dest;
        }

        /// <summary>
        /// Maps the generic lot to the service types one RPS at a time. It adds giFormatacaoNumero
        /// to every RPS number, derives the lot number from that result, and applies configurator
        /// rules that drop or replace Aliquota and ValorIss for some tax regimes.
        /// giFormatacaoNumero must already be loaded.
        /// </summary>
        private nfse_cidades_rtc.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            nfse_cidades_rtc.EnviarLoteRpsEnvio dest = new nfse_cidades_rtc.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_cidades_rtc.tcLoteRps();
            // Fixed schema version attribute of LoteRps.
            dest.LoteRps.versao = "2.01";
            // Provisional value, overwritten in the loop with the last RPS number plus the offset.
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
            // ItemElementName stays at its default, Cnpj.
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // Sized by QuantidadeRps. If that count exceeds the source list, indexing the source
            // throws; a count of 0 gives an empty ListaRps.
            dest.LoteRps.ListaRps = new nfse_cidades_rtc.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_cidades_rtc.tcDeclaracaoPrestacaoServico();

                nfsetipos.tcInfRps orig_rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico orig_dps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_cidades_rtc.tcInfDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia = orig_dps.Competencia;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = orig_dps.OptanteSimplesNacional;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.IncentivoFiscal = orig_dps.IncentivoFiscal;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = orig_dps.RegimeEspecialTributacao;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = orig_dps.RegimeEspecialTributacaoSpecified;
                // Temporary value, replaced a few lines below by the offset-adjusted RPS number.
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = orig_rps.Id;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new nfse_cidades_rtc.tcInfRps();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = orig_rps.DataEmissao;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfse_cidades_rtc.tcIdentificacaoRps();

		        // Example: RPS "00057" with offset 1000 gives 1057 for the declaration Id, the RPS
		        // Numero and the lot number.
		        giNumeroRPS = long.Parse(orig_rps.IdentificacaoRps.Numero) + giFormatacaoNumero;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = giNumeroRPS.ToString();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = giNumeroRPS.ToString();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = orig_rps.IdentificacaoRps.Serie;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = orig_rps.IdentificacaoRps.Tipo;
				
				// Overwritten on each iteration, so the lot number ends up as the last RPS's
				// adjusted number. The LoteRps.Id set here is replaced from the source lot below.
				dest.LoteRps.NumeroLote = giNumeroRPS.ToString();
                dest.LoteRps.Id = giNumeroRPS.ToString();

                // RpsSubstituido is created only when the source has one, so XmlSerializer emits
                // it only then; that element is what BeltaroEnviarLoteRps searches for.
                if (orig_rps.RpsSubstituido != null)
                {
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new nfse_cidades_rtc.tcIdentificacaoRps();
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = orig_rps.RpsSubstituido.Numero;
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = orig_rps.RpsSubstituido.Serie;
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = orig_rps.RpsSubstituido.Tipo;
                }
                
                // The final LoteRps.Id is the source lot's Id, not the RPS number.
                dest.LoteRps.Id = orig.LoteRps.Id;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.Status = orig_rps.Status;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new nfse_cidades_rtc.tcDadosServico();

                nfsetipos.tcDadosServico orig_serv = orig_dps.Servico;
                nfsetipos.tcValoresDeclaracaoServico orig_serv_vlr = orig_dps.Servico.Valores;

                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores = new nfse_cidades_rtc.tcValoresDeclaracaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = orig_serv_vlr.ValorServicos;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = orig_serv_vlr.DescontoCondicionado;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = orig_serv_vlr.DescontoCondicionadoSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = orig_serv_vlr.DescontoIncondicionado;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = orig_serv_vlr.DescontoIncondicionadoSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = orig_serv_vlr.OutrasRetencoes;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = orig_serv_vlr.OutrasRetencoesSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = orig_serv_vlr.ValorCofins;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = orig_serv_vlr.ValorCofinsSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = orig_serv_vlr.ValorCsll;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = orig_serv_vlr.ValorCsllSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = orig_serv_vlr.ValorDeducoes;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = orig_serv_vlr.ValorDeducoesSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = orig_serv_vlr.ValorInss;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = orig_serv_vlr.ValorInssSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = orig_serv_vlr.ValorIr;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = orig_serv_vlr.ValorIrSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = orig_serv_vlr.ValorPis;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = orig_serv_vlr.ValorPisSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = orig_serv_vlr.Aliquota;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = orig_serv_vlr.AliquotaSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = orig_serv_vlr.ValorIss;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = orig_serv_vlr.ValorIssSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido = orig_serv.IssRetido;

                // Simples Nacional option Sim (1): configurator entries may override the ISS tags,
                // and a non-empty simplesNacAliqISS takes precedence over naoEnviaTagIssAliq.
                if (dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional.Equals((sbyte)nfse_cidades_rtc.tcSimNao.Sim))
                {
                    string strsimplesNacAliqISS = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "simplesNacAliqISS").Trim().ToLower();
                    string strnaoEnviaTagIssAliq = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "naoEnviaTagIssAliq").Trim().ToLower();
                
                    if (!string.IsNullOrEmpty(strsimplesNacAliqISS))
                    {
                        // Convert.ToDecimal parses with the current culture, so the decimal
                        // separator in the entry must match it. AliquotaSpecified keeps the source
                        // value, so the configured rate is sent only when the source already
                        // marked Aliquota as present.
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = System.Convert.ToDecimal(strsimplesNacAliqISS);
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                    }
                    else if (strnaoEnviaTagIssAliq.Equals("sim"))
                    {
                        // The entry "sim", after trimming and lowercasing, removes both ISS tags
                        // from the output.
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                        dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                    }
                }
                // Checked independently of the block above: option Nao (2) together with IssRetido
                // Nao (2) also drops both tags. Example: OptanteSimplesNacional 2, IssRetido 2 and
                // ValorIss 12.50 produce neither ValorIss nor Aliquota in the XML.
                if (dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional.Equals((sbyte)nfse_cidades_rtc.tcSimNao.Nao) && dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido.Equals((sbyte)nfse_cidades_rtc.tcSimNao.Nao))
                {
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                }
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoPais = orig_serv.CodigoPais;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = orig_serv.CodigoCnae;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = orig_serv.CodigoCnaeSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = orig_serv.CodigoMunicipio;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = orig_serv.CodigoTributacaoMunicipio;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = orig_serv.Discriminacao;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = orig_serv.ExigibilidadeISS;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = orig_serv.ItemListaServico;
                // Incidence and service location both take the service's CodigoMunicipio, and
                // PaisPrestacao takes CodigoPais.
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = orig_serv.CodigoMunicipio;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioPrestacao = orig_serv.CodigoMunicipio;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.PaisPrestacao = orig_serv.CodigoPais;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoNBS = orig_serv.CodigoNbs;

                // Both IBSCBS fields are copied only when the source has an IBSCBS block; the
                // second also needs valores.trib.gIBSCBS to be non-null.
                if (orig_dps.IBSCBS != null)  dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CIndOp = orig_dps.IBSCBS.cIndOp;
                if (orig_dps.IBSCBS != null)  dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CClassTribReg = orig_dps.IBSCBS.valores.trib.gIBSCBS.cClassTrib;
                
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = orig_serv.NumeroProcesso;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = orig_serv.ResponsavelRetencao;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = orig_serv.ResponsavelRetencaoSpecified;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new nfse_cidades_rtc.tcIdentificacaoPrestador();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
                // The prestador's ItemElementName also stays Cnpj.
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = orig_dps.Prestador.CpfCnpj.Item;
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig_dps.Prestador.InscricaoMunicipal;

                nfse_cidades_rtc.tcDadosTomador dest_tom;
                nfsetipos.tcDadosTomador orig_tom;

                // Same foreign-tomador rule as in ConverteSubstituirNfse: Uf EX leaves out
                // IdentificacaoTomador.
                string strEstrangeiro = "N";
                if (orig_dps.Tomador != null)
                {
                    dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new nfse_cidades_rtc.tcDadosTomador();

                    dest_tom = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    orig_tom = orig_dps.Tomador;

                    if (orig_dps.Tomador.Endereco != null)
                    {
                        if (orig_dps.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            strEstrangeiro = "S";
                        }
                    }
                    Log.WriteLine("Estrangeiro=> " + strEstrangeiro);

                    if (strEstrangeiro.Equals("N"))
                    {
                        if (orig_dps.Tomador.IdentificacaoTomador != null)
                        {
                            dest_tom.IdentificacaoTomador = new nfse_cidades_rtc.tcIdentificacaoTomador();
                        
                            if (orig_tom.IdentificacaoTomador.CpfCnpj != null)
                            {
                                dest_tom.IdentificacaoTomador.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
                                dest_tom.IdentificacaoTomador.CpfCnpj.ItemElementName = (orig_tom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_cidades_rtc.ItemChoiceType.Cnpj : nfse_cidades_rtc.ItemChoiceType.Cpf;
                                dest_tom.IdentificacaoTomador.CpfCnpj.Item = orig_tom.IdentificacaoTomador.CpfCnpj.Item;
                            }

                            dest_tom.IdentificacaoTomador.InscricaoMunicipal = orig_tom.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    dest_tom.RazaoSocial = orig_tom.RazaoSocial;

                    if (orig_dps.Tomador.Endereco != null)
                    {
                        dest_tom.Endereco = new nfse_cidades_rtc.tcEndereco();
                        dest_tom.Endereco.Endereco = orig_tom.Endereco.Endereco;
                        dest_tom.Endereco.Numero = orig_tom.Endereco.Numero;
				        if (orig_tom.Endereco.Complemento != null) dest_tom.Endereco.Complemento = orig_tom.Endereco.Complemento;
                        dest_tom.Endereco.Bairro = orig_tom.Endereco.Bairro;
                        dest_tom.Endereco.CodigoMunicipioSpecified = orig_tom.Endereco.CodigoMunicipioSpecified;
                        dest_tom.Endereco.CodigoMunicipio = orig_tom.Endereco.CodigoMunicipio;
                        // Cep is copied on this path, unlike in the substitution conversion.
                        dest_tom.Endereco.Cep = orig_tom.Endereco.Cep;
                        dest_tom.Endereco.Uf = orig_tom.Endereco.Uf;
                    }

                    if (orig_dps.Tomador.Contato != null)
                    {
                        dest_tom.Contato = new nfse_cidades_rtc.tcContato();
                        dest_tom.Contato.Telefone = orig_tom.Contato.Telefone;
                        dest_tom.Contato.Email = orig_tom.Contato.Email;
                    }
                }
            }

            return dest;
        }
		
        // Converte objeto CANCELAR NFS-E recebido para a classe CancelarNfseEnvio
        public nfse_cidades_rtc.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            // Builds the service's cancellation request. giFormatacaoNumero must already hold the
            // offset for the note's CNPJ.
            nfse_cidades_rtc.CancelarNfseEnvio dest = new nfse_cidades_rtc.CancelarNfseEnvio();

            // ID

            dest.Pedido = new nfse_cidades_rtc.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_cidades_rtc.tcInfPedidoCancelamento();
            // The Id is copied unchanged from the request.
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_cidades_rtc.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_cidades_rtc.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			
			// The value that retornaNumeroNfse returns for the requested number is parsed, and the
			// offset is added back unless the configuration check returns true. Example: 57 with
			// offset 1000 becomes 1057; a non-numeric result throws FormatException.
			if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                giNumeroNfse = long.Parse(Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero));
            else
                giNumeroNfse = long.Parse(Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero)) + giFormatacaoNumero;

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = giNumeroNfse.ToString();

			dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2; // sempre cancelamento de nfse

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            return dest;
        }

        /// <summary>
        /// Rebuilds every MensagemRetorno of a reply as Codigo, Mensagem and optional Correcao
        /// fragments, concatenated without a wrapper element; the caller adds ListaMensagemRetorno.
        /// </summary>
        private string retornaMesagemRetorno(string resp)
        {
            string sErrosDoLote = "";

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp);

            XmlNodeList lErrosLote = doc.GetElementsByTagName("MensagemRetorno", "*");

            if (lErrosLote != null && lErrosLote.Count > 0)
            {
                string strMensagemErro = lErrosLote[0].FirstChild.Value;

                XmlNodeList lErros = doc.GetElementsByTagName("MensagemRetorno", "*");

                if (lErros != null && lErros.Count > 0)
                {
                    for (int i = 0; i < lErros.Count; i++)
                    {
                        System.Xml.XmlNode n = lErros[i];
                        string sCodigo = "", sMensagem = "", sCorreccao = "";

                        foreach (XmlNode c in n.ChildNodes)
                        {
                            if (c.LocalName.Equals("Codigo"))
                                sCodigo = c.InnerText;
                            else if (c.LocalName.Equals("Mensagem"))
                                sMensagem = c.InnerText;
                            else if (c.LocalName.Equals("Correcao"))
                                sCorreccao = c.InnerText;
                        }
                        // Correcao is emitted only when it has non-blank text, as in the sending
                        // operations.
                        sErrosDoLote += "<MensagemRetorno><Codigo>" + sCodigo + "</Codigo><Mensagem>" + sMensagem + "</Mensagem>" + (sCorreccao.Trim().Length > 0 ? "<Correcao>" + sCorreccao + "</Correcao>" : "") + "</MensagemRetorno>";
                    }
                }

                return sErrosDoLote;
            }
            else
            {
                // Fixed fragment for a reply without any MensagemRetorno; BeltaroCancelarNfse
                // calls this method only after finding at least one.
                return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>Erro XML retorno. Não foi encontrada lista de erros!</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";
            }
        }

        /// <summary>
        /// Loads the numeric offset for one CNPJ. piIniciar is reset to 0 first, so a missing
        /// entry, empty text or non-numeric value leaves 0 and returns false instead of keeping an
        /// earlier offset.
        /// </summary>
        private static bool FormatacaoNumero(string psCnpj, ref long piIniciar)
        {
            piIniciar = 0;
            Log.WriteLine("Verificando formatação do número da prefeitura...");
            string nomeParam = "FormatacaoNumero";

            string strFormatacaoNrPref = "";
            try
            {
                strFormatacaoNrPref = Funcoes.FunGenericas.BuscaComplementosConfigurador(psCnpj, nomeParam).Trim();
                // long.Parse accepts surrounding spaces and a leading sign, so a negative entry is
                // taken as a negative offset.
                piIniciar = long.Parse(strFormatacaoNrPref);
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro na formatação do número da Prefeitura: erro na selecao do parametro do xml do Configurador: " + nomeParam + " - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the sixth line, index 5, of the record written under cnpj.rps.série; both record
        /// layouts keep the offset-free NFS-e number on that line.
        /// </summary>
        private string BuscaNfCancelar(string cnpj, string numRps, string seRps)
        {
            string strnroNota = "";
            // ReadAllLines throws FileNotFoundException when the replaced RPS has no record.
            string[] lines = System.IO.File.ReadAllLines(@"lotes\" + cnpj + "." + numRps + "." + seRps);

            for (int i = 0; i < lines.Length; ++i)
            {
                switch (i)
                {                    
                    // Every other line is skipped. A file with fewer than six lines yields an
                    // empty string, which long.Parse in the caller rejects.
                    case 5:
                        Log.WriteLine("Nro NOTA A SER CANCELADA: " + lines[i]);
                        strnroNota = lines[i];
                        break;
                    default:
                        break;
                }
            }
            return strnroNota;
        }

    }
}
