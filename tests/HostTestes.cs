/*
 * Checks operations the host answers alone or settles before any reply comes back: version, URLs,
 * the refused synchronous send, signing with a certificate and schema validation. All of them go
 * through integrador.Programa.Executa in the shared working directory.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using Xunit;

namespace tests
{
    [Collection("plugin")]
    public class HostTestes : TesteComHost
    {
        public HostTestes(Ambiente ambiente) : base(ambiente) { }

        [Fact]
        public void Versao_e_3()
        {
            Assert.Equal("3", Executa("Versao"));
        }

        [Fact]
        public void RetornaURLs_da_os_links_de_producao_e_homologacao()
        {
            Assert.Equal(new[] { "LINK DE PRODUCAO", "LINK DE HOMOLOGACAO" }, Executa("RetornaURLs").Split('\n').Select(l => l.Trim()));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_responde_operacao_nao_implementada()
        {
            string resposta = Executa("EnviarLoteRpsSincrono", "lote.xml", ambiente.Url);
            Assert.Contains("EnviarLoteRpsSincrono", Valor(resposta, "Mensagem"));
        }

        [Fact]
        public void EnviarLoteRps_assina_cada_declaracao_e_o_lote_com_o_certificado()
        {
            // The certificate path and its password follow the URL. The host logs the signed
            // request in integrador.log after the marker ENVIO assinado.
            string resposta = Executa("EnviarLoteRps", "lote.xml", ambiente.Url, Path.Combine(Ambiente.Pasta, "dados", "certificado.pfx"), "1234");

            Assert.NotEmpty(Valor(resposta, "Protocolo"));
            string log = File.ReadAllText("integrador.log");
            // Taking the text after the last marker ignores earlier runs in the same log. Cutting
            // at the first newline requires the signed XML to be logged on one line.
            string assinado = log.Substring(log.LastIndexOf("ENVIO assinado") + "ENVIO assinado".Length).TrimStart();
            XDocument lote = XDocument.Parse(assinado.Substring(0, assinado.IndexOf('\n')));
            XNamespace ds = "http://www.w3.org/2000/09/xmldsig#";
            // A Signature's previous sibling is the element it signs: each of the two
            // declarations, then the lot, with references to their Id values.
            Assert.Equal(new[] { "InfDeclaracaoPrestacaoServico", "InfDeclaracaoPrestacaoServico", "LoteRps" },
                lote.Descendants(ds + "Signature").Select(s => ((XElement)s.PreviousNode).Name.LocalName));
            Assert.Equal(new[] { "#rps1", "#rps2", "#lote1" }, lote.Descendants(ds + "Reference").Select(r => (string)r.Attribute("URI")));
        }

        [Fact]
        public void EnviarLoteRps_sem_campo_obrigatorio_e_recusado_pelo_esquema_antes_do_envio()
        {
            XDocument lote = XDocument.Load("lote.xml");
            lote.Descendants("Discriminacao").First().Remove();
            lote.Save("lote_sem_discriminacao.xml");

            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => Executa("EnviarLoteRps", "lote_sem_discriminacao.xml", ambiente.Url));
            Assert.Contains("Discriminacao", erro.Message);
            // The log after the last signed-request marker must hold no RESPOSTA entry.
            Assert.DoesNotContain("RESPOSTA", File.ReadAllText("integrador.log").Split(new[] { "ENVIO assinado" }, System.StringSplitOptions.None).Last());
        }
    }
}
