/*
 * Runs each host operation end to end against the stub and checks three things: the replies, the
 * stub's printed lines, and the files the plug-in writes under xmlprefeitura and reads from lotes.
 * The stub prints each request's operation and namespace. The namespaces are the production and
 * homologation service addresses, so a printed line shows which proxy was chosen even though every
 * call goes to the stub's URL. Tests share one stub, so each first issues its own lot and then
 * queries by the RPS or protocol it just got.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace tests
{
    [Collection("plugin")]
    public class JobsTestes : TesteComHost
    {
        private const string PRODUCAO = "http://webservice.ereceita.net.br/soap/NfseWebService";
        private const string HOMOLOGACAO = "http://www3.ereceita.net.br/soap/NfseWebService";

        public JobsTestes(Ambiente ambiente) : base(ambiente) { }

        /// <summary>
        /// Montes Claros, 3143302, goes to the asynchronous reception and Viçosa, 3171303, to the
        /// synchronous one; h and p pick homologation or production.
        /// </summary>
        [Theory]
        [InlineData("h", MONTES_CLAROS, "3143302", "RecepcionarLoteRps " + HOMOLOGACAO)]
        [InlineData("p", MONTES_CLAROS, "3143302", "RecepcionarLoteRps " + PRODUCAO)]
        [InlineData("h", VICOSA, "3171303", "RecepcionarLoteRpsSincrono " + HOMOLOGACAO)]
        [InlineData("p", VICOSA, "3171303", "RecepcionarLoteRpsSincrono " + PRODUCAO)]
        public void EnviarLoteRps_chama_a_recepcao_que_o_configurador_e_o_ambiente_escolhem(string ambienteEnvio, string cnpj, string municipio, string chamada)
        {
            // Lines printed before the call are skipped, so an earlier test's identical request
            // cannot satisfy Viu.
            int linhas = ambiente.Linhas;

            string resposta = EnviaLote(ambienteEnvio, cnpj, municipio);

            // Both receptions echo the sample's NumeroLote, which these asserts read along with
            // the protocol fields.
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.NotEmpty(Valor(resposta, "DataRecebimento"));
            Assert.NotEmpty(Valor(resposta, "Protocolo"));
            Assert.True(ambiente.Viu(linhas, chamada));
        }

        [Fact]
        public void ConsultarLoteRps_devolve_a_primeira_nfse_do_lote_e_grava_o_xml_da_prefeitura()
        {
            string protocolo = Valor(EnviaLote("h", MONTES_CLAROS, "3143302"), "Protocolo");

            string resposta = Executa("ConsultarLoteRps", Requisicao("consultarlote.xml", "Protocolo", protocolo), ambiente.Url);

            Assert.Equal("4", Valor(resposta, "Situacao"));
            // The value of IdentificacaoRps joins its children's texts, so number 1, series A and
            // type 1 read as 1A1.
            Assert.Equal("1A1", Valor(resposta, "IdentificacaoRps"));
            string numero = Valor(resposta, "Numero");
            string xmlPrefeitura = XmlPrefeitura(MONTES_CLAROS, numero + "_consulta.xml");
            // The saved file holds the stub's full number, such as 202600000000077, while the host
            // reports the short one, 77. retornaNumeroNfse maps one to the other, and the file is
            // named after the short number.
            Assert.Equal(numero, plugins.plugin_lanronexws.retornaNumeroNfse(Valor(xmlPrefeitura, "Numero")));
            Assert.Equal(Valor(xmlPrefeitura, "CodigoVerificacao"), Valor(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void ConsultarLoteRps_de_protocolo_desconhecido_da_situacao_3_com_a_mensagem_da_prefeitura()
        {
            string resposta = Executa("ConsultarLoteRps", Requisicao("consultarlote.xml", "Protocolo", "123"), ambiente.Url);

            // The stub sends E86 with its own Situacao 1; the host reports 3.
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Equal("E86", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void ConsultarLoteRps_com_dois_pontos_no_protocolo_le_a_resposta_guardada_em_lotes_sem_chamar()
        {
            Directory.CreateDirectory("lotes");
            File.WriteAllText(Path.Combine("lotes", MONTES_CLAROS + ".lote.7"),
                "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                "<Numero>202600000000077</Numero><CodigoVerificacao>AB12</CodigoVerificacao><DataEmissao>2026-12-01</DataEmissao>" +
                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>7</Numero><Serie>B</Serie><Tipo>1</Tipo>" +
                "</IdentificacaoRps></Rps></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>");

            // The protocol names a file under lotes that begins with the CNPJ. Nothing is expected
            // to listen on port 1 of loopback, so the reply can only come from that file.
            string resposta = Executa("ConsultarLoteRps", Requisicao("consultarlote.xml", "Protocolo", MONTES_CLAROS + ".lote.7"), "http://127.0.0.1:1/");

            Assert.Equal("4", Valor(resposta, "Situacao"));
            // 202600000000077 is 2026 times 10^11 plus 77, and is read back as 77.
            Assert.Equal("77", Valor(resposta, "Numero"));
            Assert.Equal("AB12", Valor(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void ConsultarNfseRps_devolve_a_nfse_do_rps_ou_a_mensagem_da_prefeitura()
        {
            EnviaLote("h", MONTES_CLAROS, "3143302");

            string resposta = Executa("ConsultarNfseRps", "consultarrps.xml", ambiente.Url);

            Assert.Equal("1A1", Valor(resposta, "IdentificacaoRps"));
            Assert.Equal(Valor(resposta, "CodigoVerificacao"), Valor(XmlPrefeitura(MONTES_CLAROS, Valor(resposta, "Numero") + "_consulta.xml"), "CodigoVerificacao"));
            // Series Z matches no RPS, so the stub's E10 reaches the host reply.
            Assert.Equal("E10", Valor(Executa("ConsultarNfseRps", Requisicao("consultarrps.xml", "Serie", "Z"), ambiente.Url), "Codigo"));
        }

        [Theory]
        [InlineData(MONTES_CLAROS, "3143302")]
        [InlineData(VICOSA, "3171303")]
        public void ConsultarNfse_devolve_a_lista_de_nfse_da_faixa(string cnpj, string municipio)
        {
            EnviaLote("h", cnpj, municipio);

            // 202699999999999 is 2026 times 10^11 plus 99999999999. It is the highest number the
            // stub can give an RPS of that year, so the range holds every such invoice issued for
            // this CNPJ.
            string resposta = Executa("ConsultarNfse", Requisicao("consultarfaixa.xml", "Cnpj", cnpj, "NumeroNfseFinal", "202699999999999"), ambiente.Url);

            // The first child must be ListaNfse and not a list of return messages.
            Assert.Equal("ListaNfse", XDocument.Parse(resposta).Root.Elements().First().Name.LocalName);
            Assert.True(File.Exists(Path.Combine("xmlprefeitura", cnpj, Valor(resposta, "Numero") + "_consulta.xml")));
        }

        [Fact]
        public void Consulta_sem_nfse_depois_de_uma_com_nfse_nao_grava_sobre_o_xml_dela()
        {
            EnviaLote("h", MONTES_CLAROS, "3143302");
            string numero = Valor(Executa("ConsultarNfseRps", "consultarrps.xml", ambiente.Url), "Numero");
            string guardado = XmlPrefeitura(MONTES_CLAROS, numero + "_consulta.xml");

            // A reply holding only a message must write no file, so the XML saved for the earlier
            // invoice stays exactly as it was.
            Executa("ConsultarNfseRps", Requisicao("consultarrps.xml", "Serie", "Z"), ambiente.Url);

            Assert.Equal(guardado, XmlPrefeitura(MONTES_CLAROS, numero + "_consulta.xml"));
        }

        [Fact]
        public void Consultas_em_duas_threads_gravam_cada_xml_sob_o_numero_da_sua_nfse()
        {
            EnviaLote("h", MONTES_CLAROS, "3143302");
            string rps2 = Requisicao("consultarrps.xml", "Numero", "2");
            string xmlRps2 = XmlPrefeitura(MONTES_CLAROS, Valor(Executa("ConsultarNfseRps", rps2, ambiente.Url), "Numero") + "_consulta.xml");
            nfsetipos.BeltaroConsultarNfseRpsEnvio envioRps2 = Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(rps2);
            bool fim = false;
            // Converts RPS 2's saved reply over and over while the main thread consults RPS 1. The
            // final loop fails if any saved file holds an invoice other than the one its name
            // gives.
            Thread outra = new Thread(() =>
            {
                while (!fim)
                    new plugins.plugin_lanronexws().ConverteConsultarNfseRpsRespostaOrig(xmlRps2, envioRps2);
            });
            outra.Start();

            for (int i = 0; i < 20; i++)
                Executa("ConsultarNfseRps", "consultarrps.xml", ambiente.Url);
            fim = true;
            outra.Join();

            foreach (string arquivo in Directory.GetFiles(Path.Combine("xmlprefeitura", MONTES_CLAROS), "*_consulta.xml"))
                Assert.Equal(Path.GetFileName(arquivo), plugins.plugin_lanronexws.retornaNumeroNfse(Valor(File.ReadAllText(arquivo), "Numero")) + "_consulta.xml");
        }

        [Fact]
        public void CancelarNfse_cancela_uma_vez_e_depois_devolve_a_mensagem_da_prefeitura()
        {
            EnviaLote("h", MONTES_CLAROS, "3143302");
            string consulta = Executa("ConsultarNfseRps", "consultarrps.xml", ambiente.Url);
            // The cancel request needs the stub's full number, read from the saved consultation,
            // not the short number of the host reply.
            string numero = Valor(XmlPrefeitura(MONTES_CLAROS, Valor(consulta, "Numero") + "_consulta.xml"), "Numero");
            string pedido = Requisicao("cancelar.xml", "Numero", numero);

            string resposta = Executa("CancelarNfse", pedido, ambiente.Url);
            string denovo = Executa("CancelarNfse", pedido, ambiente.Url);

            Assert.Equal(numero, Valor(resposta, "Numero"));
            Assert.Equal("1", Valor(resposta, "CodigoCancelamento"));
            // The cancellation reply is saved under the full number, and the host reply carries
            // its DataHora unchanged.
            Assert.Equal(Valor(XmlPrefeitura(MONTES_CLAROS, numero + "_cancelamento.xml"), "DataHora"), Valor(resposta, "DataHora"));
            // The stub has marked the invoice cancelled, so the second request gets E79.
            Assert.Equal("E79", Valor(denovo, "Codigo"));
        }
    }
}
