using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Starts the municipal stand-in on a free loopback port and makes a working directory with the
    /// host's configurador.xml and sample requests, as the README's runs have.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public static readonly string Pasta = Path.GetDirectoryName(typeof(Ambiente).Assembly.Location);
        public readonly string Url;
        private readonly string trabalho = Path.Combine(Path.GetTempPath(), "plugin_lanronexws_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> saida = new List<string>();
        private readonly Process prefeitura;

        public Ambiente()
        {
            Directory.CreateDirectory(trabalho);
            foreach (string amostra in Directory.GetFiles(Path.Combine(Pasta, "amostras")))
                File.Copy(amostra, Path.Combine(trabalho, Path.GetFileName(amostra)));
            Environment.CurrentDirectory = trabalho;

            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Url = "http://127.0.0.1:" + porta + "/";
            prefeitura = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Pasta, "prefeitura.exe") + "\" " + porta)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            prefeitura.OutputDataReceived += (origem, e) => { if (e.Data != null) lock (saida) saida.Add(e.Data); };
            prefeitura.BeginOutputReadLine();
            if (!Viu(0, "prefeitura escutando em " + Url))
                throw new InvalidOperationException("the municipal stand-in did not start");
        }

        /// <summary>Lines the stand-in has printed so far.</summary>
        public int Linhas
        {
            get { lock (saida) return saida.Count; }
        }

        /// <summary>Waits up to ten seconds for the stand-in to print this line after line desde.</summary>
        public bool Viu(int desde, string linha)
        {
            for (int espera = 0; espera < 100; espera++, Thread.Sleep(100))
                lock (saida)
                    if (saida.Skip(desde).Contains(linha))
                        return true;
            return false;
        }

        public void Dispose()
        {
            prefeitura.Kill();
            prefeitura.WaitForExit();
            Environment.CurrentDirectory = Pasta;
            Directory.Delete(trabalho, true);
        }
    }

    [CollectionDefinition("plugin")]
    public class ColecaoPlugin : ICollectionFixture<Ambiente> { }

    /// <summary>Calls through the host's start, as a user of the README does.</summary>
    public abstract class TesteComHost
    {
        public const string MONTES_CLAROS = "11222333000181", VICOSA = "44555666000199";
        protected readonly Ambiente ambiente;

        protected TesteComHost(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        protected static string Executa(params string[] args)
        {
            return integrador.Programa.Executa(args);
        }

        /// <summary>A copy of a sample request with every element of the given name set to a value.</summary>
        protected static string Requisicao(string amostra, params string[] nomesValores)
        {
            XDocument requisicao = XDocument.Load(amostra);
            for (int i = 0; i < nomesValores.Length; i += 2)
                foreach (XElement elemento in requisicao.Descendants(nomesValores[i]))
                    elemento.Value = nomesValores[i + 1];
            string arquivo = Guid.NewGuid().ToString("N") + ".xml";
            requisicao.Save(arquivo);
            return arquivo;
        }

        /// <summary>A sample request read as the host reads it.</summary>
        protected static T Le<T>(string amostra)
        {
            using (StreamReader leitor = new StreamReader(amostra))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        protected string EnviaLote(string ambienteEnvio, string cnpj, string municipio)
        {
            return Executa("EnviarLoteRps", Requisicao("lote.xml", "Ambiente", ambienteEnvio, "Cnpj", cnpj, "CodigoMunicipio", municipio), ambiente.Url);
        }

        /// <summary>The text of the first element of that local name in the reply.</summary>
        protected static string Valor(string xml, string nome)
        {
            return XDocument.Parse(xml).Descendants().First(e => e.Name.LocalName == nome).Value;
        }

        protected static string XmlPrefeitura(string cnpj, string arquivo)
        {
            return File.ReadAllText(Path.Combine("xmlprefeitura", cnpj, arquivo));
        }
    }
}
