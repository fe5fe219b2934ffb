// Municipal ABRASF 2.02 request and reply classes for XmlSerializer, namespace
// http://www.abrasf.org.br/nfse.xsd. Only the members the plug-in reads or sets.
using System;
using System.Xml.Serialization;

namespace nfse_lanronexws
{
    /// <summary>
    /// Namespace that every type below is bound to. Requests are written in it, and a reply's root
    /// is matched against it. A reply whose root is in another namespace fails to deserialize with
    /// XmlSerializer's InvalidOperationException.
    /// </summary>
    internal static class Abrasf { public const string Ns = "http://www.abrasf.org.br/nfse.xsd"; }

    /// <summary>
    /// The member names must equal the element names Cnpj and Cpf given on tcCpfCnpj.Item, because
    /// XmlChoiceIdentifier maps each enum value to the element of the same name.
    /// IncludeInSchema=false keeps the enum out of any generated schema. Cnpj is 0, so a tcCpfCnpj
    /// whose ItemElementName is never set is written as Cnpj.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns, IncludeInSchema = false)]
    public enum ItemChoiceType { Cnpj = 0, Cpf = 1 }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Both choices are strings, so the serializer cannot pick the element name from the
        /// value's type. On write it uses ItemElementName; on read it stores the number in Item and
        /// sets ItemElementName from the element it found. Example: Item "123" with ItemElementName
        /// Cpf is written as a Cpf element holding 123.
        /// </summary>
        [XmlElement("Cnpj", typeof(string)), XmlElement("Cpf", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// XmlIgnore keeps the selector from being written as an element of its own; it only steers
        /// which name Item gets.
        /// </summary>
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoRps { public string Numero; public string Serie; public sbyte Tipo; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoPrestador { public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType "date" writes only year, month and day, so the time of day is dropped, and
        /// reading gives a value at midnight.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// When left null, no RpsSubstituido element is written, since XmlSerializer omits null
        /// reference members.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos has no Specified flag, so it is always written, 0 included. Each field
        /// below is written only when its matching Specified flag is true, and on reading that flag
        /// is set true when the element is present. Example: ValorPis 12.5 with ValorPisSpecified
        /// false yields no ValorPis element at all.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes; [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis; [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins; [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss; [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr; [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll; [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes; [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss; [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota; [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado; [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado; [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido, CodigoMunicipio and ExigibilidadeISS have no flag, so they are always
        /// written, as 0 when never set. ResponsavelRetencao, CodigoCnae and MunicipioIncidencia
        /// appear only when their flags are true.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao; [XmlIgnore] public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae; [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia; [XmlIgnore] public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcEndereco
    {
        public string Endereco; public string Numero; public string Complemento; public string Bairro;
        /// <summary>
        /// The municipality code is written only when CodigoMunicipioSpecified is true; the string
        /// fields around it are omitted when null.
        /// </summary>
        public int CodigoMunicipio; [XmlIgnore] public bool CodigoMunicipioSpecified;
        /// <summary>
        /// CodigoPais is a string here, while the integrator's tcEndereco holds a short with its
        /// own Specified flag, so moving an address between the two needs a conversion and a choice
        /// for the missing case.
        /// </summary>
        public string Uf; public string CodigoPais; public string Cep;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcContato { public string Telefone; public string Email; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoTomador { public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador; public string RazaoSocial;
        public tcEndereco Endereco; public tcContato Contato;
    }

    /// <summary>
    /// With no members, a non-null instance writes an empty Intermediario element and a null one
    /// writes none.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosIntermediario { }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        /// <summary>
        /// Written as the Id attribute of InfDeclaracaoPrestacaoServico, not as a child element;
        /// null leaves the attribute out.
        /// </summary>
        [XmlAttribute] public string Id;
        public tcInfRps Rps;
        [XmlElement(DataType = "date")] public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        /// <summary>
        /// RegimeEspecialTributacao is optional through its flag, while OptanteSimplesNacional and
        /// IncentivoFiscal are always written.
        /// </summary>
        public sbyte RegimeEspecialTributacao; [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDeclaracaoPrestacaoServico { public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcLoteRps
    {
        [XmlAttribute] public string Id;
        /// <summary>
        /// The attribute is written with the lower-case name versao, exactly as declared.
        /// </summary>
        [XmlAttribute] public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Nothing here ties QuantidadeRps to the length of ListaRps, so whoever fills the lote
        /// must set both.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps element with one Rps child per array item, each holding its
        /// InfDeclaracaoPrestacaoServico; a null array leaves ListaRps out.
        /// </summary>
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    /// <summary>
    /// XmlRoot without a name takes the class name, so the root element is EnviarLoteRpsEnvio in
    /// the ABRASF namespace.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsEnvio { public tcLoteRps LoteRps; }

    /// <summary>
    /// Same content as EnviarLoteRpsEnvio; only the root element name, taken from the class,
    /// differs.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsSincronoEnvio { public tcLoteRps LoteRps; }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsEnvio { public tcIdentificacaoPrestador Prestador; public string Protocolo; }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsEnvio { public tcIdentificacaoRps IdentificacaoRps; public tcIdentificacaoPrestador Prestador; }

    /// <summary>
    /// Has no XmlRoot, so it is serialized only as the Faixa element inside
    /// ConsultarNfseFaixaEnvio.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvioFaixa { public string NumeroNfseInicial; public string NumeroNfseFinal; }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvio
    {
        /// <summary>
        /// Pagina is an int with no flag, so it is always written, as 0 when unset.
        /// </summary>
        public tcIdentificacaoPrestador Prestador; public ConsultarNfseFaixaEnvioFaixa Faixa; public int Pagina;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoNfse
    {
        /// <summary>
        /// CodigoMunicipio has no flag, so it is always written, as 0 when unset.
        /// </summary>
        public string Numero; public tcCpfCnpj CpfCnpj; public string InscricaoMunicipal; public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute] public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// The cancellation code is written only when CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento; [XmlIgnore] public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcPedidoCancelamento { public tcInfPedidoCancelamento InfPedidoCancelamento; }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class CancelarNfseEnvio { public tcPedidoCancelamento Pedido; }

    // Replies

    // Named MensagemRetorno so that a ListaMensagemRetorno read as tcMensagemRetorno[] finds its items.
    [XmlType("MensagemRetorno", Namespace = Abrasf.Ns)]
    public class tcMensagemRetorno { public string Codigo; public string Mensagem; public string Correcao; }

    /// <summary>
    /// Item of ListaMensagemRetornoLote. Unlike tcMensagemRetorno, it carries the IdentificacaoRps
    /// of the RPS the message is about and has no Correcao.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcMensagemRetornoLote { public tcIdentificacaoRps IdentificacaoRps; public string Codigo; public string Mensagem; }

    /// <summary>
    /// XmlElement on the array makes each MensagemRetorno child of ListaMensagemRetorno an array
    /// item directly, with no wrapper element between them.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetorno { [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetornoLote { [XmlElement("MensagemRetorno")] public tcMensagemRetornoLote[] MensagemRetorno; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresNfse
    {
        /// <summary>
        /// Same Specified pattern as the declaration values: BaseCalculo, Aliquota and ValorIss
        /// count as present only when their flags are true. ValorLiquidoNfse has no flag and reads
        /// as 0 if the reply omits it.
        /// </summary>
        public decimal BaseCalculo; [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota; [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorIss; [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    /// <summary>
    /// Holds only the address. Here it is reached as PrestadorServico.Endereco, while the
    /// integrator's tcInfNfse keeps it one level up as EnderecoPrestadorServico.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosPrestador { public tcEndereco Endereco; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoOrgaoGerador { public int CodigoMunicipio; public string Uf; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfNfse
    {
        [XmlAttribute] public string Id;
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// A plain DateTime is read as an xs:dateTime with its time of day, unlike the date-only
        /// fields of the request.
        /// </summary>
        public DateTime DataEmissao;
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito; [XmlIgnore] public bool ValorCreditoSpecified;
        public tcDadosPrestador PrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// Read into the same declaration types the request is written with, so their Specified
        /// flags show which values the reply carried.
        /// </summary>
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    /// <summary>
    /// There is no versao member, unlike the integrator's tcNfse, so an attribute of that name in a
    /// reply is skipped by XmlSerializer and not kept.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcNfse { public tcInfNfse InfNfse; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCompNfse { public tcNfse Nfse; }

    /// <summary>
    /// Each CompNfse child of ListaNfse becomes one array item.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsRespostaListaNfse { [XmlElement("CompNfse")] public tcCompNfse[] CompNfse; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaRespostaListaNfse { [XmlElement("CompNfse")] public tcCompNfse[] CompNfse; }

    /// <summary>
    /// With no members, deserializing only checks the root's name and namespace. XmlSerializer
    /// skips child elements it does not know by default, so any reply content is lost.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsResposta { }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsSincronoResposta
    {
        /// <summary>
        /// One member covers three possible children: the element name found picks the type stored
        /// in Item. A caller learns which kind of reply came only by testing Item's runtime type,
        /// and Item stays null when none of the three is present.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Situacao has no flag, so it reads as 0 when missing from the reply.
        /// </summary>
        public sbyte Situacao;
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Here a single CompNfse sits directly under the root, not inside a ListaNfse.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaResposta
    {
        /// <summary>
        /// Unlike the other replies, ListaMensagemRetorno is read into a tcMensagemRetorno[] placed
        /// in Item itself, not into a ListaMensagemRetorno object, so a caller must test for the
        /// array type.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(tcMensagemRetorno[]))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcConfirmacaoCancelamento { public tcPedidoCancelamento Pedido; public DateTime DataHora; }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCancelamentoNfse { public tcConfirmacaoCancelamento Confirmacao; }

    /// <summary>
    /// Holds one NfseCancelamento, whereas the integrator's RetCancelamento holds an array of them.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcRetCancelamento { public tcCancelamentoNfse NfseCancelamento; }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item is either a tcRetCancelamento or, as in ConsultarNfseFaixaResposta, a bare
        /// tcMensagemRetorno array.
        /// </summary>
        [XmlElement("RetCancelamento", typeof(tcRetCancelamento))]
        [XmlElement("ListaMensagemRetorno", typeof(tcMensagemRetorno[]))]
        public object Item;
    }
}
