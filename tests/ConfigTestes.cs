/*
 * Checks that Config falls back to defaults when the desktop.ini in Config.Pasta is missing, that
 * every field written by Gravar comes back through Ler, and how blank, unparsable or unknown lines
 * are read. Tests in several classes delete or rewrite that same file, which is why the assembly
 * runs its tests one at a time.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTo.Testes
{
    // J1 e J2: as definições gravadas voltam pelo ficheiro da pasta de dados do utilizador.
    public class ConfigTestes
    {
        /// <summary>
        /// Creates the folder first so writing works on a fresh profile, then replaces the whole
        /// file with the given text.
        /// </summary>
        static void Escrever(string texto) { Directory.CreateDirectory(Config.Pasta); File.WriteAllText(Path.Combine(Config.Pasta, "desktop.ini"), texto); }

        [Fact]
        public void GravarELerSemFicheiroEComRegras()
        {
            // Deleting a missing file does not throw, so the test always starts with Ler finding
            // no file and returning defaults.
            File.Delete(Path.Combine(Config.Pasta, "desktop.ini"));
            Config d = Config.Ler();
            Assert.False(d.Existe);
            Assert.Equal("http://localhost/index.php", d.Url);
            Assert.Equal(@"C:\xampp", d.Xampp);
            Assert.True(d.IniciarServidor);

            var c = new Config { Url = "http://10.0.0.5:8080/index.php", Navegador = "chrome", Xampp = "/opt/xampp", IniciarServidor = false, PortaWeb = 8080, PortaBd = 3307, Papel = "posto", ServidorRede = "10.0.0.5:8080" };
            c.Gravar();
            Config l = Config.Ler();
            Assert.True(l.Existe);
            Assert.Equal(new object[] { c.Url, c.Navegador, c.Xampp, false, 8080, 3307, "posto", "10.0.0.5:8080" },
                new object[] { l.Url, l.Navegador, l.Xampp, l.IniciarServidor, l.PortaWeb, l.PortaBd, l.Papel, l.ServidorRede });

            // A blank url keeps the default, "sim" does not count as true, porta_web=abc reads as
            // 0 rather than a default, the absent porta_bd falls back to 3306, and the unknown key
            // and the line without '=' do not stop the read.
            Escrever("url=\r\niniciar_servidor=sim\r\nporta_web=abc\r\noutra=1\r\nsem igual\r\n");
            l = Config.Ler();
            Assert.Equal("http://localhost/index.php", l.Url);
            Assert.False(l.IniciarServidor);
            Assert.Equal(0, l.PortaWeb);
            Assert.Equal(3306, l.PortaBd);
        }
    }
}
