namespace nfse_cidades_rtc {
    using System.Xml.Serialization;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class EnviarLoteRpsEnvio {
        public tcLoteRps LoteRps;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class SubstituirNfseEnvio {
        public SubstituirNfseEnvioSubstituicaoNfse SubstituicaoNfse;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class SubstituirNfseEnvioSubstituicaoNfse {
        
        public tcPedidoCancelamento Pedido;
        
        public tcDeclaracaoPrestacaoServico Rps;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Id;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class EnviarLoteRpsResposta {
        
        public tcCompNfse[] ListaNfse;
        
        public tcMensagemRetorno[] ListaMensagemRetorno;
    }
}
