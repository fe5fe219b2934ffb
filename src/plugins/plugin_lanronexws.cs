using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace plugins
{
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Web.Services.Description;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using nfsetipos;
    using nfsecomum;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// One instance serves every operation. The instance field gsXmlPrefeitura carries a reply from
    /// the service call to its conversion within one method call, and gsNumeroNota, static per
    /// thread, carries the invoice number out of the static builders MontaCompNfse and
    /// MontaRetCancelamento.
    /// </summary>
    public class plugin_lanronexws : IPluginSolucao
    {
        /// <summary>
        /// Last raw reply from a query or cancellation call. Both environment branches write it,
        /// and the code after them reads it twice, once to convert and once to store, so the stored
        /// XML is exactly the converted one. BeltaroEnviarLoteRps keeps its reply in a local
        /// variable instead.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Returned by Versao. VERSAO below is not returned; it only tags the log line written at
        /// the start of each operation.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 22/03/2021";
        /// <summary>
        /// Passed as the target namespace to every ValidaXML call and written as the default xmlns
        /// of every reply string built below. The caller therefore receives replies in the same
        /// namespace the requests are validated against.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// First argument of every generated proxy call. Its versaoDados of 2.02 matches the versao
        /// that both lot conversions fix on LoteRps.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
        /// <summary>
        /// Municipality code that selects the proxy_lanronexws_vicosa proxies. Every other code,
        /// and a missing one, selects the proxy_lanronexws proxies. Lots and cancellations compare
        /// it as an int; queries compare its ToString with the configuration text.
        /// </summary>
        private const int VICOSA = 3171303;
        /// <summary>
        /// Read only by FormataNumeroNota, where it is compared as text, to decide when an invoice
        /// number is rewritten before a range query or a cancellation.
        /// </summary>
        private const int MONTES_CLAROS = 3143302;
        /// <summary>
        /// Hands VERSAONOVA back through the ref parameter, overwriting whatever the caller passed
        /// in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        /// <summary>
        /// Assigns fixed texts to both parameters. The operations below do not read them; each one
        /// uses the url its caller passes.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "LINK DE PRODUCAO";
            homologacao = "LINK DE HOMOLOGACAO";
        }

        /// <summary>
        /// Has the RemoteCertificateValidationCallback shape. It logs the presented certificate's
        /// name and returns true only when sslPolicyErrors is None. A name mismatch, an unavailable
        /// certificate or a chain error each make the check fail.
        /// </summary>
        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one lot of RPS. The provider's envioSincrono setting chooses between
        /// RecepcionarLoteRps and RecepcionarLoteRpsSincrono. Both branches convert, serialize,
        /// sign when a certificate is given, validate, call the proxy chosen by Ambiente and
        /// municipality, and read the reply with converteEnviarLoteRpsRespostaOrig. resposta is
        /// therefore an EnviarLoteRpsResposta text in either mode.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroEnviarLoteRps " + VERSAO);
            nfse_lanronexws.EnviarLoteRpsEnvio loteEnvio;
            Stream stm;
            XmlSerializer serializer;
            byte[] buffer;
            string xml;
            XmlDocument xmlDocumentoLote;
            string pref_retorno;

            // The setting is looked up by the lot's CPF/CNPJ and must not be null, since Trim runs
            // on it directly. After Trim and ToLower, 'nao', ' NAO ' or 'Nao' select this
            // asynchronous branch. Any other text, including empty or 'sim', selects the
            // synchronous branch below.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "envioSincrono").Trim().ToLower().Equals("nao"))
            {
                // ConverteEnviarLoteRpsEnvio indexes ListaRps up to QuantidadeRps. It also copies
                // the lot and RPS Ids that the signing calls below look up.
                loteEnvio = ConverteEnviarLoteRpsEnvio(envio);

                // 512000 is only the starting capacity. MemoryStream grows when the serialized lot
                // is larger, and Length below gives the real size.
                stm = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(nfse_lanronexws.EnviarLoteRpsEnvio));
                serializer.Serialize(stm, loteEnvio);
                // Serialize leaves the position at the end. Without this rewind, Read would copy
                // nothing and LoadXml would fail on an empty string.
                stm.Seek(0, SeekOrigin.Begin);
                buffer = new byte[stm.Length];
                // A MemoryStream hands back all requested bytes in one Read, so a single call
                // fills the buffer.
                stm.Read(buffer, 0, (int)stm.Length);
                xml = Encoding.UTF8.GetString(buffer);
                Log.WriteLine("ENVIO convertido\r\n" + xml);

                xmlDocumentoLote = new XmlDocument();
                // The text is loaded into a DOM because the signing calls take the document by ref
                // and the validation takes a document, not a string.
                xmlDocumentoLote.LoadXml(xml);
                //Assina nó InfDeclaracaoPrestacaoServico / LoteRps
                if (certificado != null)
                {
                    // With certificado null this block is skipped entirely: the lot is sent
                    // unsigned, and validation still runs on the unsigned DOM.
                    Log.WriteLine("certificado versao:" + certificado.Version);
                    Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                    // The InfDeclaracaoPrestacaoServico elements lie inside LoteRps. Handling them
                    // first means the LoteRps call sees the document as the first call left it;
                    // swapping the two calls would change what that pass sees. 'Id' names the
                    // attribute by which each element is found, filled from the RPS and lot Ids
                    // during conversion.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlDocumentoLote);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDocumentoLote);
                }
                // Read after the ref calls, so the text sent is the DOM as they left it. If a call
                // replaced xmlDocumentoLote, this line picks up the new instance.
                xml = xmlDocumentoLote.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xml);

                // Validation runs on the final DOM, after signing, so the schema checks exactly
                // what is sent.
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", xmlDocumentoLote);

                // ToLower makes 'P' and 'p' both mean production. Any other value, including
                // empty, uses the homologation proxies; a null Ambiente throws here.
                if (envio.Ambiente.ToLower().Equals("p"))
                {
                    // Both proxies are created and given the same url. The municipality choice
                    // therefore changes only which proxy class is called, never the endpoint.
                    proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                    proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                    wservice.Url = url;
                    wservice_vicosa.Url = url;
                    // A case-sensitive prefix test on the caller's url decides whether the client
                    // certificate is added.
                    if (url.StartsWith("https"))
                    {
                        wservice.ClientCertificates.Add(certificado);
                    }
                    pref_retorno = "";
                    // Lots route by the prestador address code in ComplementoLote, an int compared
                    // with VICOSA. For example, 3171303 uses the vicosa proxy and any other value
                    // uses the default one.
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == VICOSA)
                        pref_retorno = wservice_vicosa.RecepcionarLoteRps(CABECALHO, xml);
                    else
                        pref_retorno = wservice.RecepcionarLoteRps(CABECALHO, xml);
                    Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                }
                else
                {
                    proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                    proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                    wservice.Url = url;
                    wservice_vicosa.Url = url;
                    if (url.StartsWith("https"))
                    {
                        wservice.ClientCertificates.Add(certificado);
                    }
                    pref_retorno = "";
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == VICOSA)
                        pref_retorno = wservice_vicosa.RecepcionarLoteRps(CABECALHO, xml);
                    else
                        pref_retorno = wservice.RecepcionarLoteRps(CABECALHO, xml);
                    Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                }
                // The reply is converted straight from the local variable. For lots, nothing is
                // put in gsXmlPrefeitura and nothing is stored.
                resposta = converteEnviarLoteRpsRespostaOrig(pref_retorno, envio);
            }
            else
            {
                // Synchronous branch: the same steps as the asynchronous one, with
                // EnviarLoteRpsSincronoEnvio and RecepcionarLoteRpsSincrono. Changes to signing,
                // validation or routing have to be made in both branches for the two modes to stay
                // alike.
                nfse_lanronexws.EnviarLoteRpsSincronoEnvio loteEnvioSinc;
                loteEnvioSinc = ConverteEnviarLoteRpsSincronoEnvio(envio);

                // Same serialize, rewind and read sequence as above; the asynchronous branch
                // explains why each step is needed.
                stm = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(nfse_lanronexws.EnviarLoteRpsSincronoEnvio));
                serializer.Serialize(stm, loteEnvioSinc);
                stm.Seek(0, SeekOrigin.Begin);
                buffer = new byte[stm.Length];
                stm.Read(buffer, 0, (int)stm.Length);
                xml = Encoding.UTF8.GetString(buffer);
                Log.WriteLine("ENVIO convertido\r\n" + xml);

                xmlDocumentoLote = new XmlDocument();
                xmlDocumentoLote.LoadXml(xml);
                //Assina nó InfDeclaracaoPrestacaoServico / LoteRps
                if (certificado != null)
                {
                    Log.WriteLine("certificado versao:" + certificado.Version);
                    Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                    // Same two signing calls, in the same inner-then-outer order, as the
                    // asynchronous branch.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlDocumentoLote);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlDocumentoLote);
                }
                xml = xmlDocumentoLote.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xml);

                ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", xmlDocumentoLote);

                // Production and homologation are chosen exactly as in the asynchronous branch.
                if (envio.Ambiente.ToLower().Equals("p"))
                {
                    proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                    proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                    wservice.Url = url;
                    wservice_vicosa.Url = url;
                    if (url.StartsWith("https"))
                    {
                        wservice.ClientCertificates.Add(certificado);
                    }
                    pref_retorno = "";
                    // Only the operation differs from the asynchronous branch;
                    // RecepcionarLoteRpsSincrono takes the same header and signed text.
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == VICOSA)
                        pref_retorno = wservice_vicosa.RecepcionarLoteRpsSincrono(CABECALHO, xml);
                    else
                        pref_retorno = wservice.RecepcionarLoteRpsSincrono(CABECALHO, xml);
                    Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                }
                else
                {
                    proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                    proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                    wservice.Url = url;
                    wservice_vicosa.Url = url;
                    if (url.StartsWith("https"))
                    {
                        wservice.ClientCertificates.Add(certificado);
                    }
                    pref_retorno = "";
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == VICOSA)
                        pref_retorno = wservice_vicosa.RecepcionarLoteRpsSincrono(CABECALHO, xml);
                    else
                        pref_retorno = wservice.RecepcionarLoteRpsSincrono(CABECALHO, xml);
                    Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                }
                // The synchronous reply goes through the same converter, which recognises only
                // CodigoErro, MensagemRetorno or the NumeroLote, DataRecebimento and Protocolo
                // receipt. Any invoice data in the reply is not turned into CompNfse here.
                resposta = converteEnviarLoteRpsRespostaOrig(pref_retorno, envio);
            }
        }

        /// <summary>
        /// tentativas and intervalo are not read. resposta is whatever
        /// Rotinas.OperacaoNaoImplementada returns for this operation name. Synchronous sending is
        /// reached through BeltaroEnviarLoteRps when envioSincrono is not 'nao'.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroEnviarLoteRpsSincrono " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }
        /// <summary>
        /// Queries a lot by protocol. A protocol with three or more dot-separated parts is answered
        /// from a file under 'lotes'; any other goes to the service. The reply is kept in
        /// gsXmlPrefeitura, converted, and stored when the conversion produced an invoice number.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroConsultarLoteRps " + VERSAO);

            // The query carries only the prestador identification and the protocol; it is
            // validated but never signed.
            nfse_lanronexws.ConsultarLoteRpsEnvio envioPref = ConverteConsultarLoteRpsEnvio(envio);

            // Same serialize, rewind and read sequence as in BeltaroEnviarLoteRps. The rewind is
            // what lets Read see the serialized bytes.
            Stream stm = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_lanronexws.ConsultarLoteRpsEnvio));
            serializer.Serialize(stm, envioPref);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stm.Length];
            stm.Read(buffer, 0, (int)stm.Length);
            string xml = Encoding.UTF8.GetString(buffer);

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument x = new XmlDocument();
            x.LoadXml(xml);

            // Validation runs before the protocol check, so the request is validated even when the
            // answer will come from a local file.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", x);

            // 'P' or 'p' selects production. A null Ambiente throws before any proxy is built.
            if (envio.Ambiente.ToLower().Equals("p"))
            {
                proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }

                string pref_retorno;

                // The number of parts decides the source. A protocol such as 'a.b.c' splits into 3
                // and is read from lotes/a.b.c, while one without dots splits into 1 and goes to
                // the service. Protocolo must not be null.
                string[] prot = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');

                pref_retorno = "";

                if (prot.Length >= 3)  //verifica se veio o protocolo gerado pela prefeitura
                {
                    // BuscaNotaPorProtocolo returns '' when the file is absent or unreadable.
                    // Converting '' fails to parse even after the declaration retry, so the caller
                    // receives the Situacao 1 E99 reply.
                    pref_retorno = BuscaNotaPorProtocolo(envio.ConsultarLoteRpsEnvio.Protocolo);
                }
                else
                {
                    String codigoMunicipio;
                    // Queries route by the configuration key looked up by the prestador CPF/CNPJ,
                    // not by a code in the request. Null, or any value other than VICOSA's text,
                    // uses the default proxy, which the log labels Montes Claros.
                    codigoMunicipio = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    Log.WriteLine("CodMunicipio ChaveConfigurador: " + codigoMunicipio);

                    if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    {
                        Log.WriteLine("CodMunicipio = Vicosa: " + codigoMunicipio);
                        pref_retorno = wservice_vicosa.ConsultarLoteRps(CABECALHO, xml);
                    }
                    else
                    { 
                        Log.WriteLine("CodMunicipio = Montes Claros: " + codigoMunicipio);
                        pref_retorno = wservice.ConsultarLoteRps(CABECALHO, xml);
                    }
                }
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                // Set on both the local-file path and the service path, so the conversion and the
                // storing below always read this call's reply.
                gsXmlPrefeitura = pref_retorno;
            }
            else
            {
                // Homologation branch: the same steps as production, with the _homo proxy classes.
                proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }
                string pref_retorno;

                // Same dot-count rule as in the production branch.
                String[] prot = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');

                pref_retorno = "";

                if (prot.Length >= 3)  //verifica se veio o protocolo gerado pela prefeitura
                {
                    pref_retorno = BuscaNotaPorProtocolo(envio.ConsultarLoteRpsEnvio.Protocolo);
                }
                else
                {
                    String codigoMunicipio;
                    codigoMunicipio = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    Log.WriteLine("CodMunicipio ChaveConfigurador: " + codigoMunicipio);

                    // Same configuration-based routing as in the production branch.
                    if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    {
                        Log.WriteLine("CodMunicipio = Vicosa: " + codigoMunicipio);
                        pref_retorno = wservice_vicosa.ConsultarLoteRps(CABECALHO, xml);
                    }
                    else
                    {
                        Log.WriteLine("CodMunicipio = Montes Claros: " + codigoMunicipio);
                        pref_retorno = wservice.ConsultarLoteRps(CABECALHO, xml);
                    }
                }
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }

            // Cleared here so that a number left on this thread by an earlier query or
            // cancellation cannot cause this reply to be stored.
            gsNumeroNota = "";
            resposta = ConverteConsultarLoteRpsRespostaOrig(gsXmlPrefeitura, envio);
            // gsNumeroNota is set only when MontaCompNfse runs, so a reply without an invoice is
            // not stored.
            if (gsNumeroNota != "")
            {
                // Stored under the prestador CPF/CNPJ and the number in the form MontaCompNfse
                // produced, which means after retornaNumeroNfse when the provider parameter calls
                // for it.
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries one invoice by RPS number, series and type. It follows the same conversion,
        /// validation and routing steps as BeltaroConsultarLoteRps, but has no local-file path and
        /// no signing.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroConsultarNfseRps " + VERSAO);

            // Copies the prestador and the RPS identification; nothing is formatted.
            nfse_lanronexws.ConsultarNfseRpsEnvio envioPref = ConverteConsultarNfseRpsEnvio(envio);

            Stream stm = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_lanronexws.ConsultarNfseRpsEnvio));
            serializer.Serialize(stm, envioPref);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stm.Length];
            stm.Read(buffer, 0, (int)stm.Length);
            string xml = Encoding.UTF8.GetString(buffer);

            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument x = new XmlDocument();
            x.LoadXml(xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", x);

            // 'P' or 'p' selects production; everything else selects homologation.
            if (envio.Ambiente.ToLower().Equals("p"))
            {
                proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }

                string pref_retorno;
                pref_retorno = "";
                String codigoMunicipio;
                // Routing uses the configuration key for the prestador CPF/CNPJ. Null, or any
                // value other than VICOSA's text, selects the default proxy.
                codigoMunicipio = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    pref_retorno = wservice_vicosa.ConsultarNfsePorRps(CABECALHO, xml);
                else
                    pref_retorno = wservice.ConsultarNfsePorRps(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                // Kept for both the conversion and the storing below.
                gsXmlPrefeitura = pref_retorno;
            }
            else
            {
                proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }

                string pref_retorno;
                pref_retorno = "";
                String codigoMunicipio;
                // Same configuration-based routing as in the production branch.
                codigoMunicipio = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    pref_retorno = wservice_vicosa.ConsultarNfsePorRps(CABECALHO, xml);
                else
                    pref_retorno = wservice.ConsultarNfsePorRps(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }

            // Cleared before conversion. ConverteConsultarNfseRpsRespostaOrig reaches
            // MontaCompNfse, and so sets the number, whenever the reply holds any Numero element.
            gsNumeroNota = "";
            resposta = ConverteConsultarNfseRpsRespostaOrig(gsXmlPrefeitura, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);


            if (gsNumeroNota != "")
            {
                // Stored with the prestador CPF/CNPJ and the number read from the reply.
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries a range of invoice numbers. The configuration key is read first because it is
        /// used twice: ConverteConsultarNfseEnvio needs it to format the range bounds, and the same
        /// value routes the call.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroConsultarNfse " + VERSAO);

            String codigoMunicipio;
            // May return null. FormataNumeroNota then leaves the numbers unchanged, and the call
            // goes to the default proxy.
            codigoMunicipio = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);

            // For MONTES_CLAROS, both NumeroNfseInicial and NumeroNfseFinal pass through
            // FormataNumeroNota; other codes send them as given.
            nfse_lanronexws.ConsultarNfseFaixaEnvio envioPref = ConverteConsultarNfseEnvio(envio, codigoMunicipio);

            Stream stm = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_lanronexws.ConsultarNfseFaixaEnvio));
            serializer.Serialize(stm, envioPref);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stm.Length];
            stm.Read(buffer, 0, (int)stm.Length);
            string xml = Encoding.UTF8.GetString(buffer);

            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument x = new XmlDocument();
            x.LoadXml(xml);

            // Validated unsigned; the range query has no signing step.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", x);

            if (envio.Ambiente.ToLower().Equals("p"))
            {
                proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }

                string pref_retorno;
                pref_retorno = "";
                // The same configuration value used for formatting picks the proxy, so a range
                // formatted for MONTES_CLAROS is sent to the default proxy.
                if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    pref_retorno = wservice_vicosa.ConsultarNfseFaixa(CABECALHO, xml);
                else
                    pref_retorno = wservice.ConsultarNfseFaixa(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }
            else
            {
                proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }

                string pref_retorno;
                pref_retorno = "";
                if ((codigoMunicipio != null) && (codigoMunicipio == VICOSA.ToString()))
                    pref_retorno = wservice_vicosa.ConsultarNfseFaixa(CABECALHO, xml);
                else
                    pref_retorno = wservice.ConsultarNfseFaixa(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }

            // Cleared so that only this range reply can set a number to store.
            gsNumeroNota = "";
            // Only the first invoice of the range reaches the converted reply and gsNumeroNota,
            // because MontaCompNfse reads index 0 of each element list.
            resposta = ConverteConsultarNfseFaixaRespostaOrig(gsXmlPrefeitura, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            // A reply made only of messages leaves the number empty, and nothing is stored.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }
        /// <summary>
        /// Cancels one invoice. It converts the request, signs InfPedidoCancelamento when a
        /// certificate is given, validates, and calls CancelarNfse on the proxy chosen by Ambiente
        /// and the request's CodigoMunicipio. It then converts the reply and stores it when a
        /// cancellation number was read.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lanronexws BeltaroCancelarNfse " + VERSAO);

            // The number inside IdentificacaoNfse is formatted by FormataNumeroNota using the
            // request's own CodigoMunicipio.
            nfse_lanronexws.CancelarNfseEnvio envioPref = ConverteCancelarNfseEnvio(envio);

            Stream stm = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_lanronexws.CancelarNfseEnvio));
            serializer.Serialize(stm, envioPref);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stm.Length];
            stm.Read(buffer, 0, (int)stm.Length);
            string xml = Encoding.UTF8.GetString(buffer);

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument x = new XmlDocument();
            x.LoadXml(xml);

            // Without a certificate, xml keeps the serializer's text, and the unsigned DOM is
            // validated and sent.
            if (certificado != null)
            {
                //Assina nó InfPedidoCancelamento
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref x);

                // Refreshed only after signing; without this line the unsigned text would be sent
                // while the signed DOM is validated.
                xml = x.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            // Runs on the signed DOM when signing happened, so the validated document matches the
            // sent text.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_lanronexws.xsd", x);

            if (envio.Ambiente.ToLower().Equals("p"))
            {
                proxy_lanronexws.NfseWebService wservice = new proxy_lanronexws.NfseWebService();
                proxy_lanronexws_vicosa.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }
                string pref_retorno;
                pref_retorno = "";
                // Cancellations route by the int CodigoMunicipio carried in the request, the same
                // value used to format the number, not by the configuration key.
                if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == VICOSA)
                    pref_retorno = wservice_vicosa.CancelarNfse(CABECALHO, xml);
                else
                    pref_retorno = wservice.CancelarNfse(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }
            else
            {
                proxy_lanronexws_homo.NfseWebService wservice = new proxy_lanronexws_homo.NfseWebService();
                proxy_lanronexws_vicosa_homo.NfseWebService wservice_vicosa = new proxy_lanronexws_vicosa_homo.NfseWebService();
                wservice.Url = url;
                wservice_vicosa.Url = url;
                if (url.StartsWith("https"))
                {
                    wservice.ClientCertificates.Add(certificado);
                }
                string pref_retorno;
                pref_retorno = "";
                // Same request-based routing as in the production branch.
                if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == VICOSA)
                    pref_retorno = wservice_vicosa.CancelarNfse(CABECALHO, xml);
                else
                    pref_retorno = wservice.CancelarNfse(CABECALHO, xml);
                Log.WriteLine("RESPOSTA\r\n" + pref_retorno);
                gsXmlPrefeitura = pref_retorno;
            }
            
            // Cleared so that only a number set by MontaRetCancelamento during this conversion
            // counts.
            gsNumeroNota = "";
            resposta = ConverteCancelarNfseRespostaOrig(gsXmlPrefeitura, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            // The municipal reply is stored only when MontaRetCancelamento set a number, so replies
            // made only of messages are not stored.
            if (gsNumeroNota != "")
            {
                // Stored as a cancellation, under the CPF/CNPJ of IdentificacaoNfse and the number
                // read from the reply.
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }

        }
        /// <summary>
        /// Static per thread: shared by the plugin instances of one thread only; each query and
        /// cancellation clears it before converting its reply.
        /// </summary>
        [ThreadStatic]
        private static string gsNumeroNota = "";
        /// <summary>
        /// Returns Rotinas.OperacaoNaoImplementada's text for this operation name; none of the
        /// arguments are read.
        /// </summary>
        private String ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        #region Converte de Retorno Original para Padrão Beltaro DPS

        #region EnviarLoteRps
        /// <summary>
        /// Builds the municipal lot field by field from the plugin's lot. Each RPS becomes one
        /// declaration, with the RPS, service values, prestador and tomador copied. RpsSubstituido
        /// and Intermediario are set to null, so those parts of the input are not sent.
        /// </summary>
        public nfse_lanronexws.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_lanronexws.EnviarLoteRpsEnvio dest = new nfse_lanronexws.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_lanronexws.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // Fixed at 2.02, the version declared in CABECALHO.
            dest.LoteRps.versao = "2.02";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            dest.LoteRps.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            // Cnpj maps to value 0 of nfse_lanronexws.ItemChoiceType and any other choice maps to
            // 1, so the cast relies on that enum listing the CNPJ choice first. The same mapping
            // is repeated for each CPF/CNPJ below.
            dest.LoteRps.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // Sized from QuantidadeRps, not from the input list. With QuantidadeRps 2 and three
            // input RPS, only the first two are converted. With QuantidadeRps 3 and two input RPS,
            // the loop throws at index 2.
            dest.LoteRps.ListaRps = new nfse_lanronexws.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_lanronexws.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_lanronexws.tcInfDeclaracaoPrestacaoServico();
                nfse_lanronexws.tcInfDeclaracaoPrestacaoServico destSubstInfDeclaracaoPrestacaoServico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico origSubstInfDeclaracaoPrestacaoServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destSubstInfDeclaracaoPrestacaoServico.Rps = new nfse_lanronexws.tcInfRps();
                nfse_lanronexws.tcInfRps destSubstRps = destSubstInfDeclaracaoPrestacaoServico.Rps;
                tcInfRps origSubstRps = origSubstInfDeclaracaoPrestacaoServico.Rps;
                // Competencia is copied as is, and ConverteNfse copies it back the same way on
                // replies.
                destSubstInfDeclaracaoPrestacaoServico.Competencia = origSubstInfDeclaracaoPrestacaoServico.Competencia;

                destSubstInfDeclaracaoPrestacaoServico.Servico = new nfse_lanronexws.tcDadosServico();
                nfse_lanronexws.tcDadosServico destSubstServico = destSubstInfDeclaracaoPrestacaoServico.Servico;
                tcDadosServico origSubstServico = origSubstInfDeclaracaoPrestacaoServico.Servico;

                // The declaration takes its Id from the RPS Id. This is the Id attribute the first
                // signing call in BeltaroEnviarLoteRps looks up on InfDeclaracaoPrestacaoServico.
                destSubstInfDeclaracaoPrestacaoServico.Id = origSubstRps.Id;

                destSubstRps.IdentificacaoRps = new nfse_lanronexws.tcIdentificacaoRps();
                destSubstRps.IdentificacaoRps.Numero = origSubstRps.IdentificacaoRps.Numero;
                destSubstRps.IdentificacaoRps.Serie = origSubstRps.IdentificacaoRps.Serie;
                destSubstRps.IdentificacaoRps.Tipo = origSubstRps.IdentificacaoRps.Tipo;
                destSubstRps.DataEmissao = origSubstRps.DataEmissao;
                destSubstRps.Status = origSubstRps.Status;
                // Always cleared, so replacement-RPS data in the input is never sent.
                destSubstRps.RpsSubstituido = null;

                // Each optional value is copied together with its Specified flag, which
                // XmlSerializer reads to decide whether to write the element. Copying one without
                // the other would drop or add the element.
                destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
                destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;

                destSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = origSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                destSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal = origSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal;

                destSubstServico.Valores = new nfse_lanronexws.tcValoresDeclaracaoServico();
                nfse_lanronexws.tcValoresDeclaracaoServico destValores = destSubstServico.Valores;
                tcValoresDeclaracaoServico origValores = origSubstServico.Valores;

                // ValorServicos has no Specified flag here and is always written; every other
                // amount carries its own presence flag across.
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

                destSubstServico.IssRetido = origSubstServico.IssRetido;
                // Only IssRetido 1 sets ResponsavelRetencao, always to 1 and flagged present. Any
                // other IssRetido leaves it absent.
                if (destSubstServico.IssRetido == 1)
                {
                    destSubstServico.ResponsavelRetencao = 1;
                    destSubstServico.ResponsavelRetencaoSpecified = true;
                }
                destSubstServico.ItemListaServico = origSubstServico.ItemListaServico;
                destSubstServico.CodigoCnaeSpecified = origSubstServico.CodigoCnaeSpecified;
                destSubstServico.CodigoCnae = origSubstServico.CodigoCnae;
                destSubstServico.CodigoTributacaoMunicipio = origSubstServico.CodigoTributacaoMunicipio;
                destSubstServico.Discriminacao = origSubstServico.Discriminacao;
                destSubstServico.CodigoMunicipio = origSubstServico.CodigoMunicipio;
                // A null country becomes '1058'. The tomador address check below compares against
                // this value, so a service with no country never sends a tomador country.
                if (origSubstServico.CodigoPais != null)
                    destSubstServico.CodigoPais = origSubstServico.CodigoPais;
                else
                    destSubstServico.CodigoPais = "1058";
                destSubstServico.ExigibilidadeISS = origSubstServico.ExigibilidadeISS;
                destSubstServico.MunicipioIncidenciaSpecified = false;
                // For ExigibilidadeISS 1, 6 or 7, the incidence municipality is the service
                // municipality and is flagged present. Other values keep the false set just above,
                // so the element is not written.
                if (origSubstServico.ExigibilidadeISS == 1 || origSubstServico.ExigibilidadeISS == 6 || origSubstServico.ExigibilidadeISS == 7)
                {
                    destSubstServico.MunicipioIncidenciaSpecified = true;
                    destSubstServico.MunicipioIncidencia = origSubstServico.CodigoMunicipio;
                }
                destSubstServico.NumeroProcesso = origSubstServico.NumeroProcesso;

                //PrestadorServico / Prestador
                destSubstInfDeclaracaoPrestacaoServico.Prestador = new nfse_lanronexws.tcIdentificacaoPrestador();
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
                // The prestador CPF/CNPJ uses the same 0-or-1 cast as the lot.
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(origSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = origSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = origSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;

                //TomadorServico / Tomador
                Log.WriteLine("0");
                // Tomador is created even when the input has none, so each declaration carries a
                // Tomador, left empty when the input had no tomador.
                destSubstInfDeclaracaoPrestacaoServico.Tomador = new nfse_lanronexws.tcDadosTomador();
                Log.WriteLine("1");
                if (origSubstInfDeclaracaoPrestacaoServico.Tomador != null)
                {
                    Log.WriteLine("2");
                    nfse_lanronexws.tcDadosTomador destDadosTomador = destSubstInfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador origDadosTomador = origSubstInfDeclaracaoPrestacaoServico.Tomador;

                    // Identification, address and contact are each copied only when present in the
                    // input.
                    if (origDadosTomador.IdentificacaoTomador != null)
                    {
                        destDadosTomador.IdentificacaoTomador = new nfse_lanronexws.tcIdentificacaoTomador();
                        if (origDadosTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destDadosTomador.IdentificacaoTomador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
                            destDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(origDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
                            destDadosTomador.IdentificacaoTomador.CpfCnpj.Item = origDadosTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destDadosTomador.IdentificacaoTomador.InscricaoMunicipal = origDadosTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    // RazaoSocial is copied whenever a tomador exists, even without
                    // identification.
                    destDadosTomador.RazaoSocial = origDadosTomador.RazaoSocial;

                    // This replacement runs before the address block so that the country check
                    // there sees the replaced value. ComplementoServicos must hold an entry at
                    // index i, and it is read only here, when a tomador exists and
                    // ExigibilidadeISS is 4.
                    if (origSubstServico.ExigibilidadeISS == 4) // se extiguível alterar pais onde o serviço foi prestado
                    {
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            destSubstServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                    }

                    if (origDadosTomador.Endereco != null)
                    {
                        destDadosTomador.Endereco = new nfse_lanronexws.tcEndereco();
                        destDadosTomador.Endereco.Endereco = origDadosTomador.Endereco.Endereco;
                        destDadosTomador.Endereco.Numero = origDadosTomador.Endereco.Numero;
                        destDadosTomador.Endereco.Complemento = origDadosTomador.Endereco.Complemento;
                        destDadosTomador.Endereco.Bairro = origDadosTomador.Endereco.Bairro;
                        destDadosTomador.Endereco.CodigoMunicipioSpecified = origDadosTomador.Endereco.CodigoMunicipioSpecified;
                        destDadosTomador.Endereco.CodigoMunicipio = origDadosTomador.Endereco.CodigoMunicipio;
                        destDadosTomador.Endereco.Uf = origDadosTomador.Endereco.Uf;

                        // CodigoPais is never null here, since both assignments above skip null
                        // values. For example, service country '1058' leaves the tomador address
                        // without a country. A replaced service country such as '123' copies the
                        // tomador's own CodigoPais when it has one.
                        if (destSubstServico.CodigoPais.Trim() != "1058")
                        {
                            if (origDadosTomador.Endereco.CodigoPais != null)
                                destDadosTomador.Endereco.CodigoPais = origDadosTomador.Endereco.CodigoPais.ToString();
                        }
                        destDadosTomador.Endereco.Cep = origDadosTomador.Endereco.Cep;
                    }

                    if (origDadosTomador.Contato != null)
                    {
                        destDadosTomador.Contato = new nfse_lanronexws.tcContato();
                        destDadosTomador.Contato.Telefone = origDadosTomador.Contato.Telefone;
                        destDadosTomador.Contato.Email = origDadosTomador.Contato.Email;
                    }
                }

                // Intermediario is never sent, and ConstrucaoCivil is not assigned.
                destSubstInfDeclaracaoPrestacaoServico.Intermediario = null;
            }
            return (dest);
        }

        /// <summary>
        /// Same field mapping as ConverteEnviarLoteRpsEnvio, with EnviarLoteRpsSincronoEnvio as the
        /// root. The two methods must be changed together for both sending modes to produce the
        /// same declarations.
        /// </summary>
        public nfse_lanronexws.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_lanronexws.EnviarLoteRpsSincronoEnvio dest = new nfse_lanronexws.EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new nfse_lanronexws.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // Fixed at 2.02, as in the asynchronous conversion.
            dest.LoteRps.versao = "2.02";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            dest.LoteRps.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            // Sized from QuantidadeRps. The input list must be at least that long, and extra
            // entries are ignored.
            dest.LoteRps.ListaRps = new nfse_lanronexws.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_lanronexws.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_lanronexws.tcInfDeclaracaoPrestacaoServico();

                nfse_lanronexws.tcInfDeclaracaoPrestacaoServico destSubstInfDeclaracaoPrestacaoServico = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico origSubstInfDeclaracaoPrestacaoServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destSubstInfDeclaracaoPrestacaoServico.Rps = new nfse_lanronexws.tcInfRps();
                nfse_lanronexws.tcInfRps destSubstRps = destSubstInfDeclaracaoPrestacaoServico.Rps;
                tcInfRps origSubstRps = origSubstInfDeclaracaoPrestacaoServico.Rps;
                destSubstInfDeclaracaoPrestacaoServico.Competencia = origSubstInfDeclaracaoPrestacaoServico.Competencia;

                destSubstInfDeclaracaoPrestacaoServico.Servico = new nfse_lanronexws.tcDadosServico();
                nfse_lanronexws.tcDadosServico destSubstServico = destSubstInfDeclaracaoPrestacaoServico.Servico;
                tcDadosServico origSubstServico = origSubstInfDeclaracaoPrestacaoServico.Servico;

                // The declaration Id comes from the RPS Id, which the signing step looks up.
                destSubstInfDeclaracaoPrestacaoServico.Id = origSubstRps.Id;

                destSubstRps.IdentificacaoRps = new nfse_lanronexws.tcIdentificacaoRps();
                destSubstRps.IdentificacaoRps.Numero = origSubstRps.IdentificacaoRps.Numero;
                destSubstRps.IdentificacaoRps.Serie = origSubstRps.IdentificacaoRps.Serie;
                destSubstRps.IdentificacaoRps.Tipo = origSubstRps.IdentificacaoRps.Tipo;
                destSubstRps.DataEmissao = origSubstRps.DataEmissao;
                destSubstRps.Status = origSubstRps.Status;
                destSubstRps.RpsSubstituido = null;

                destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
                destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;

                destSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = origSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                destSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal = origSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal;

                destSubstServico.Valores = new nfse_lanronexws.tcValoresDeclaracaoServico();
                nfse_lanronexws.tcValoresDeclaracaoServico destValores = destSubstServico.Valores;
                tcValoresDeclaracaoServico origValores = origSubstServico.Valores;

                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;

                destSubstServico.IssRetido = origSubstServico.IssRetido;
                // Only IssRetido 1 sets ResponsavelRetencao to 1.
                if (destSubstServico.IssRetido == 1)
                {
                    destSubstServico.ResponsavelRetencao = 1;
                    destSubstServico.ResponsavelRetencaoSpecified = true;
                }
                destSubstServico.ItemListaServico = origSubstServico.ItemListaServico;
                destSubstServico.CodigoCnaeSpecified = origSubstServico.CodigoCnaeSpecified;
                destSubstServico.CodigoCnae = origSubstServico.CodigoCnae;
                destSubstServico.CodigoTributacaoMunicipio = origSubstServico.CodigoTributacaoMunicipio;
                destSubstServico.Discriminacao = origSubstServico.Discriminacao;
                destSubstServico.CodigoMunicipio = origSubstServico.CodigoMunicipio;
                // A null country defaults to '1058', which later suppresses the tomador country.
                if (origSubstServico.CodigoPais != null)
                    destSubstServico.CodigoPais = origSubstServico.CodigoPais;
                else
                    destSubstServico.CodigoPais = "1058";
                destSubstServico.ExigibilidadeISS = origSubstServico.ExigibilidadeISS;
                destSubstServico.MunicipioIncidenciaSpecified = false;
                // ExigibilidadeISS 1, 6 or 7 sets the incidence municipality to the service
                // municipality.
                if (origSubstServico.ExigibilidadeISS == 1 || origSubstServico.ExigibilidadeISS == 6 || origSubstServico.ExigibilidadeISS == 7)
                {
                    destSubstServico.MunicipioIncidenciaSpecified = true;
                    destSubstServico.MunicipioIncidencia = origSubstServico.CodigoMunicipio;
                }
                destSubstServico.NumeroProcesso = origSubstServico.NumeroProcesso;

                //PrestadorServico / Prestador
                destSubstInfDeclaracaoPrestacaoServico.Prestador = new nfse_lanronexws.tcIdentificacaoPrestador();
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(origSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = origSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = origSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;

                //TomadorServico / Tomador
                destSubstInfDeclaracaoPrestacaoServico.Tomador = new nfse_lanronexws.tcDadosTomador();
                // The Tomador object exists even without input; only the parts present in the
                // input are filled.
                if (origSubstInfDeclaracaoPrestacaoServico.Tomador != null)
                {
                    nfse_lanronexws.tcDadosTomador destDadosTomador = destSubstInfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador origDadosTomador = origSubstInfDeclaracaoPrestacaoServico.Tomador;

                    if (origDadosTomador.IdentificacaoTomador != null)
                    {
                        destDadosTomador.IdentificacaoTomador = new nfse_lanronexws.tcIdentificacaoTomador();
                        if (origDadosTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destDadosTomador.IdentificacaoTomador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
                            destDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(origDadosTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
                            destDadosTomador.IdentificacaoTomador.CpfCnpj.Item = origDadosTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        destDadosTomador.IdentificacaoTomador.InscricaoMunicipal = origDadosTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destDadosTomador.RazaoSocial = origDadosTomador.RazaoSocial;

                    // Runs before the address block so that the country check sees this
                    // replacement; it needs ComplementoServicos[i].
                    if (origSubstServico.ExigibilidadeISS == 4) // se extiguível alterar pais onde o serviço foi prestado
                    {
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            destSubstServico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                    }

                    if (origDadosTomador.Endereco != null)
                    {
                        destDadosTomador.Endereco = new nfse_lanronexws.tcEndereco();
                        destDadosTomador.Endereco.Endereco = origDadosTomador.Endereco.Endereco;
                        destDadosTomador.Endereco.Numero = origDadosTomador.Endereco.Numero;
                        destDadosTomador.Endereco.Complemento = origDadosTomador.Endereco.Complemento;
                        destDadosTomador.Endereco.Bairro = origDadosTomador.Endereco.Bairro;
                        destDadosTomador.Endereco.CodigoMunicipioSpecified = origDadosTomador.Endereco.CodigoMunicipioSpecified;
                        destDadosTomador.Endereco.CodigoMunicipio = origDadosTomador.Endereco.CodigoMunicipio;
                        destDadosTomador.Endereco.Uf = origDadosTomador.Endereco.Uf;

                        // The tomador country is sent only when the service country is not '1058'.
                        if (destSubstServico.CodigoPais.Trim() != "1058")
                        {
                            if (origDadosTomador.Endereco.CodigoPais != null)
                                destDadosTomador.Endereco.CodigoPais = origDadosTomador.Endereco.CodigoPais.ToString();
                        }
                        destDadosTomador.Endereco.Cep = origDadosTomador.Endereco.Cep;
                    }

                    if (origDadosTomador.Contato != null)
                    {
                        destDadosTomador.Contato = new nfse_lanronexws.tcContato();
                        destDadosTomador.Contato.Telefone = origDadosTomador.Contato.Telefone;
                        destDadosTomador.Contato.Email = origDadosTomador.Contato.Email;
                    }
                }

                // Intermediario is never sent.
                destSubstInfDeclaracaoPrestacaoServico.Intermediario = null;
            }
            return (dest);
        }

        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_lanronexws.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new EnviarLoteRpsResposta();
            return (dest);
        }
        #endregion
        #region ConsultarLoteRps
        /// <summary>
        /// Copies the prestador identification and the protocol unchanged. BeltaroConsultarLoteRps
        /// splits this same protocol text to choose the local-file path.
        /// </summary>
        public nfse_lanronexws.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_lanronexws.ConsultarLoteRpsEnvio dest = new nfse_lanronexws.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_lanronexws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return (dest);
        }

        /// <summary>
        /// Converts a deserialized lot query reply into the plugin type. Situacao is copied, then
        /// Item is filled from psXml or from orig.Item depending on its runtime type. orig.Item
        /// must not be null, since GetType is called on it.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_lanronexws.ConsultarLoteRpsResposta orig, string psXml)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;

            // Situacao 3 fills Item from the raw XML first. The type checks below run afterwards
            // and replace Item whenever they match.
            if (dest.Situacao == 3)
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLoteXml(psXml, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }

            // Plain messages are re-read from psXml rather than from the object, which also picks
            // up Correcao when present.
            if (orig.Item.GetType() == typeof(nfse_lanronexws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            // Lot messages with RPS identification come from the object and replace anything set
            // above.
            if (orig.Item.GetType() == typeof(nfse_lanronexws.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_lanronexws.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_lanronexws.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // The list always has exactly one entry, built from CompNfse[0] with versao fixed
                // at 2.00; further invoices in the reply are not converted.
                nfsetipos.tcCompNfse[] l = new nfsetipos.tcCompNfse[1];
                l[0] = new tcCompNfse();
                nfse_lanronexws.ConsultarLoteRpsRespostaListaNfse plist = (nfse_lanronexws.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                l[0].Nfse = new nfsetipos.tcNfse();
                l[0].Nfse.versao = "2.00";
                l[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_lanronexws.tcInfNfse inforigem = plist.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse infdest = l[0].Nfse.InfNfse;
                ConverteNfse(inforigem, infdest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = l;
            }
            return (dest);
        }
        #endregion
        #region ConsultarNfseRps
        /// <summary>
        /// Copies the prestador and the RPS number, series and type. Nothing is formatted, unlike
        /// the range and cancel requests.
        /// </summary>
        public nfse_lanronexws.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_lanronexws.ConsultarNfseRpsEnvio dest = new nfse_lanronexws.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_lanronexws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_lanronexws.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return (dest);
        }
        /// <summary>
        /// Produces either a message list re-read from psXml or one invoice converted by
        /// ConverteCompNfse. Any other Item type leaves Item unset.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_lanronexws.ConsultarNfseRpsResposta orig, string psXml)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_lanronexws.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_lanronexws.tcCompNfse))
            {
                dest.Item = ConverteCompNfse((nfse_lanronexws.tcCompNfse)orig.Item);
            }
            return (dest);
        }
        #endregion
        #region ConsultarNfse
        /// <summary>
        /// CodigoMunicipio comes from the configuration key and decides, through FormataNumeroNota,
        /// whether both bounds are rewritten.
        /// </summary>
        public nfse_lanronexws.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig, string CodigoMunicipio)
        {
            nfse_lanronexws.ConsultarNfseFaixaEnvio dest = new nfse_lanronexws.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_lanronexws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_lanronexws.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = FormataNumeroNota(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial, CodigoMunicipio);
            dest.Faixa.NumeroNfseFinal = FormataNumeroNota(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal, CodigoMunicipio);
            // Pagina is passed through as the caller gave it.
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return (dest);
        }

        /// <summary>
        /// Converts a deserialized range reply. Messages are recognised here by the array type
        /// tcMensagemRetorno[], while the lot and RPS converters test the wrapper
        /// ListaMensagemRetorno.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_lanronexws.ConsultarNfseFaixaResposta orig, string psXml)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_lanronexws.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_lanronexws.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                // A one-entry list built from CompNfse[0] with versao 2.00, as in
                // ConverteConsultarLoteRpsResposta.
                nfsetipos.tcCompNfse[] l = new nfsetipos.tcCompNfse[1];
                l[0] = new tcCompNfse();
                nfse_lanronexws.ConsultarNfseFaixaRespostaListaNfse plist = (nfse_lanronexws.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                l[0].Nfse = new nfsetipos.tcNfse();
                l[0].Nfse.versao = "2.00";
                l[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_lanronexws.tcInfNfse inforigem = plist.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse infdest = l[0].Nfse.InfNfse;
                ConverteNfse(inforigem, infdest);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = l;
            }
            return (dest);
        }
        #endregion
        #region CancelarNfse
        /// <summary>
        /// Builds the cancellation request. Id is copied so that signing can find
        /// InfPedidoCancelamento. The number passes through FormataNumeroNota with the request's
        /// CodigoMunicipio as text, so 3143302 compares equal to MONTES_CLAROS.
        /// </summary>
        public nfse_lanronexws.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_lanronexws.CancelarNfseEnvio dest = new nfse_lanronexws.CancelarNfseEnvio();
            dest.Pedido = new nfse_lanronexws.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_lanronexws.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_lanronexws.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_lanronexws.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (nfse_lanronexws.ItemChoiceType)(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? 0 : 1);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormataNumeroNota(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero, orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString());
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // Always flagged present, so CodigoCancelamento is serialized even when it holds its
            // type's default.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return (dest);
        }

        /// <summary>
        /// Converts a deserialized cancellation reply: messages are re-read from psXml, and a
        /// tcRetCancelamento becomes a one-entry RetCancelamento. When NfseCancelamento is null,
        /// the method returns with Item unset.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_lanronexws.CancelarNfseResposta orig, string psXml)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_lanronexws.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_lanronexws.tcRetCancelamento))
            {
                nfse_lanronexws.tcRetCancelamento retCancelamento = (nfse_lanronexws.tcRetCancelamento)orig.Item;
                if (retCancelamento.NfseCancelamento == null)
                    return (dest);
                nfsetipos.RetCancelamento ret = new nfsetipos.RetCancelamento();
                ret.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                ret.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                // versao is fixed at 2.00, whatever the reply carried.
                ret.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento conf = new nfsetipos.tcConfirmacaoCancelamento();

                nfse_lanronexws.tcCancelamentoNfse cancelamento = retCancelamento.NfseCancelamento;
                nfse_lanronexws.tcConfirmacaoCancelamento conforig = cancelamento.Confirmacao;
                // Pedido is copied only when both Pedido and InfPedidoCancelamento exist; DataHora
                // is copied in either case.
                if (conforig.Pedido != null && conforig.Pedido.InfPedidoCancelamento != null)
                {
                    conf.Pedido = new nfsetipos.tcPedidoCancelamento();
                    conf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento confdest = conf.Pedido.InfPedidoCancelamento;
                    nfse_lanronexws.tcInfPedidoCancelamento confsource = conforig.Pedido.InfPedidoCancelamento;
                    confdest.Id = confsource.Id;
                    confdest.CodigoCancelamento = confsource.CodigoCancelamento;
                    confdest.CodigoCancelamentoSpecified = true;
                    if (confsource.IdentificacaoNfse != null)
                    {
                        confdest.IdentificacaoNfse = new tcIdentificacaoNfse();
                        if (confsource.IdentificacaoNfse.CpfCnpj != null)
                        {
                            confdest.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                            // The choice is always set to Cnpj, whatever the source element was.
                            confdest.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            confdest.IdentificacaoNfse.CpfCnpj.Item = confsource.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        confdest.IdentificacaoNfse.InscricaoMunicipal = confsource.IdentificacaoNfse.InscricaoMunicipal;
                        confdest.IdentificacaoNfse.CodigoMunicipio = confsource.IdentificacaoNfse.CodigoMunicipio;
                        confdest.IdentificacaoNfse.Numero = confsource.IdentificacaoNfse.Numero;
                    }
                }
                conf.DataHora = conforig.DataHora;
                ret.NfseCancelamento[0].Confirmacao = conf;
                dest.Item = ret;
            }
            return (dest);
        }

        /// <summary>
        /// Fills dest with every MensagemRetorno element of the raw reply, in document order and in
        /// any namespace, nested ones included. Codigo and Mensagem are found by name among each
        /// element's direct children and must be present; a missing one throws to the caller.
        /// </summary>
        private void ConverteListaMensagemRetorno(string psXml, nfsetipos.ListaMensagemRetorno dest)
        {
            XmlDocument x = new XmlDocument();
            // With no resolver, external DTDs and entities named in the reply are not fetched
            // while parsing.
            x.XmlResolver = null;
            x.LoadXml(psXml);
            XmlNodeList lnos = x.GetElementsByTagName("MensagemRetorno", "*");
            // Sized from the match count, so a reply with no MensagemRetorno gives an empty array,
            // not null.
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[lnos.Count];
            for (int i = 0; i < lnos.Count; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = lnos[i]["Codigo"].InnerText;
                dest.MensagemRetorno[i].Mensagem = lnos[i]["Mensagem"].InnerText;
                // Correcao is optional in a MensagemRetorno.
                if (lnos[i]["Correcao"] != null)
                    dest.MensagemRetorno[i].Correcao = lnos[i]["Correcao"].InnerText;
            }
        }

        /// <summary>
        /// Converts one municipal CompNfse, versao fixed at "2.00" as in the list conversions.
        /// </summary>
        private nfsetipos.tcCompNfse ConverteCompNfse(nfse_lanronexws.tcCompNfse orig)
        {
            nfsetipos.tcCompNfse dest = new nfsetipos.tcCompNfse();
            dest.Nfse = new nfsetipos.tcNfse();
            dest.Nfse.versao = "2.00";
            dest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
            ConverteNfse(orig.Nfse.InfNfse, dest.Nfse.InfNfse);
            return (dest);
        }
        /// <summary>
        /// Copies lot messages from the deserialized object. A null or empty list returns without
        /// touching dest, so dest.MensagemRetorno stays as the caller created it. Otherwise each
        /// entry must carry IdentificacaoRps.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_lanronexws.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Copies one invoice from the municipal types into the plugin's types. NfseSubstituida,
        /// OutrasInformacoes, Intermediario and ConstrucaoCivil are cleared, the RPS Status is
        /// fixed at 1, and the prestador CPF/CNPJ is marked Cnpj. Without
        /// DeclaracaoPrestacaoServico, the method stops after the header fields, the prestador
        /// address and OrgaoGerador.
        /// </summary>
        private void ConverteNfse(nfse_lanronexws.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            //O tipo dateTimes que o prefeitura usa não é o mesmo do TEF, desta forma removemos a passagem da propriedade "OutrasInformacoes" que acabava gerando exceção na desserialização dos dados.
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            // ValoresNfse is optional; when it is absent, the destination has no ValoresNfse.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            // PrestadorServico itself must be present; only its Endereco is optional.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                try
                {
                    // Convert.ToInt16 gives 0 for null and throws for text that is not a 16-bit
                    // number; the catch logs the failure and leaves 0. For example, '1058' gives
                    // 1058, while 'X1' is logged and gives 0.
                    nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt16(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                }
                catch
                {
                    Log.WriteLine("ERRO: Conversão do CodigoPais do Prestador. (ConverteNfse)");
                }
                // Presence follows the converted value, so a country that failed to convert, or
                // was 0, is not written.
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseDest.EnderecoPrestadorServico.CodigoPais != 0;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }
            // A reply invoice without a declaration returns here, leaving
            // DeclaracaoPrestacaoServico null.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico destSubstInfDeclaracaoPrestacaoServico = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_lanronexws.tcInfDeclaracaoPrestacaoServico origSubstInfDeclaracaoPrestacaoServico = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            destSubstInfDeclaracaoPrestacaoServico.Rps = new nfsetipos.tcInfRps();
            destSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            destSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = origSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            destSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = origSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            destSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = origSubstInfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
            destSubstInfDeclaracaoPrestacaoServico.Rps.DataEmissao = origSubstInfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            // Status is always 1, whatever the reply says.
            destSubstInfDeclaracaoPrestacaoServico.Rps.Status = 1;
            destSubstInfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = null;
            destSubstInfDeclaracaoPrestacaoServico.Competencia = origSubstInfDeclaracaoPrestacaoServico.Competencia;
            // Servico and its Valores are each optional; when present, every amount is copied with
            // its Specified flag.
            if (origSubstInfDeclaracaoPrestacaoServico.Servico != null)
            {
                destSubstInfDeclaracaoPrestacaoServico.Servico = new nfsetipos.tcDadosServico();
                nfse_lanronexws.tcDadosServico origSubstServico = origSubstInfDeclaracaoPrestacaoServico.Servico;
                nfsetipos.tcDadosServico destSubstServico = destSubstInfDeclaracaoPrestacaoServico.Servico;
                if (origSubstServico.Valores != null)
                {
                    destSubstInfDeclaracaoPrestacaoServico.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_lanronexws.tcValoresDeclaracaoServico origValores = origSubstServico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destValores = destSubstServico.Valores;
                    destValores.ValorServicos = origValores.ValorServicos;
                    destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                    destValores.ValorDeducoes = origValores.ValorDeducoes;
                    destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                    destValores.ValorPis = origValores.ValorPis;
                    destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                    destValores.ValorCofins = origValores.ValorCofins;
                    destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                    destValores.ValorInss = origValores.ValorInss;
                    destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                    destValores.ValorIr = origValores.ValorIr;
                    destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                    destValores.ValorCsll = origValores.ValorCsll;
                    destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                    destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                    destValores.ValorIss = origValores.ValorIss;
                    destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                    destValores.Aliquota = origValores.Aliquota;
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                    destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                    destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                }
                destSubstServico.IssRetido = origSubstServico.IssRetido;
                destSubstServico.ResponsavelRetencaoSpecified = origSubstServico.ResponsavelRetencaoSpecified;
                destSubstServico.ResponsavelRetencao = origSubstServico.ResponsavelRetencao;
                destSubstServico.ItemListaServico = origSubstServico.ItemListaServico;
                destSubstServico.CodigoCnaeSpecified = origSubstServico.CodigoCnaeSpecified;
                destSubstServico.CodigoCnae = origSubstServico.CodigoCnae;
                destSubstServico.CodigoTributacaoMunicipio = origSubstServico.CodigoTributacaoMunicipio;
                destSubstServico.Discriminacao = origSubstServico.Discriminacao;
                destSubstServico.CodigoMunicipio = origSubstServico.CodigoMunicipio;
                destSubstServico.CodigoPais = origSubstServico.CodigoPais;
                destSubstServico.ExigibilidadeISS = origSubstServico.ExigibilidadeISS;
                destSubstServico.MunicipioIncidenciaSpecified = origSubstServico.MunicipioIncidenciaSpecified;
                destSubstServico.MunicipioIncidencia = origSubstServico.MunicipioIncidencia;
                destSubstServico.NumeroProcesso = origSubstServico.NumeroProcesso;
            }
            if (origSubstInfDeclaracaoPrestacaoServico.Prestador != null)
            {
                destSubstInfDeclaracaoPrestacaoServico.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Always marked Cnpj, even for a prestador identified by CPF in the reply.
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = origSubstInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = origSubstInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
            }
            if (origSubstInfDeclaracaoPrestacaoServico.Tomador != null)
            {
                destSubstInfDeclaracaoPrestacaoServico.Tomador = new nfsetipos.tcDadosTomador();
                // When a tomador is present, its IdentificacaoTomador and CpfCnpj must be present
                // too, since they are read without checks.
                destSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                destSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Here the CPF/CNPJ choice is mapped by name rather than by the 0-or-1 cast used
                // on requests.
                destSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_lanronexws.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                destSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = origSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                destSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = origSubstInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                destSubstInfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = origSubstInfDeclaracaoPrestacaoServico.Tomador.RazaoSocial;
                if (origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco != null)
                {
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfsetipos.tcEndereco();
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf;
                    // Presence comes from the text before conversion: null or '' gives false. A
                    // non-empty text that fails to convert is logged below and leaves the value 0,
                    // with the flag as set here.
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPaisSpecified = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais != null && origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais != "";
                    try
                    {
                        destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = Convert.ToInt16(origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais);
                    }
                    catch
                    {
                        Log.WriteLine("ERRO: Conversão do CodigoPais do Tomador.");
                    }
                    // Cep must be non-null when an address exists; ToString copies its text form.
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = origSubstInfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep.ToString();
                }
                if (origSubstInfDeclaracaoPrestacaoServico.Tomador.Contato != null)
                {
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Contato = new nfsetipos.tcContato();
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Contato.Email = origSubstInfDeclaracaoPrestacaoServico.Tomador.Contato.Email;
                    destSubstInfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = origSubstInfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone;
                }
            }
            destSubstInfDeclaracaoPrestacaoServico.Intermediario = null;
            destSubstInfDeclaracaoPrestacaoServico.ConstrucaoCivil = null;
            // RegimeEspecialTributacao, OptanteSimplesNacional and IncentivoFiscal come back as
            // the reply gave them, mirroring the request mapping.
            destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
            destSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = origSubstInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;
            destSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = origSubstInfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
            destSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal = origSubstInfDeclaracaoPrestacaoServico.IncentivoFiscal;
        }

        /// <summary>
        /// Builds lot messages from raw XML. Without a namespace argument, GetElementsByTagName
        /// matches the qualified name, so only unprefixed MensagemRetorno elements are found. Each
        /// element's first child must be the RPS identification holding Numero, Serie and Tipo.
        /// </summary>
        private void ConverteListaMensagemRetornoLoteXml(string psXml, nfsetipos.ListaMensagemRetornoLote dest)
        {
            XmlDocument x = new XmlDocument();
            x.XmlResolver = null;
            x.LoadXml(psXml);
            XmlNodeList lnos = x.GetElementsByTagName("MensagemRetorno");
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[lnos.Count];
            for (int i = 0; i < lnos.Count; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = lnos[i].FirstChild["Numero"].InnerText;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = lnos[i].FirstChild["Serie"].InnerText;
                // Tipo must parse as an sbyte, from -128 to 127; any other text throws to the
                // caller.
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = sbyte.Parse(lnos[i].FirstChild["Tipo"].InnerText);
                // Codigo and Mensagem are direct children of the message and must exist.
                dest.MensagemRetorno[i].Codigo = lnos[i]["Codigo"].InnerText;
                dest.MensagemRetorno[i].Mensagem = lnos[i]["Mensagem"].InnerText;
            }
        }
        #endregion
        #endregion

        #region Converte Retorno para Meta Arquivo DPS

        /// <summary>
        /// Turns the raw lot reply into an EnviarLoteRpsResposta text, checking in priority order:
        /// CodigoErro, then MensagemRetorno, then the receipt fields. Any exception, whether from
        /// parsing or from a missing element, ends in the fixed E99 reply.
        /// </summary>
        private string converteEnviarLoteRpsRespostaOrig(string respPref, BeltaroEnviarLoteRpsEnvio envio)
        {
            string sret = "";

            // recupera os dados da resposta no formato Prefeitura
            XmlDocument respostaPrefRet = new XmlDocument();
            respostaPrefRet.XmlResolver = null;
            XmlNodeList xNumeroProtocolo = null, xNumeroLote = null, xDataRecebimento = null, xMsgRetorno = null, xMensagemErro = null, xCodigoErro = null;

            try
            {
                respostaPrefRet.LoadXml(respPref);

                xNumeroProtocolo = respostaPrefRet.GetElementsByTagName("Protocolo", "*");
                xNumeroLote = respostaPrefRet.GetElementsByTagName("NumeroLote", "*");
                xDataRecebimento = respostaPrefRet.GetElementsByTagName("DataRecebimento", "*");
                xMsgRetorno = respostaPrefRet.GetElementsByTagName("MensagemRetorno", "*");
                xCodigoErro = respostaPrefRet.GetElementsByTagName("CodigoErro", "*");
                xMensagemErro = respostaPrefRet.GetElementsByTagName("MensagemErro", "*");

                // Only the first CodigoErro and the first MensagemErro are used. A CodigoErro
                // without a MensagemErro makes the index return null, InnerXml throws, and the E99
                // reply is returned.
                if (xCodigoErro != null && xCodigoErro.Count > 0)
                {
                    sret = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<ListaMensagemRetorno>" +
                                "<MensagemRetorno>" +
                                    "<Codigo>" + xCodigoErro[0].InnerXml + "</Codigo>" +
                                    "<Mensagem>" + xMensagemErro[0].InnerXml + "</Mensagem>" +
                                    "<Correcao></Correcao>" +
                                "</MensagemRetorno>" +
                            "</ListaMensagemRetorno>" +
                         "</EnviarLoteRpsResposta>";
                }
                else if (xMsgRetorno != null && xMsgRetorno.Count > 0)
                {
                    string msgretorno = "";
                    // Children are taken by position: the first three child nodes become Codigo,
                    // Mensagem and Correcao, whatever their names. Whitespace between elements is
                    // dropped on load, so positions count elements. A message with fewer than
                    // three children throws and gives E99.
                    foreach (XmlNode node in xMsgRetorno)
                    {
                        // InnerXml keeps escaped characters escaped, so the copied text stays
                        // valid inside the new XML.
                        msgretorno = msgretorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerXml + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerXml + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerXml + "</Correcao></MensagemRetorno>";
                    }

                    sret = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<ListaMensagemRetorno>" + msgretorno + "</ListaMensagemRetorno>" +
                         "</EnviarLoteRpsResposta>";
                }
                else
                {
                    // The receipt uses the first NumeroLote, DataRecebimento and Protocolo. If any
                    // of them is missing, the index returns null, InnerText throws, and the E99
                    // reply is returned instead.
                    sret = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                    "<NumeroLote>" + xNumeroLote[0].InnerText + "</NumeroLote>" +
                                    "<DataRecebimento>" + xDataRecebimento[0].InnerText + "</DataRecebimento>" +
                                    "<Protocolo>" + xNumeroProtocolo[0].InnerText + "</Protocolo>" +
                                 "</EnviarLoteRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");

                sret = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>\n" +
                            "<MensagemRetorno>\n" +
                                "<Codigo>E99</Codigo>\n" +
                                "<Mensagem>Erro de exceção no plugin_lanronexws</Mensagem>\n" +
                                "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>\n" +
                            "</MensagemRetorno>\n" +
                        "</ListaMensagemRetorno>\n" +
                    "</EnviarLoteRpsResposta>";

            }

            return sret;
        }

        /// <summary>
        /// Turns the raw lot query reply into a ConsultarLoteRpsResposta text. Any MensagemRetorno
        /// makes it a message reply with Situacao 2 or 3; otherwise it is Situacao 4 with one
        /// CompNfse from MontaCompNfse. Any exception gives Situacao 1 with E99.
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respPref, BeltaroConsultarLoteRpsEnvio envio)
        {
            string sret = "";
            try
            {
                // recupera os dados da resposta no formato Prefeitura
                XmlDocument respostaPrefRet = new XmlDocument();
                respostaPrefRet.XmlResolver = null;
                XmlNodeList xErroRetorno = null;

                try
                {
                    respostaPrefRet.LoadXml(respPref);
                }
                catch
                {
                    // Retried with an XML declaration prepended. If that also fails, the outer
                    // catch answers Situacao 1. A reply that already begins with a declaration
                    // fails this retry too, since a document cannot hold two.
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    respostaPrefRet.LoadXml(respPref);
                }
                xErroRetorno = respostaPrefRet.GetElementsByTagName("MensagemRetorno", "*");
                if (xErroRetorno != null && xErroRetorno.Count > 0)
                {
                    string lMsgRetorno = "";
                    // Starts at 3 and becomes 2 when any message code equals E92 or E180 exactly;
                    // once 2, it stays 2. For example, codes E4 then E180 give 2, and codes E4
                    // then E5 give 3.
                    string lSituacao = "3";
                    foreach (XmlNode node in xErroRetorno)
                    {
                        // Codigo, Mensagem and Correcao are taken by child position. A message
                        // with fewer than three children throws, and the catch answers Situacao 1.
                        lMsgRetorno = lMsgRetorno + "<MensagemRetorno>\n" +
                                                        "<Codigo>" + node.ChildNodes.Item(0).InnerXml + "</Codigo>\n" +
                                                        "<Mensagem>" + node.ChildNodes.Item(1).InnerXml + "</Mensagem>\n" +
                                                        "<Correcao>" + node.ChildNodes.Item(2).InnerXml + "</Correcao>\n" +
                                                    "</MensagemRetorno>\n";
                        if (node.ChildNodes.Item(0).InnerText.Equals("E92") || node.ChildNodes.Item(0).InnerText.Equals("E180"))
                            lSituacao = "2";
                    }

                    sret = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                            "<Situacao>" + lSituacao + "</Situacao>\n" +
                            "<ListaMensagemRetorno>\n" + lMsgRetorno + "</ListaMensagemRetorno>\n" +
                        "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // No MensagemRetorno means success. MontaCompNfse needs IdentificacaoRps with
                    // three children, DataEmissao, Numero and CodigoVerificacao; if one is missing
                    // it throws and the catch answers Situacao 1.
                    string CompNfse = MontaCompNfse(respPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

                    // Only the success reply carries an XML declaration; the message and E99
                    // replies start at the root element.
                    sret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                            "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                            "<Situacao>4</Situacao>\n" +
                            "<ListaNfse>\n" + CompNfse + "</ListaNfse>\n" +
                        "</ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2(catch): " + e.Message);

                sret = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao>\n" +
                                "<ListaMensagemRetorno>\n" +
                                    "<MensagemRetorno>\n" +
                                        "<Codigo>E99</Codigo>\n" +
                                        "<Mensagem>Erro de exceção no plugin_lanronexws</Mensagem>\n" +
                                        "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>\n" +
                                    "</MensagemRetorno>\n" +
                                "</ListaMensagemRetorno>\n" +
                            "</ConsultarLoteRpsResposta>";
            }

            return sret;
        }

        /// <summary>
        /// Builds one CompNfse text from the first matching elements of a reply and records its
        /// number in gsNumeroNota. Numero, CodigoVerificacao and OptanteSimplesNacional match in
        /// any namespace, while IdentificacaoRps and DataEmissao match only by unprefixed name. For
        /// each, the first element in document order is used.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // respPrefeitura must be well-formed. The callers pass the text that already parsed,
            // including any declaration they prepended.
            doc.LoadXml(respPrefeitura);

            XmlNodeList listaNumero = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList listaCodigoVerific = doc.GetElementsByTagName("CodigoVerificacao", "*");
            XmlNodeList listaRpsIdentHeader = doc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList listaDataEmissao = doc.GetElementsByTagName("DataEmissao");
            XmlNodeList listaOptanteSN = doc.GetElementsByTagName("OptanteSimplesNacional", "*");

            // The RPS number, series and type are the first three children of the first
            // IdentificacaoRps, taken by position.
            string identnumrps = listaRpsIdentHeader[0].ChildNodes[0].InnerText;
            string identserierps = listaRpsIdentHeader[0].ChildNodes[1].InnerText;
            string identtiporps = listaRpsIdentHeader[0].ChildNodes[2].InnerText;
            string dtEmissao = listaDataEmissao[0].InnerText;
            string numeroNfse = "";

            // When the provider parameter is off, the number goes through retornaNumeroNfse; when
            // it is on, the text is kept as received.
            if (!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
            {
                numeroNfse = retornaNumeroNfse(listaNumero[0].InnerText);
            }
            else
                numeroNfse = listaNumero[0].InnerText;

            // Static per thread, shared across instances. The query and cancel methods clear it
            // before conversion and read it after to decide whether to store the municipal XML.
            gsNumeroNota = numeroNfse;
            // Always written as 2; the reply's own IncentivoFiscal is not read.
            string IncentivoFiscalNFSE = "2";


            //formata DataEmissaoRps
            if (dtEmissao.Length < 12) dtEmissao = dtEmissao + "T00:00:00";

            string retorno;
            // dtEmissao is padded with T00:00:00 just above when it is shorter than 12 characters,
            // so a 10-character date-only value gains a midnight time. It then fills the invoice
            // DataEmissao, the RPS DataEmissao and Competencia alike. The RPS Status is fixed at
            // 1.
            retorno = "<CompNfse>\n <Nfse>\n  <InfNfse>\n   <Numero>" + numeroNfse + "</Numero>\n" +
                        "   <CodigoVerificacao>" + listaCodigoVerific[0].InnerText + "</CodigoVerificacao>\n" +
                        "   <DataEmissao>" + dtEmissao + "</DataEmissao>\n" +
                        "   <DeclaracaoPrestacaoServico>\n   <InfDeclaracaoPrestacaoServico>\n    <Rps>\n     <IdentificacaoRps>\n      <Numero>" + identnumrps + "</Numero>\n      <Serie>" + identserierps + "</Serie>\n      <Tipo>" + identtiporps + "</Tipo>\n     </IdentificacaoRps>\n" +
                        "     <DataEmissao>" + dtEmissao + "</DataEmissao>\n     <Status>1</Status>\n    </Rps>\n" +
                        "    <Competencia>" + dtEmissao + "</Competencia>\n";

            // OptanteSimplesNacional is written only when the reply has one.
            if (listaOptanteSN != null && listaOptanteSN.Count > 0)
                retorno = retorno + "    <OptanteSimplesNacional>" + listaOptanteSN[0].InnerText + "</OptanteSimplesNacional>\n";

            retorno = retorno + "    <IncentivoFiscal>" + IncentivoFiscalNFSE + "</IncentivoFiscal>\n";

            retorno += "   </InfDeclaracaoPrestacaoServico>\n   </DeclaracaoPrestacaoServico>\n  </InfNfse>\n" +
                        " </Nfse>\n</CompNfse>\n";

            return (retorno);
        }

        /// <summary>
        /// Normalizes an invoice number text. For example, '201500000000123' has 15 characters, so
        /// its first four are dropped and '00000000123' parses as 123, giving '123'. A value of 11
        /// characters or fewer goes straight to int.Parse, so '000045' gives '45', and '' gives
        /// '0'.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int vNFSe = 0;

            if (numeroNfse.Trim().Length > 11) //informação repassada tem ano + numero autorizacao
            {
                // long is used because the remaining digits can exceed the int range; parsing and
                // printing drops leading zeros. The length test uses the trimmed text, while
                // Substring uses the untrimmed one.
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }
            if ((numeroNfse != null) && (numeroNfse != ""))
            {
                try
                {
                    vNFSe = int.Parse(numeroNfse);
                }
                catch
                {
                    // A value that int.Parse rejects is retried once without its first character;
                    // if that also fails, the exception reaches the caller.
                    vNFSe = int.Parse(numeroNfse.Substring(1));
                }
            }

            return vNFSe.ToString();
        }
        /// <summary>
        /// Turns the raw RPS query reply into a ConsultarNfseRpsResposta text. Any Numero element
        /// means an invoice built by MontaCompNfse; otherwise the messages are listed. Any
        /// exception gives the E99 reply.
        /// </summary>
        public string ConverteConsultarNfseRpsRespostaOrig(string respPref, BeltaroConsultarNfseRpsEnvio envio)
        {
            string sret = "";
            try
            {
                // recupera os dados da resposta no formato Prefeitura
                XmlDocument respostaPrefRet = new XmlDocument();
                respostaPrefRet.XmlResolver = null;
                XmlNodeList xNumeroNfse = null, xErroRetorno = null;
                try
                {
                    respostaPrefRet.LoadXml(respPref);
                }
                catch
                {
                    // Same declaration retry as in the lot query converter; a second parse failure
                    // goes to the E99 catch.
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    respostaPrefRet.LoadXml(respPref);
                }

                xNumeroNfse = respostaPrefRet.GetElementsByTagName("Numero", "*");
                xErroRetorno = respostaPrefRet.GetElementsByTagName("MensagemRetorno", "*");
                // A reply with neither Numero nor MensagemRetorno falls to the else branch and
                // yields an empty ListaMensagemRetorno.
                if (xNumeroNfse != null && xNumeroNfse.Count > 0)
                {
                    string CompNfse = MontaCompNfse(respPref, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                    sret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + CompNfse + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    // Codigo, Mensagem and Correcao are read by position, as in the other
                    // converters; fewer than three children leads to E99.
                    string msgretorno = "";
                    foreach (XmlNode node in xErroRetorno)
                    {
                        msgretorno = msgretorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerXml + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerXml + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerXml + "</Correcao></MensagemRetorno>";
                    }
                    sret = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>" + msgretorno + "</ListaMensagemRetorno>\n</ConsultarNfseRpsResposta>";
                }

            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2(catch): " + e.Message);

                sret = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                "<ListaMensagemRetorno>\n" +
                                    "<MensagemRetorno>\n" +
                                        "<Codigo>E99</Codigo>\n" +
                                        "<Mensagem>Erro de exceção no plugin_lanronexws</Mensagem>\n" +
                                        "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>\n" +
                                    "</MensagemRetorno>\n" +
                                "</ListaMensagemRetorno>\n" +
                            "</ConsultarNfseRpsResposta>";
            }
            return sret;
        }

        /// <summary>
        /// Turns the raw range reply into a ConsultarNfseFaixaResposta text. Any Numero makes it a
        /// one-invoice ListaNfse from MontaCompNfse, so later invoices of the range are not
        /// included. Otherwise the messages are listed, and any exception gives E99.
        /// </summary>
        public string ConverteConsultarNfseFaixaRespostaOrig(string respostalanronexws, BeltaroConsultarNfseEnvio envio)
        {
            string sret = "";
            try
            {
                // recupera os dados da resposta no formato Prefeitura
                XmlDocument respostaPrefRet = new XmlDocument();
                respostaPrefRet.XmlResolver = null;
                XmlNodeList xNumeroNfse = null, xErroRetorno;
                try
                {
                    respostaPrefRet.LoadXml(respostalanronexws);
                }
                catch
                {
                    respostalanronexws = "<?xml version=\"1.0\"?>" + respostalanronexws;
                    respostaPrefRet.LoadXml(respostalanronexws);
                }

                xNumeroNfse = respostaPrefRet.GetElementsByTagName("Numero", "*");
                if (xNumeroNfse != null && xNumeroNfse.Count > 0)
                {
                    string CompNfse = MontaCompNfse(respostalanronexws, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                    sret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaNfse>\n" + CompNfse + "</ListaNfse>\n</ConsultarNfseFaixaResposta>";
                }
                else
                {
                    // MensagemRetorno is looked up only when no Numero exists.
                    xErroRetorno = respostaPrefRet.GetElementsByTagName("MensagemRetorno", "*");
                    string msgretorno = "";
                    foreach (XmlNode node in xErroRetorno)
                    {
                        msgretorno = msgretorno + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerXml + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerXml + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerXml + "</Correcao></MensagemRetorno>";
                    }
                    sret = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgretorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }

            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");

                sret = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_lanronexws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

            return sret;


        }

        /// <summary>
        /// Turns the raw cancellation reply into a CancelarNfseResposta text. Any Numero means a
        /// confirmation built by MontaRetCancelamento; otherwise the messages are listed. Any
        /// exception gives E99.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio)
        {
            string sret = "";
            try
            {
                // recupera os dados da resposta no formato Prefeitura
                XmlDocument respostaPrefRet = new XmlDocument();
                respostaPrefRet.XmlResolver = null;
                XmlNodeList xNumeroNfse = null;
                // Unlike the query converters, there is no retry with a declaration: a reply that
                // does not parse goes straight to E99.
                respostaPrefRet.LoadXml(respPref);

                xNumeroNfse = respostaPrefRet.GetElementsByTagName("Numero", "*");
                if (xNumeroNfse != null && xNumeroNfse.Count > 0)
                {
                    // MontaRetCancelamento also records the number in gsNumeroNota, which
                    // BeltaroCancelarNfse reads to decide whether to store the reply.
                    sret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + MontaRetCancelamento(respPref, envio) + "\n</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList xErroRetorno = respostaPrefRet.GetElementsByTagName("MensagemRetorno", "*");
                    string msgretorno = "";
                    foreach (XmlNode node in xErroRetorno)
                    {
                        msgretorno = msgretorno + "<MensagemRetorno>\n<Codigo>" + node.ChildNodes.Item(0).InnerXml + "</Codigo>\n<Mensagem>" + node.ChildNodes.Item(1).InnerXml + "</Mensagem>\n<Correcao>" + node.ChildNodes.Item(2).InnerXml + "</Correcao>\n</MensagemRetorno>\n";
                    }
                    sret = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n" + msgretorno + "</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                }

            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");


                sret = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_lanronexws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

            return sret;
        }

        /// <summary>
        /// Builds the RetCancelamento text from the first Cnpj, DataHora, Numero,
        /// InscricaoMunicipal and CodigoCancelamento in the reply, in any namespace, and takes
        /// CodigoMunicipio from the request. If any of them is missing, the index returns null and
        /// the exception goes to ConverteCancelarNfseRespostaOrig.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(respPrefeitura);

            XmlNodeList listaCnpj = doc.GetElementsByTagName("Cnpj", "*");
            XmlNodeList listaDataHoraCanc = doc.GetElementsByTagName("DataHora", "*");
            XmlNodeList listaNumNFSeCanc = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList listaInscMun = doc.GetElementsByTagName("InscricaoMunicipal", "*");
            XmlNodeList listaCodigoCanc = doc.GetElementsByTagName("CodigoCancelamento", "*");

            // Recorded first; the same first Numero is then written into the text.
            gsNumeroNota = listaNumNFSeCanc[0].InnerText;

            string retorno;
            //incluindo codigo de cancelamento na tag RetCancelamento devido ao erro do prefeitura que nunca atualizaram o schema
            retorno = "<RetCancelamento>\n<NfseCancelamento versao=\"2.01\">\n<Confirmacao>\n<Pedido><InfPedidoCancelamento>\n<IdentificacaoNfse>\n" +
                                            "<Numero>" + listaNumNFSeCanc[0].InnerText + "</Numero>\n" +
                                            "<CpfCnpj>\n" +
                                               "<Cnpj>" + listaCnpj[0].InnerText + "</Cnpj>\n" +
                                            "</CpfCnpj>\n" +
                                            "<InscricaoMunicipal>" + listaInscMun[0].InnerText + "</InscricaoMunicipal>\n" +
                                            "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>\n" +
                                        "</IdentificacaoNfse>\n" +
                                        "<CodigoCancelamento>" + listaCodigoCanc[0].InnerText + "</CodigoCancelamento>\n" +
                                     "</InfPedidoCancelamento>\n</Pedido>\n" +
                                     "<DataHora>" + listaDataHoraCanc[0].InnerText + "</DataHora>\n" +
                            "</Confirmacao>\n</NfseCancelamento>\n</RetCancelamento>";

            return (retorno);
        }

        /// <summary>
        /// Converts the reply to a synchronous lot as a lot query reply: Situacao 4 with the first
        /// invoice, as ConverteConsultarLoteRpsResposta does, or Situacao 3 with the messages.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteEnviarLoteRpsSincronoRespostaOrig(nfse_lanronexws.EnviarLoteRpsSincronoResposta orig, string cnpj)
        {
            // Starts at 3, so every reply without an invoice list, including one with an
            // unrecognised Item type, reports Situacao 3 with Item unset.
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = 3;
            if (orig.Item.GetType() == typeof(nfse_lanronexws.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Situacao = 4;
                nfsetipos.ConsultarLoteRpsRespostaListaNfse lista = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Only CompNfse[0] is converted, through ConverteCompNfse.
                lista.CompNfse = new nfsetipos.tcCompNfse[] { ConverteCompNfse(((nfse_lanronexws.ConsultarLoteRpsRespostaListaNfse)orig.Item).CompNfse[0]) };
                dest.Item = lista;
            }
            else if (orig.Item.GetType() == typeof(nfse_lanronexws.ListaMensagemRetornoLote))
            {
                // Lot messages keep their RPS identification.
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_lanronexws.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_lanronexws.ListaMensagemRetorno))
            {
                nfse_lanronexws.tcMensagemRetorno[] mensagens = ((nfse_lanronexws.ListaMensagemRetorno)orig.Item).MensagemRetorno;
                nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
                lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[mensagens.Length];
                for (int i = 0; i < mensagens.Length; i++)
                {
                    lista.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                    lista.MensagemRetorno[i].Codigo = mensagens[i].Codigo;
                    lista.MensagemRetorno[i].Mensagem = mensagens[i].Mensagem;
                    // Correcao is copied from the object here and is null when the message has
                    // none.
                    lista.MensagemRetorno[i].Correcao = mensagens[i].Correcao;
                }
                dest.Item = lista;
            }
            return (dest);
        }
        /// <summary>
        /// Writes resposta plus a line break to a file named chave in the 'lotes' folder of the
        /// current directory, replacing any file of that name. The folder must already exist.
        /// BuscaNotaPorProtocolo reads the same location.
        /// </summary>
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            System.IO.StreamWriter sw = new System.IO.StreamWriter("lotes" + "\\" + chave);
            sw.WriteLine(resposta);
            sw.Close();
        }
        /// <summary>
        /// Returns the named file under 'lotes' as XML text re-serialized by XmlDocument. It
        /// returns '' when the folder or file is absent or the file is not well-formed XML. chave
        /// is joined to the folder as given.
        /// </summary>
        private string BuscaNotaPorProtocolo(string chave)
        {
            string Fretorno = "";
            try
            {
                if (System.IO.Directory.Exists("lotes"))
                {
                    if (System.IO.File.Exists(System.IO.Path.Combine("lotes", chave)))
                    {
                        XmlDocument d = new System.Xml.XmlDocument();
                        d.Load(System.IO.Path.Combine("lotes", chave));

                        // OuterXml re-serializes the loaded document, so the formatting may differ
                        // from the file while the content is the same.
                        Fretorno = d.OuterXml;
                    }
                }
                return Fretorno;
            }
            catch
            {
                return Fretorno;
            }

        }
        /// <summary>
        /// For example, cnpj '111' and rps '007' give '111.rps7', with the int parse dropping the
        /// leading zeros. An rps that is not an int is logged and gives 'xxx'.
        /// </summary>
        private static string MontaChaveRps(string cnpj, string rps)
        {
            int irps = 0;
            if (int.TryParse(rps, out irps))
            {
                return cnpj + ".rps" + irps.ToString();
            }
            else
            {
                Log.WriteLine("ERRO ao converter RPS para int: " + rps);
                return "xxx";
            }
        }

        /// <summary>
        /// An empty code is only logged, and processing continues. A null code matches nothing, and
        /// the number is returned unchanged. For MONTES_CLAROS, Numero must not be null.
        /// </summary>
        private string FormataNumeroNota(string Numero, string CodigoMunicipio)
        {
            if (CodigoMunicipio == "")
            {
                Log.WriteLine("Favor informar Código Município na Chave do Configurador.");
            }

            if (CodigoMunicipio == MONTES_CLAROS.ToString())
            {
                if (Numero.Length > 4 && Numero.Substring(0, 4) == "2015")
                {
                    // Only for municipality 3143302 and numbers whose first four characters are
                    // "2015": keeps "2015", inserts a '9', drops the fifth character and left-pads
                    // the rest to 10 digits. Example: "201500000000123" (15 chars) becomes "20159"
                    // + "0000000123" = "201590000000123". A Numero of 4 characters or fewer is
                    // sent unchanged.
                    Numero = "20159" + Numero.Substring(5).PadLeft(10, '0');
                }
            }

            return Numero;
        }
        #endregion

        #region transmite

        /// <summary>
        /// Posts a hand-built SOAP 1.1 envelope through HttpWebRequest rather than a generated
        /// proxy. The soap argument is the message body: it goes into nfseDadosMsg as CDATA beside
        /// a fixed CDATA header, inside an element named operacao plus 'Request'. Returns the whole
        /// response body as text.
        /// </summary>
        private string transmiteMontesClaros(string url, X509Certificate2 certificado, string soapAction, string soap, string operacao)
        {
            // The body is inserted into CDATA unescaped, so it must not contain ']]>'. The header
            // text equals CABECALHO with an XML declaration in front.
            soap = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                "<soap:Body>" +
                "<" + operacao + "Request xmlns=\"http://nfse.montesclaros.mg.gov.br/soap/NfseWebService\">" +
                "<nfseCabecMsg><![CDATA[<?xml version=\"1.0\" encoding=\"utf-8\"?><cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" " +
                "versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>]]></nfseCabecMsg>" +
                "<nfseDadosMsg><![CDATA[" + soap + "]]>" +
                "</nfseDadosMsg></" + operacao + "Request>" +
                "</soap:Body></soap:Envelope>";
            Log.WriteLine("soapAction:" + soapAction);
            System.Net.HttpWebRequest req;
            // WebRequest.Create returns an HttpWebRequest for http and https urls; any other
            // scheme makes the cast throw.
            req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

            //if secure connection client needs to send certificate credentials
            if (url.ToLower().StartsWith("https"))
            {
                req.ClientCertificates.Add(certificado);
            }

            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 expects the SOAPAction value in double quotes.
            req.Headers.Add("SOAPAction", "\"" + soapAction + "\"");

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            // ContentLength counts UTF-8 bytes, not characters, so each 'ç' in the body takes two
            // bytes.
            Byte[] bytes = encoding.GetBytes(soap);
            req.ContentLength = bytes.Length;
            Stream stream = req.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();

            // GetResponse throws WebException for HTTP error statuses, so a SOAP fault sent with
            // status 500 reaches the caller as an exception, not as text.
            System.Net.WebResponse res = req.GetResponse();
            // StreamReader decodes as UTF-8 unless the body starts with another byte order mark.
            System.IO.StreamReader reader = new System.IO.StreamReader(res.GetResponseStream());
            string respString = reader.ReadToEnd();
            reader.Close();

            return respString;
        }
        #endregion

    }
}
