// Stand-in for the NFS-e integrator (the host program), which is not part of this project: the
// plug-in interface and the common services the host hands to its plug-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using nfsetipos;

namespace nfsecomum
{
    /// <summary>What the host calls on a plug-in.</summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>Appends time-stamped lines to integrador.log in the working directory.</summary>
    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(string texto)
        {
            lock (trava)
                File.AppendAllText("integrador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + texto + Environment.NewLine);
        }
    }

    public class Funcoes
    {
        /// <summary>
        /// Reads configurador.xml in the working directory: one prestador element per provider CNPJ,
        /// with its municipality code (chave), the numeroNotaPrefeitura flag and named complements.
        /// </summary>
        public static class FunGenericas
        {
            private static XmlElement Prestador(string cnpj)
            {
                XmlDocument configurador = new XmlDocument();
                configurador.Load("configurador.xml");
                foreach (XmlElement prestador in configurador.GetElementsByTagName("prestador"))
                    if (prestador.GetAttribute("cnpj") == cnpj)
                        return prestador;
                return null;
            }

            public static string BuscaChaveConfigurador(string cnpj)
            {
                XmlElement prestador = Prestador(cnpj);
                return prestador != null && prestador.HasAttribute("chave") ? prestador.GetAttribute("chave") : null;
            }

            public static string BuscaComplementosConfigurador(string cnpj, string nome)
            {
                XmlElement prestador = Prestador(cnpj);
                if (prestador != null)
                    foreach (XmlElement complemento in prestador.GetElementsByTagName("complemento"))
                        if (complemento.GetAttribute("nome") == nome)
                            return complemento.InnerText;
                return "";
            }

            public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
            {
                XmlElement prestador = Prestador(cnpj);
                return prestador != null && prestador.GetAttribute("numeroNotaPrefeitura") == "sim";
            }
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// XML-DSig enveloped signature (C14N) of every element named tag, referenced by "#" and its
        /// idAttr attribute; each Signature goes right after the signed element. The fourth argument
        /// is not used by this host.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string idAttr, string naoUsado, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag).Cast<XmlElement>().ToList())
            {
                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference("#" + elemento.GetAttribute(idAttr));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file found beside the calling plug-in. Each error is
        /// logged, and any error throws, so an invalid request is not sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            string pasta = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            StringBuilder erros = new StringBuilder();
            doc.Schemas.Add(ns, Path.Combine(pasta, arquivoXsd));
            doc.Validate((origem, e) =>
            {
                Log.WriteLine("ERRO de validação: " + e.Message);
                erros.AppendLine(e.Message);
            });
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML em desacordo com " + arquivoXsd + ":\n" + erros);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                   "<Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada neste plugin.</Mensagem>" +
                   "<Correcao>Utilize outra operação.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    /// <summary>Stores the municipal XML under xmlprefeitura/CNPJ/, one file per invoice number.</summary>
    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero + "_consulta.xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero + "_cancelamento.xml", xml);
        }

        private static void Grava(string cnpj, string arquivo, string xml)
        {
            string pasta = Path.Combine("xmlprefeitura", cnpj);
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, arquivo), xml);
        }
    }
}
