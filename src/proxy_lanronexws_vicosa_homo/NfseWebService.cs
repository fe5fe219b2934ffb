namespace proxy_lanronexws_vicosa_homo {
    // Vicosa's homologation service has the same SOAP contract as the default one; the plug-in
    // always sets Url.
    public class NfseWebService : proxy_lanronexws_homo.NfseWebService {
    }
}
