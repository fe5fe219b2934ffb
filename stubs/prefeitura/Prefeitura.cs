// Stand-in for the municipal NFS-e web service (ABRASF 2.02 over SOAP 1.1), which can't be had
// here. An HttpListener on 127.0.0.1, port from the first argument, answering the six operations
// the plug-in's proxies call from what it has received and keeps in memory. Invoice numbers are
// the RPS's issue year followed by an 11-digit sequence. Each request is printed as
// "Operacao namespace" on standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace prefeitura
{
    public static class Prefeitura
    {
        private static readonly XNamespace A = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly Dictionary<string, string> raizes = new Dictionary<string, string>
        {
            { "RecepcionarLoteRps", "EnviarLoteRpsResposta" },
            { "RecepcionarLoteRpsSincrono", "EnviarLoteRpsSincronoResposta" },
            { "ConsultarLoteRps", "ConsultarLoteRpsResposta" },
            { "ConsultarNfsePorRps", "ConsultarNfseRpsResposta" },
            { "ConsultarNfseFaixa", "ConsultarNfseFaixaResposta" },
            { "CancelarNfse", "CancelarNfseResposta" },
        };
        /// <summary>
        /// Invoices and lots live only in this process's memory, unlike a municipal service that
        /// keeps its records. So they last while the listener runs, and every test sharing one
        /// listener sees the invoices of the tests before it.
        /// </summary>
        private static readonly List<Nota> notas = new List<Nota>();
        private static readonly Dictionary<string, List<Nota>> lotes = new Dictionary<string, List<Nota>>();
        private static long sequencia;

        private class Nota
        {
            public long Numero;
            public readonly string Cnpj, ChaveRps, Verificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
            public readonly DateTime Emissao = DateTime.Now;
            public readonly XElement Rps, Inf;
            public bool Cancelada;

            public Nota(XElement rps, string cnpj)
            {
                Rps = rps;
                Inf = rps.Element(A + "InfDeclaracaoPrestacaoServico");
                Cnpj = cnpj;
                ChaveRps = Chave(cnpj, Inf.Element(A + "Rps").Element(A + "IdentificacaoRps"));
                Numero = ((DateTime)Inf.Element(A + "Rps").Element(A + "DataEmissao")).Year * 100000000000L;
                CompNfse(); // a declaration the invoice can't be built from is refused here
            }

            private decimal Valor(string nome)
            {
                XElement valor = Inf.Element(A + "Servico").Element(A + "Valores").Element(A + nome);
                return valor == null ? 0 : (decimal)valor;
            }

            public XElement CompNfse()
            {
                XElement valores = Inf.Element(A + "Servico").Element(A + "Valores");
                decimal retido = Texto(Inf, "IssRetido") == "1" ? Valor("ValorIss") : 0;
                decimal retencoes = Valor("ValorPis") + Valor("ValorCofins") + Valor("ValorInss") + Valor("ValorIr") + Valor("ValorCsll") + Valor("OutrasRetencoes") + retido;
                return new XElement(A + "CompNfse", new XElement(A + "Nfse", new XAttribute("versao", "2.02"),
                    new XElement(A + "InfNfse", new XAttribute("Id", "nfse" + Numero),
                        new XElement(A + "Numero", Numero),
                        new XElement(A + "CodigoVerificacao", Verificacao),
                        new XElement(A + "DataEmissao", Emissao.ToString("s")),
                        new XElement(A + "ValoresNfse",
                            new XElement(A + "BaseCalculo", Valor("ValorServicos") - Valor("ValorDeducoes") - Valor("DescontoIncondicionado")),
                            valores.Element(A + "Aliquota"), valores.Element(A + "ValorIss"),
                            new XElement(A + "ValorLiquidoNfse", Valor("ValorServicos") - retencoes - Valor("DescontoIncondicionado") - Valor("DescontoCondicionado"))),
                        new XElement(A + "PrestadorServico", new XElement(A + "IdentificacaoPrestador", Inf.Element(A + "Prestador").Elements())),
                        new XElement(A + "DeclaracaoPrestacaoServico", Rps.Elements()))));
            }
        }

        public static void Main(string[] args)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            ouvinte.Start();
            Console.WriteLine("prefeitura escutando em http://127.0.0.1:" + args[0] + "/");
            while (true)
                Atende(ouvinte.GetContext());
        }

        private static void Atende(HttpListenerContext contexto)
        {
            string envelope;
            try
            {
                XElement requisicao = XDocument.Load(contexto.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                string operacao = requisicao.Name.LocalName.Replace("Request", "");
                Console.WriteLine(operacao + " " + requisicao.Name.NamespaceName);
                XElement resposta = Responde(operacao, (string)requisicao.Elements().First(e => e.Name.LocalName == "nfseDadosMsg"));
                envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                    new XElement(requisicao.Name.Namespace + (operacao + "Response"),
                        new XElement(requisicao.Name.Namespace + "outputXML", resposta.ToString(SaveOptions.DisableFormatting))))).ToString();
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message)))).ToString();
            }
            byte[] corpo = Encoding.UTF8.GetBytes(envelope);
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        private static XElement Responde(string operacao, string dados)
        {
            string raiz = raizes[operacao];
            try
            {
                XElement envio = XElement.Parse(dados);
                switch (operacao)
                {
                    case "RecepcionarLoteRps":
                    case "RecepcionarLoteRpsSincrono":
                        return RecebeLote(envio, raiz);
                    case "ConsultarLoteRps":
                        return ConsultaLote(envio);
                    case "ConsultarNfsePorRps":
                        return ConsultaRps(envio);
                    case "ConsultarNfseFaixa":
                        return ConsultaFaixa(envio);
                    default:
                        return Cancela(envio);
                }
            }
            catch (Exception e)
            {
                return Mensagem(raiz, "E160", "Requisição em desacordo com o leiaute: " + e.Message, "Envie o XML conforme o leiaute ABRASF 2.02.");
            }
        }

        private static XElement RecebeLote(XElement envio, string raiz)
        {
            XElement lote = envio.Element(A + "LoteRps");
            string cnpj = Documento(lote);
            List<Nota> novas = lote.Element(A + "ListaRps").Elements(A + "Rps").Select(rps => new Nota(rps, cnpj)).ToList();
            if (novas.Count == 0)
                throw new InvalidOperationException("lote sem RPS");
            foreach (Nota nota in novas)
                nota.Numero += ++sequencia;
            notas.AddRange(novas);
            string protocolo = DateTime.Now.ToString("yyyyMMdd") + (lotes.Count + 1).ToString("D8");
            lotes[protocolo] = novas;
            return new XElement(A + raiz,
                new XElement(A + "NumeroLote", Texto(lote, "NumeroLote")),
                new XElement(A + "DataRecebimento", DateTime.Now.ToString("s")),
                new XElement(A + "Protocolo", protocolo),
                raiz == "EnviarLoteRpsSincronoResposta" ? new XElement(A + "ListaNfse", novas.Select(n => n.CompNfse())) : null);
        }

        private static XElement ConsultaLote(XElement envio)
        {
            List<Nota> lote;
            if (!lotes.TryGetValue(Texto(envio, "Protocolo"), out lote) || lote[0].Cnpj != Documento(envio.Element(A + "Prestador")))
                return Mensagem("ConsultarLoteRpsResposta", "E86", "Número do protocolo de recebimento do lote inexistente para o prestador.", "Confira o protocolo informado.");
            // Every lot that is found is reported at once as processed (Situacao 4) with all its
            // invoices. ABRASF 2.02 also defines 2 (not yet processed) and 3 (processed with
            // errors), which this stub never sends, so no lot is ever seen as pending.
            return new XElement(A + "ConsultarLoteRpsResposta", new XElement(A + "Situacao", 4),
                new XElement(A + "ListaNfse", lote.Select(n => n.CompNfse())));
        }

        private static XElement ConsultaRps(XElement envio)
        {
            string chave = Chave(Documento(envio.Element(A + "Prestador")), envio.Element(A + "IdentificacaoRps"));
            Nota nota = notas.LastOrDefault(n => n.ChaveRps == chave);
            if (nota == null)
                return Mensagem("ConsultarNfseRpsResposta", "E10", "RPS não encontrado na base de dados para o prestador.", "Confira o número, a série e o tipo do RPS.");
            return new XElement(A + "ConsultarNfseRpsResposta", nota.CompNfse());
        }

        private static XElement ConsultaFaixa(XElement envio)
        {
            string cnpj = Documento(envio.Element(A + "Prestador"));
            long inicial = long.Parse(Texto(envio, "NumeroNfseInicial")), final = long.Parse(Texto(envio, "NumeroNfseFinal"));
            List<Nota> faixa = notas.Where(n => n.Cnpj == cnpj && n.Numero >= inicial && n.Numero <= final).ToList();
            if (faixa.Count == 0)
                return Mensagem("ConsultarNfseFaixaResposta", "E78", "Nenhuma NFS-e do prestador na faixa informada.", "Confira os números inicial e final.");
            return new XElement(A + "ConsultarNfseFaixaResposta", new XElement(A + "ListaNfse", faixa.Select(n => n.CompNfse())));
        }

        private static XElement Cancela(XElement envio)
        {
            XElement pedido = envio.Element(A + "Pedido");
            XElement identificacao = pedido.Descendants(A + "IdentificacaoNfse").First();
            long numero = long.Parse(Texto(identificacao, "Numero"));
            string cnpj = Documento(identificacao);
            Texto(pedido, "CodigoCancelamento"); // a request without a cancellation code is refused here
            Nota nota = notas.FirstOrDefault(n => n.Numero == numero && n.Cnpj == cnpj);
            if (nota == null)
                return Mensagem("CancelarNfseResposta", "E78", "NFS-e não encontrada para o prestador.", "Confira o número da NFS-e.");
            if (nota.Cancelada)
                return Mensagem("CancelarNfseResposta", "E79", "Essa NFS-e já está cancelada.", "Nenhuma; a NFS-e não pode ser cancelada de novo.");
            nota.Cancelada = true;
            return new XElement(A + "CancelarNfseResposta", new XElement(A + "RetCancelamento", new XElement(A + "NfseCancelamento",
                new XElement(A + "Confirmacao", pedido, new XElement(A + "DataHora", DateTime.Now.ToString("s"))))));
        }

        private static XElement Mensagem(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(A + raiz,
                raiz == "ConsultarLoteRpsResposta" ? new XElement(A + "Situacao", 1) : null,
                new XElement(A + "ListaMensagemRetorno", new XElement(A + "MensagemRetorno",
                    new XElement(A + "Codigo", codigo), new XElement(A + "Mensagem", mensagem), new XElement(A + "Correcao", correcao))));
        }

        private static string Texto(XElement pai, string nome)
        {
            return pai.Descendants(A + nome).First().Value;
        }

        private static string Documento(XElement pai)
        {
            return pai.Element(A + "CpfCnpj").Elements().First().Value;
        }

        private static string Chave(string cnpj, XElement identificacaoRps)
        {
            return cnpj + "|" + Texto(identificacaoRps, "Numero") + "|" + Texto(identificacaoRps, "Serie") + "|" + Texto(identificacaoRps, "Tipo");
        }
    }
}
