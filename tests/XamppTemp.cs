/*
 * Fixture for the "xampp" collection. It copies stubs/xampp into a uniquely named temp folder and
 * exposes a Config pointing at that copy. On Dispose it kills the servers listed in their pid
 * files and deletes the copy. Static helpers run processes, poll conditions and reach a form's
 * private members through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace BriveTo.Testes
{
    // Uma cópia temporária de stubs/xampp; os servidores que ficarem a correr param-se pelo id no fim.
    public class XamppTemp : IDisposable
    {
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "xampp-" + Guid.NewGuid().ToString("N"));
        internal Config C;

        public XamppTemp()
        {
            Correr("cp", "-r \"" + Path.Combine(Raiz, "stubs", "xampp") + "\" \"" + Pasta + "\"");
            C = new Config { Xampp = Pasta };
        }

        public static string Raiz
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static string Correr(string exe, string args)
        {
            var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // Reads all of stdout before WaitForExit, so a child that fills the pipe is not left
            // waiting on a reader.
            using (var p = Process.Start(si)) { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s; }
        }

        public static bool Esperar(Func<bool> condicao, int segundos = 30)
        {
            // Polls every 250 ms, giving segundos*4 tries; for example, 10 seconds means up to 40
            // sleeps. A final check decides the result.
            for (int i = 0; i < segundos * 4 && !condicao(); i++) System.Threading.Thread.Sleep(250);
            return condicao();
        }

        // Liga os dois servidores, se não estiverem, e espera pelas duas portas.
        public void Ligar()
        {
            Servidor.Iniciar(C);
            Assert.True(Esperar(() => Servidor.PortaAberta(C.PortaBd) && Servidor.PortaAberta(C.PortaWeb)));
        }

        public void Parar()
        {
            foreach (string f in new[] { @"mysql\data\mysqld.pid", @"apache\logs\httpd.pid" })
            {
                string pid = Path.Combine(Pasta, f);
                if (!File.Exists(pid)) continue;
                // An ArgumentException means that pid is no longer running. The pid file is
                // deleted either way, so a later Ligar starts fresh.
                try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch (ArgumentException) { }
                File.Delete(pid);
            }
            Assert.True(Esperar(() => !Servidor.PortaAberta(C.PortaBd) && !Servidor.PortaAberta(C.PortaWeb)));
        }

        public void Dispose() { Parar(); Directory.Delete(Pasta, true); }

        // Os campos e métodos privados do formulário, como os botões os usam.
        public static T Campo<T>(object o, string nome) { return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        /// <summary>
        /// Calls a private instance method of the form the way its buttons do. A name that does not
        /// exist gives a null method and the call fails.
        /// </summary>
        public static void Chamar(object o, string metodo, params object[] args) { o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }
    }

    /// <summary>
    /// Links the collection name used by the test classes to this single shared fixture instance.
    /// </summary>
    [CollectionDefinition("xampp")]
    public class XamppColecao : ICollectionFixture<XamppTemp> { }
}
