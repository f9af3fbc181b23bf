/*
 * Runs inside a network namespace and checks Rede, FormConfig and Navegador. Sharing rewrites the
 * Listen directive of the XAMPP copy and records a firewall rule. Discovery finds the servers in
 * the other namespace. Applying the workstation role writes Config. Opening Chrome passes app-mode
 * arguments. The XamppTemp fixture is shared across the collection, so servers started by one test
 * stay up for the next.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BriveTo.Testes
{
    // J7 a J9. Correm só no namespace de rede que tests/correr.sh faz: 10.77.0.2 aqui, e em 10.77.0.1
    // outro servidor do sistema nas portas 80 e 8080.
    [Collection("xampp")]
    public class RedeTestes
    {
        readonly XamppTemp x;
        public RedeTestes(XamppTemp x) { this.x = x; }

        /// <summary>
        /// Uses the PHP command line to fetch rede_info.php from the given address and compares the
        /// output with the expected identifying text. The @ silences PHP's warning, so a refused
        /// connection prints nothing and gives false.
        /// </summary>
        static bool Responde(string endereco) { return XamppTemp.Correr("php", "-r \"echo @file_get_contents('http://" + endereco + "/html/rede_info.php');\"") == "Sylavel SGF"; }

        [Fact]
        public void PartilharMudaOndeOSiteResponde()
        {
            x.Ligar();
            // In this environment the firewall commands are written to firewall.txt in local app
            // data, so the test checks the last line of that file.
            string conf = Rede.HttpdConf(x.C), registo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "firewall.txt");
            // Sharing keeps a copy of httpd.conf as .antes_rede with the loopback-only Listen,
            // then listens on port 80 on every interface, so the site also answers on 10.77.0.2.
            Assert.Equal("Partilhado na rede. Porta 80 aberta na firewall (redes privadas).", Rede.DefinirPartilha(x.C, true));
            Assert.Equal("80", Rede.Listen(x.C));
            Assert.Contains("Listen 127.0.0.1:80", File.ReadAllText(conf + ".antes_rede"));
            Assert.EndsWith("add rule name=Sylavel SGF dir=in action=allow protocol=TCP localport=80 profile=private,domain", File.ReadAllText(registo).Trim());
            Assert.True(Responde("10.77.0.2"));

            Assert.Equal("Já não está partilhado: só este computador.", Rede.DefinirPartilha(x.C, false));
            Assert.Equal("127.0.0.1:80", Rede.Listen(x.C));
            Assert.EndsWith("delete rule name=Sylavel SGF", File.ReadAllText(registo).Trim());
            Assert.False(Responde("10.77.0.2"));
            Assert.True(Responde("127.0.0.1"));
        }

        [Fact]
        public void ProcurarAchaOServidorDoOutroNamespace()
        {
            // Sem isto a procura ia à rede da máquina: falha antes de procurar.
            Assert.Equal(new[] { "10.77.0.2" }, Rede.Enderecos());
            // A server on the searched port 80 is listed by bare address, and the one on 8080 is
            // listed with its port.
            Assert.Equal(new[] { "10.77.0.1", "10.77.0.1:8080" }, Rede.Procurar(80));
        }

        [Fact]
        public void AplicarRedeComoPostoDeTrabalho()
        {
            // Without the file, the first AplicarRede with no address can be shown to save
            // nothing.
            File.Delete(Path.Combine(Config.Pasta, "desktop.ini"));
            using (var f = new FormConfig(new Config { Xampp = x.Pasta }))
            {
                XamppTemp.Campo<RadioButton>(f, "rbPosto").Checked = true;
                XamppTemp.Chamar(f, "AplicarRede");
                Assert.StartsWith("Indique o endereço do servidor", XamppTemp.Campo<Label>(f, "lEstado").Text);
                Assert.False(Config.Ler().Existe);

                // The typed URL is normalised. ServidorRede becomes host:port without the scheme
                // or slash, Url becomes that host plus /index.php, and a workstation does not
                // start its own server.
                XamppTemp.Campo<TextBox>(f, "tServRede").Text = "http://10.77.0.1:8080/";
                XamppTemp.Chamar(f, "AplicarRede");
            }
            Config l = Config.Ler();
            Assert.Equal(new object[] { "posto", "10.77.0.1:8080", "http://10.77.0.1:8080/index.php", false },
                new object[] { l.Papel, l.ServidorRede, l.Url, l.IniciarServidor });
        }

        [Fact]
        public void AbrirUsaOChromeDoUtilizadorEmJanelaDeAplicacao()
        {
            // A fake chrome.exe shell script goes in the per-user Chrome folder. It writes its
            // arguments one per line to a .tmp file and then renames it, so the wait never reads a
            // half-written args.txt.
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application");
            string chrome = Path.Combine(pasta, "chrome.exe"), args = Path.Combine(pasta, "args.txt");
            Directory.CreateDirectory(pasta);
            File.WriteAllText(chrome, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"" + args + ".tmp\" && mv \"" + args + ".tmp\" \"" + args + "\"\n");
            XamppTemp.Correr("chmod", "+x \"" + chrome + "\"");
            try
            {
                foreach (string url in new[] { "http://localhost/index.php", "http://localhost/index.php?m=1" })
                {
                    File.Delete(args);
                    Assert.True(Navegador.Abrir(new Config { Url = url, Navegador = "chrome" }));
                    Assert.True(XamppTemp.Esperar(() => File.Exists(args), 10));
                    string[] a = File.ReadAllLines(args);
                    // desktop=1 is joined with & when the URL already has a query, otherwise with
                    // ?. For example, index.php?m=1 becomes index.php?m=1&desktop=1.
                    Assert.Equal("--app=" + url + (url.Contains("?") ? "&" : "?") + "desktop=1", a[0]);
                    // Each launch uses its own profile folder under local app data, not the user's
                    // normal Chrome profile.
                    Assert.Equal("--user-data-dir=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SylavelSGF\Perfil"), a[1]);
                }
            }
            finally { Directory.Delete(Path.Combine(pasta, "..", ".."), true); }
        }
    }
}
