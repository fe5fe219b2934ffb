/*
 * Drives the plug-in's public converters on real replies from the stub. Each test serializes a
 * host request the plug-in has converted and posts it through the homologation proxy, pointed at
 * the stub. It then deserializes the reply into the municipal type and converts it back, once for
 * a success and once for a refusal. The collection shares one Ambiente, so the stub keeps every
 * invoice from earlier tests; each test therefore issues its own lot and reads back the number it
 * got. Refusals are checked against the code, text and correction found in the raw reply XML.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using nfsetipos;
using Xunit;

namespace tests
{
    /// <summary>The public converters of municipal reply objects, on replies the stand-in gave.</summary>
    [Collection("plugin")]
    public class ConversoresTestes : TesteComHost
    {
        /// <summary>
        /// Passed unchanged as the first argument of every proxy operation; the stub reads only the
        /// data message.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
        private readonly plugins.plugin_lanronexws plugin = new plugins.plugin_lanronexws();

        public ConversoresTestes(Ambiente ambiente) : base(ambiente) { }

        /// <summary>The stand-in's reply to a municipal request (an object of nfse_lanronexws, or its XML).</summary>
        private string Prefeitura(string operacao, object envio)
        {
            StringWriter xml = new StringWriter();
            // A string is posted as it is, which lets a test send XML that no converter would
            // produce, such as an empty envelope.
            if (envio is string)
                xml.Write(envio);
            else
                new XmlSerializer(envio.GetType()).Serialize(xml, envio);
            // The operation is looked up by name through reflection, so a misspelt name gives a
            // null MethodInfo and fails only when the test runs. Replacing Url makes the
            // homologation proxy talk to the stub.
            return (string)typeof(proxy_lanronexws_homo.NfseWebService).GetMethod(operacao)
                .Invoke(new proxy_lanronexws_homo.NfseWebService { Url = ambiente.Url }, new object[] { CABECALHO, xml.ToString() });
        }

        private static T Resposta<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        private static void MesmasMensagens(string xml, object lista)
        {
            // Single fails unless exactly one MensagemRetorno was converted, which matches the
            // stub's refusals, each carrying one message. Valor reads the first Codigo, Mensagem
            // and Correcao of the raw reply.
            tcMensagemRetorno mensagem = ((ListaMensagemRetorno)lista).MensagemRetorno.Single();
            Assert.Equal(new[] { Valor(xml, "Codigo"), Valor(xml, "Mensagem"), Valor(xml, "Correcao") }, new[] { mensagem.Codigo, mensagem.Mensagem, mensagem.Correcao });
        }

        private string LoteSincrono()
        {
            // Each call issues new invoices under fresh sequence numbers and gets a new protocol,
            // so the numbers it returns were used by no earlier test.
            return Prefeitura("RecepcionarLoteRpsSincrono", plugin.ConverteEnviarLoteRpsSincronoEnvio(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml")));
        }

        [Fact]
        public void ConverteEnviarLoteRpsSincronoRespostaOrig_da_as_nfse_do_lote_ou_as_mensagens()
        {
            string lote = LoteSincrono();
            // An envelope without LoteRps makes the stub's RecebeLote fail on a null element, and
            // Responde turns that failure into an E160 message instead of invoices.
            string recusa = Prefeitura("RecepcionarLoteRpsSincrono", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\" />");

            ConsultarLoteRpsResposta nfse = plugin.ConverteEnviarLoteRpsSincronoRespostaOrig(Resposta<nfse_lanronexws.EnviarLoteRpsSincronoResposta>(lote), MONTES_CLAROS);
            ConsultarLoteRpsResposta mensagens = plugin.ConverteEnviarLoteRpsSincronoRespostaOrig(Resposta<nfse_lanronexws.EnviarLoteRpsSincronoResposta>(recusa), MONTES_CLAROS);

            // The stub's synchronous reply carries no Situacao, so 4 for invoices and 3 for
            // messages come from the converter.
            Assert.Equal(4, nfse.Situacao);
            tcInfNfse nota = ((ConsultarLoteRpsRespostaListaNfse)nfse.Item).CompNfse.Single().Nfse.InfNfse;
            // Valor takes the first Numero of the raw reply, which is the first invoice's number,
            // because NumeroLote has another local name.
            Assert.Equal(Valor(lote, "Numero"), nota.Numero);
            Assert.Equal("1", nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            Assert.Equal(3, mensagens.Situacao);
            MesmasMensagens(recusa, mensagens.Item);
        }

        [Fact]
        public void ConverteConsultarLoteRpsResposta_da_a_nfse_do_lote_ou_as_mensagens()
        {
            BeltaroConsultarLoteRpsEnvio consulta = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            // The sample's protocol is expected to be unknown to the stub, giving E86. The next
            // query uses the protocol of a lot issued just now, and its Prestador CNPJ must match
            // that lot's, or the stub answers E86 again.
            string desconhecido = Prefeitura("ConsultarLoteRps", plugin.ConverteConsultarLoteRpsEnvio(consulta));
            consulta.ConsultarLoteRpsEnvio.Protocolo = Valor(LoteSincrono(), "Protocolo");
            string lote = Prefeitura("ConsultarLoteRps", plugin.ConverteConsultarLoteRpsEnvio(consulta));

            ConsultarLoteRpsResposta nfse = plugin.ConverteConsultarLoteRpsResposta(Resposta<nfse_lanronexws.ConsultarLoteRpsResposta>(lote), lote);
            ConsultarLoteRpsResposta mensagens = plugin.ConverteConsultarLoteRpsResposta(Resposta<nfse_lanronexws.ConsultarLoteRpsResposta>(desconhecido), desconhecido);

            Assert.Equal(Valor(lote, "Numero"), ((ConsultarLoteRpsRespostaListaNfse)nfse.Item).CompNfse[0].Nfse.InfNfse.Numero);
            MesmasMensagens(desconhecido, mensagens.Item);
        }

        [Fact]
        public void ConverteConsultarNfseRpsResposta_da_a_nfse_do_rps_ou_as_mensagens()
        {
            string numero = Valor(LoteSincrono(), "Numero");
            BeltaroConsultarNfseRpsEnvio consulta = Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            // The stub returns the last invoice matching CNPJ, RPS number, series and type. Since
            // LoteSincrono has just re-issued the sample RPS, the answer carries the number read
            // above, not one from an earlier test.
            string rps = Prefeitura("ConsultarNfsePorRps", plugin.ConverteConsultarNfseRpsEnvio(consulta));
            // Series Z matches no issued RPS, so the stub answers E10.
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = "Z";
            string desconhecido = Prefeitura("ConsultarNfsePorRps", plugin.ConverteConsultarNfseRpsEnvio(consulta));

            ConsultarNfseRpsResposta nfse = plugin.ConverteConsultarNfseRpsResposta(Resposta<nfse_lanronexws.ConsultarNfseRpsResposta>(rps), rps);
            ConsultarNfseRpsResposta mensagens = plugin.ConverteConsultarNfseRpsResposta(Resposta<nfse_lanronexws.ConsultarNfseRpsResposta>(desconhecido), desconhecido);

            Assert.Equal(numero, ((tcCompNfse)nfse.Item).Nfse.InfNfse.Numero);
            Assert.Equal("Maria da Silva", ((tcCompNfse)nfse.Item).Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial);
            MesmasMensagens(desconhecido, mensagens.Item);
        }

        [Fact]
        public void ConverteConsultarNfseResposta_da_a_nfse_da_faixa_ou_as_mensagens()
        {
            string numero = Valor(LoteSincrono(), "Numero");
            BeltaroConsultarNfseEnvio consulta = Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml");
            // A range of a single number yields exactly the invoice just issued, because the
            // stub's numbers come from one increasing sequence.
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = numero;
            string faixa = Prefeitura("ConsultarNfseFaixa", plugin.ConverteConsultarNfseEnvio(consulta, "3143302"));
            // Stub numbers are the RPS year times 10^11 plus the sequence, so any RPS from year
            // 1000 on is numbered above 100000000000000. This range therefore finds nothing and
            // gets E78.
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "100000000000000";
            string vazia = Prefeitura("ConsultarNfseFaixa", plugin.ConverteConsultarNfseEnvio(consulta, "3143302"));

            ConsultarNfseFaixaResposta nfse = plugin.ConverteConsultarNfseResposta(Resposta<nfse_lanronexws.ConsultarNfseFaixaResposta>(faixa), faixa);
            ConsultarNfseFaixaResposta mensagens = plugin.ConverteConsultarNfseResposta(Resposta<nfse_lanronexws.ConsultarNfseFaixaResposta>(vazia), vazia);

            Assert.Equal(numero, ((ConsultarNfseFaixaRespostaListaNfse)nfse.Item).CompNfse.Single().Nfse.InfNfse.Numero);
            MesmasMensagens(vazia, mensagens.Item);
        }

        [Fact]
        public void ConverteCancelarNfseResposta_da_o_cancelamento_ou_as_mensagens()
        {
            BeltaroCancelarNfseEnvio pedido = Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            pedido.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Valor(LoteSincrono(), "Numero");
            // Cancels the invoice just issued and then asks again. The first reply confirms by
            // echoing the request; the second gets E79, because the stub has marked the invoice
            // cancelled.
            string cancelamento = Prefeitura("CancelarNfse", plugin.ConverteCancelarNfseEnvio(pedido));
            string denovo = Prefeitura("CancelarNfse", plugin.ConverteCancelarNfseEnvio(pedido));

            CancelarNfseResposta cancelada = plugin.ConverteCancelarNfseResposta(Resposta<nfse_lanronexws.CancelarNfseResposta>(cancelamento), cancelamento);
            CancelarNfseResposta mensagens = plugin.ConverteCancelarNfseResposta(Resposta<nfse_lanronexws.CancelarNfseResposta>(denovo), denovo);

            tcInfPedidoCancelamento confirmado = ((RetCancelamento)cancelada.Item).NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento;
            Assert.Equal(pedido.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero, confirmado.IdentificacaoNfse.Numero);
            MesmasMensagens(denovo, mensagens.Item);
        }
    }
}
