/*
 * Tests the plug-in's public conversions: both ways of sending a lot, four ways of reading the
 * city's replies, the cancel and range requests, and the NFS-e number helper. Each test loads a
 * fixture with Le, changes a few fields, runs a conversion and checks the output fields. Reply
 * strings are read back with Valor. The collection attribute puts these tests into the "plugin"
 * collection, so they share its Ambiente fixture and run one at a time.
 */
using System;
using System.Linq;
using nfsetipos;
using Xunit;

namespace tests
{
    /// <summary>The rules the jobs rest on, through the plug-in's public conversions.</summary>
    [Collection("plugin")]
    public class RegrasTestes : TesteComHost
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets a fresh plug-in
        /// and no conversion state carries over between tests.
        /// </summary>
        private readonly plugins.plugin_lanronexws plugin = new plugins.plugin_lanronexws();

        /// <summary>
        /// The collection's shared Ambiente is handed to the base class, which supplies Le and
        /// Valor.
        /// </summary>
        public RegrasTestes(Ambiente ambiente) : base(ambiente) { }

        /// <summary>The services of the first RPS as the asynchronous and the synchronous conversions give them.</summary>
        private nfse_lanronexws.tcDadosServico[] Servicos(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Index 0 holds the asynchronous result and index 1 the synchronous one, built from
            // the same envio. Every assertion over this array therefore checks both paths. Only
            // the first RPS of each lot is read.
            return new[] { plugin.ConverteEnviarLoteRpsEnvio(envio).LoteRps, plugin.ConverteEnviarLoteRpsSincronoEnvio(envio).LoteRps }
                .Select(l => l.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico).ToArray();
        }

        [Fact]
        public void MunicipioIncidencia_vai_so_para_ExigibilidadeISS_1_6_e_7()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            // Each pass carries one complement whose service has no values set.
            envio.ComplementoServicos = new[] { new ComplementoServico { Servico = new tcDadosServico() } };
            // Covers every value from 1 to 7, so both the values that should carry the incidence
            // and the ones that should not are checked.
            for (sbyte exigibilidade = 1; exigibilidade <= 7; exigibilidade++)
            {
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;
                // For example, 4 gives false, so the flag must be off and the field must stay 0.
                // The value 6 gives true, so the flag is on and the field is 3143302.
                bool incide = exigibilidade == 1 || exigibilidade == 6 || exigibilidade == 7;
                foreach (nfse_lanronexws.tcDadosServico servico in Servicos(envio))
                {
                    Assert.Equal(incide, servico.MunicipioIncidenciaSpecified);
                    // The field itself must also be 0 when it is not sent, not only its Specified
                    // flag.
                    Assert.Equal(incide ? 3143302 : 0, servico.MunicipioIncidencia);
                }
            }
        }

        [Fact]
        public void ResponsavelRetencao_e_1_so_com_IssRetido_1()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            // Baseline: with the fixture's own IssRetido, neither conversion marks the retention
            // party.
            Assert.All(Servicos(envio), s => Assert.False(s.ResponsavelRetencaoSpecified));

            // Setting IssRetido to 1 must turn on both the flag and the value 1 in both
            // conversions.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;

            Assert.All(Servicos(envio), s => Assert.True(s.ResponsavelRetencaoSpecified && s.ResponsavelRetencao == 1));
        }

        [Fact]
        public void CodigoPais_do_servico_e_1058_ou_o_do_complemento_na_exportacao_e_so_entao_vai_o_do_tomador()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            // The taker's country is set before the first checks, so the first half shows that the
            // conversion drops it.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = 249;
            Func<nfse_lanronexws.EnviarLoteRpsEnvio, string> paisTomador = e => e.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais;

            // With the fixture's own exigibility and no complement, the service country is "1058"
            // and the taker gets no country at all.
            Assert.All(Servicos(envio), s => Assert.Equal("1058", s.CodigoPais));
            Assert.Null(paisTomador(plugin.ConverteEnviarLoteRpsEnvio(envio)));

            // Exigibility 4 is the case the test name calls export. Here the complement's "2496"
            // replaces "1058", and the taker's 249 is passed through as the string "249".
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 4;
            envio.ComplementoServicos = new[] { new ComplementoServico { Servico = new tcDadosServico { CodigoPais = "2496" } } };

            Assert.All(Servicos(envio), s => Assert.Equal("2496", s.CodigoPais));
            Assert.Equal("249", paisTomador(plugin.ConverteEnviarLoteRpsEnvio(envio)));
            // The synchronous conversion is checked separately because paisTomador reads only the
            // asynchronous output.
            Assert.Equal("249", plugin.ConverteEnviarLoteRpsSincronoEnvio(envio).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais);
        }

        [Theory]
        [InlineData("E92", "2")]
        [InlineData("E180", "2")]
        [InlineData("E86", "3")]
        public void Mensagem_E92_ou_E180_deixa_o_lote_na_situacao_2(string codigo, string situacao)
        {
            // The input reply says situation 1 and carries E1 first, then the code under test
            // second. The expected result (2 for E92 or E180, 3 for E86) shows that the situation
            // is not copied from the reply and that later messages count.
            string resposta = plugin.ConverteConsultarLoteRpsRespostaOrig("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno>" +
                "<MensagemRetorno><Codigo>E1</Codigo><Mensagem>a</Mensagem><Correcao>b</Correcao></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>c</Mensagem><Correcao>d</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>",
                Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"));

            Assert.Equal(situacao, Valor(resposta, "Situacao"));
        }

        [Fact]
        public void Resposta_ilegivel_da_prefeitura_vira_E99()
        {
            // Each reply is a single unclosed tag, which cannot be parsed as XML. Every converter
            // must turn it into an E99 message.
            string[] respostas =
            {
                plugin.ConverteConsultarLoteRpsRespostaOrig("<Situacao>", Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml")),
                plugin.ConverteConsultarNfseRpsRespostaOrig("<Numero>", Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml")),
                plugin.ConverteConsultarNfseFaixaRespostaOrig("<Numero>", Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml")),
                plugin.ConverteCancelarNfseRespostaOrig("<Numero>", Le<BeltaroCancelarNfseEnvio>("cancelar.xml")),
            };

            Assert.All(respostas, r => Assert.Equal("E99", Valor(r, "Codigo")));
            // For an unreadable reply, the lot query also reports situation 1.
            Assert.Equal("1", Valor(respostas[0], "Situacao"));
        }

        [Fact]
        public void Mensagem_da_prefeitura_com_e_comercial_e_menor_que_chega_inteira_ao_integrador()
        {
            // The message and correction contain escaped ampersand and angle-bracket entities.
            // Read back with Valor, all four converters must give the plain text with these
            // characters intact.
            string mensagem = "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E4</Codigo>" +
                "<Mensagem>Valor &amp; aliquota &lt; 0</Mensagem><Correcao>Use &lt;Aliquota&gt;</Correcao></MensagemRetorno></ListaMensagemRetorno>";
            string[] respostas =
            {
                plugin.ConverteConsultarLoteRpsRespostaOrig(mensagem, Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml")),
                plugin.ConverteConsultarNfseRpsRespostaOrig(mensagem, Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml")),
                plugin.ConverteConsultarNfseFaixaRespostaOrig(mensagem, Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml")),
                plugin.ConverteCancelarNfseRespostaOrig(mensagem, Le<BeltaroCancelarNfseEnvio>("cancelar.xml")),
            };

            Assert.All(respostas, r => Assert.Equal(new[] { "Valor & aliquota < 0", "Use <Aliquota>" }, new[] { Valor(r, "Mensagem"), Valor(r, "Correcao") }));
        }

        [Theory]
        [InlineData("202600000000123", "123")]
        [InlineData("00045", "45")]
        [InlineData("", "0")]
        public void retornaNumeroNfse_tira_o_ano_dos_numeros_longos_e_os_zeros_a_esquerda(string numero, string esperado)
        {
            Assert.Equal(esperado, plugins.plugin_lanronexws.retornaNumeroNfse(numero));
        }

        [Fact]
        public void Numero_2015_de_Montes_Claros_ganha_o_9_na_faixa_e_no_cancelamento_e_um_curto_vai_como_esta()
        {
            BeltaroConsultarNfseEnvio faixa = Le<BeltaroConsultarNfseEnvio>("consultarfaixa.xml");
            faixa.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "201500000000123";
            BeltaroCancelarNfseEnvio cancelamento = Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "201500000000123";

            // With code 3143302 the fifth digit of a 15-digit number starting with 2015 becomes 9.
            // With 3171303 the number is unchanged.
            Assert.Equal("201590000000123", plugin.ConverteConsultarNfseEnvio(faixa, "3143302").Faixa.NumeroNfseInicial);
            Assert.Equal("201500000000123", plugin.ConverteConsultarNfseEnvio(faixa, "3171303").Faixa.NumeroNfseInicial);
            // The cancel conversion takes no municipality argument, yet it is expected to insert
            // the 9 as well.
            Assert.Equal("201590000000123", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            // Short numbers, including "2015" on its own, must pass through both conversions
            // untouched.
            faixa.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "1";
            faixa.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "2015";
            cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "7";
            nfse_lanronexws.ConsultarNfseFaixaEnvioFaixa curta = plugin.ConverteConsultarNfseEnvio(faixa, "3143302").Faixa;
            Assert.Equal(new[] { "1", "2015" }, new[] { curta.NumeroNfseInicial, curta.NumeroNfseFinal });
            Assert.Equal("7", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }
    }
}
