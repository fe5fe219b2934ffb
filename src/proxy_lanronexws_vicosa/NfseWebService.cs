namespace proxy_lanronexws_vicosa {
    // Vicosa's production service has the same SOAP contract as the default one; the plug-in
    // always sets Url.
    public class NfseWebService : proxy_lanronexws.NfseWebService {
    }
}
