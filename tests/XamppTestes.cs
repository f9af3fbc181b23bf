/*
 * Checks Servidor and BaseDados against the temporary XAMPP copy, and the database tab of
 * FormConfig. The tests cover the start messages, loading the system's connection settings,
 * testing a connection against each kind of failure, saving credentials while keeping a stored
 * password, and PHP output that is not JSON. BaseDados.Chamar returns a dictionary read through
 * keys such as ok, mensagem, utilizador and tem_senha.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BriveTo.Testes
{
    // J3 a J6: o servidor local e o separador da base de dados, na cópia temporária do XAMPP.
    [Collection("xampp")]
    public class XamppTestes
    {
        readonly XamppTemp x;
        public XamppTestes(XamppTemp x) { this.x = x; }

        /// <summary>
        /// Builds the field set sent with "gravar"; host and port stay fixed at localhost and 3306.
        /// </summary>
        static Dictionary<string, object> Campos(string nome, string utilizador, string senha)
        {
            return new Dictionary<string, object> { { "servidor", "localhost" }, { "porta", 3306 }, { "nome", nome }, { "utilizador", utilizador }, { "senha", senha } };
        }

        [Fact]
        public void IniciarLigaOsDoisServidoresEDepoisDizQueJaCorriam()
        {
            // Stops the servers first so the first Iniciar reports a fresh start; the second call,
            // made with both ports open, reports they were already running.
            x.Parar();
            Assert.Equal("Servidor local iniciado (MySQL e Apache).", Servidor.Iniciar(x.C));
            Assert.True(XamppTemp.Esperar(() => Servidor.PortaAberta(3306) && Servidor.PortaAberta(80)));
            Assert.Equal("O servidor local já estava a correr.", Servidor.Iniciar(x.C));
        }

        [Fact]
        public void SeparadorDaBaseDeDadosLeOSistemaOuDizPorqueNao()
        {
            using (var f = new FormConfig(new Config { Xampp = x.Pasta }))
            {
                // When built, the form fills the tab from the system found in the XAMPP copy. With
                // no stored password, the info label shows the config file path.
                Assert.Equal(new[] { "localhost", "3306", "sylavel", "root" }, new[] { "tHost", "tPorta", "tNome", "tUser" }.Select(n => XamppTemp.Campo<TextBox>(f, n).Text));
                Assert.StartsWith("Sem senha gravada. Ficheiro: ", XamppTemp.Campo<Label>(f, "lBdInfo").Text);
                Assert.True(XamppTemp.Campo<TextBox>(f, "tHost").Enabled);

                // The temp root holds no system, so re-reading disables the fields and explains
                // why.
                XamppTemp.Campo<TextBox>(f, "tXampp").Text = Path.GetTempPath();
                XamppTemp.Chamar(f, "LerBd");
                Assert.False(XamppTemp.Campo<TextBox>(f, "tHost").Enabled);
                Assert.StartsWith("O sistema não está neste computador", XamppTemp.Campo<Label>(f, "lBdInfo").Text);
            }
        }

        [Fact]
        public void TestarLigacaoAvisaDoMySqlParadoEDaORespostaDoServidor()
        {
            x.Ligar();
            using (var f = new FormConfig(new Config { Xampp = x.Pasta }))
            {
                Label estado = XamppTemp.Campo<Label>(f, "lEstado");
                // Nothing listens on 3399, so the form reports a stopped MySQL. The later cases
                // show the server's own error text instead.
                XamppTemp.Campo<TextBox>(f, "tPorta").Text = "3399";
                XamppTemp.Chamar(f, "Bd", "testar");
                Assert.StartsWith("O MySQL deste computador não está a correr na porta 3399.", estado.Text);

                XamppTemp.Campo<TextBox>(f, "tPorta").Text = "3306";
                XamppTemp.Chamar(f, "Bd", "testar");
                Assert.Equal("Ligação à base de dados bem sucedida.", estado.Text);
                XamppTemp.Campo<TextBox>(f, "tNome").Text = "naoexiste";
                XamppTemp.Chamar(f, "Bd", "testar");
                Assert.Contains("Unknown database 'naoexiste'", estado.Text);
                XamppTemp.Campo<TextBox>(f, "tNome").Text = "sylavel";
                XamppTemp.Campo<TextBox>(f, "tSenha").Text = "errada";
                XamppTemp.Chamar(f, "Bd", "testar");
                Assert.Contains("Access denied for user 'root'", estado.Text);
            }
        }

        [Fact]
        public void GravarTestaGuardaEMantemASenhaGravada()
        {
            x.Ligar();
            // Creates a user with a password through the mariadb client, so "gravar" checks real
            // credentials.
            XamppTemp.Correr("mariadb", "-h127.0.0.1 -P3306 -uroot -e \"CREATE USER IF NOT EXISTS sgf@'%' IDENTIFIED BY 'segredo'; GRANT ALL ON sylavel.* TO sgf@'%'\"");
            Assert.True((bool)BaseDados.Chamar(x.C, "gravar", Campos("sylavel", "sgf", "segredo"))["ok"]);
            var r = BaseDados.Chamar(x.C, "ler", null);
            Assert.Equal("sgf", r["utilizador"]);
            Assert.True((bool)r["tem_senha"]);
            // Com a senha vazia fica a gravada, e a ligação continua a passar.
            Assert.True((bool)BaseDados.Chamar(x.C, "gravar", Campos("sylavel", "sgf", ""))["ok"]);
            // tem_senha is still true, showing the empty password did not overwrite the stored
            // one.
            Assert.True((bool)BaseDados.Chamar(x.C, "ler", null)["tem_senha"]);
        }

        [Fact]
        public async System.Threading.Tasks.Task RespostaQueNaoEJsonDaErro()
        {
            // A second folder with a copy of php and a hand-written desktop_bd.php lets the test
            // choose exactly what the script prints.
            string pasta = Path.Combine(x.Pasta, "outro");
            Directory.CreateDirectory(Path.Combine(pasta, "htdocs", "html"));
            XamppTemp.Correr("cp", "-r \"" + Path.Combine(x.Pasta, "php") + "\" \"" + pasta + "\"");
            string script = Path.Combine(pasta, "htdocs", "html", "desktop_bd.php");
            var c = new Config { Xampp = pasta };
            // Plain text instead of JSON must give ok false and a message that starts with the raw
            // output.
            File.WriteAllText(script, "PHP Fatal error: sem base de dados\n");
            var r = BaseDados.Chamar(c, "ler", null);
            Assert.False((bool)r["ok"]);
            Assert.StartsWith("Resposta inesperada do PHP: PHP Fatal error", (string)r["mensagem"]);
            // Muitos avisos no stderr não podem encher o canal e parar o PHP.
            File.WriteAllText(script, "<?php fwrite(STDERR, str_repeat(\"Warning: aviso\\n\", 20000)); echo \"{\\\"ok\\\":true}\\n\";");
            // The script writes 20000 warning lines to stderr before the JSON. Running Chamar on a
            // task lets a hang show up as a timeout.
            var t = System.Threading.Tasks.Task.Run(() => BaseDados.Chamar(c, "ler", null));
            // WhenAny returns the delay instead of t if Chamar has not finished within 15 seconds,
            // and the test fails.
            Assert.Same(t, await System.Threading.Tasks.Task.WhenAny(t, System.Threading.Tasks.Task.Delay(15000)));
            Assert.True((bool)(await t)["ok"]);
        }
    }
}
