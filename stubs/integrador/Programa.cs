// Stand-in for the NFS-e integrator (the host program), which is not part of this project: its
// start. Loads plugin_lanronexws.dll from beside this program, reads the request file into the
// operation's Beltaro*Envio, calls the plug-in through IPluginSolucao and prints the reply.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    public static class Programa
    {
        private const string USO = "uso: integrador.exe OPERACAO [requisicao.xml URL [certificado.pfx senha]]\n" +
            "OPERACAO: Versao, RetornaURLs, EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse, CancelarNfse";

        public static int Main(string[] args)
        {
            try
            {
                Console.WriteLine(Executa(args));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERRO: " + e.Message);
                return 1;
            }
        }

        public static string Executa(string[] args)
        {
            if (args.Length == 0)
                throw new ArgumentException(USO);
            IPluginSolucao plugin = CarregaPlugin();
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            string resposta = "";
            switch (args[0])
            {
                case "Versao":
                    plugin.Versao(ref resposta);
                    break;
                case "RetornaURLs":
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta += Environment.NewLine + homologacao;
                    break;
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args), args[2], certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args), args[2], certificado, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args), args[2], certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args), args[2], certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args), args[2], certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args), args[2], certificado, ref resposta);
                    break;
                default:
                    throw new ArgumentException("operação desconhecida: " + args[0] + "\n" + USO);
            }
            return resposta;
        }

        private static T Le<T>(string[] args)
        {
            if (args.Length < 3)
                throw new ArgumentException(USO);
            using (StreamReader leitor = new StreamReader(args[1]))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private static IPluginSolucao CarregaPlugin()
        {
            string pasta = Path.GetDirectoryName(typeof(Programa).Assembly.Location);
            Assembly plugin = Assembly.LoadFrom(Path.Combine(pasta, "plugin_lanronexws.dll"));
            Type tipo = plugin.GetTypes().First(t => t.IsClass && typeof(IPluginSolucao).IsAssignableFrom(t));
            return (IPluginSolucao)Activator.CreateInstance(tipo);
        }
    }
}
