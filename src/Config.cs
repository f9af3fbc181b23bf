/*
 * Loads and saves the launcher's settings as key=value lines under the user's roaming application
 * data, and every other helper here takes that Config as input. Servidor starts the database and
 * web processes from the configured folder when their loopback ports don't answer. Rede rewrites
 * the web server's Listen line and firewall rule to share or unshare the site, and scans the local
 * subnets for other hosts serving the same site. BaseDados runs a PHP script with a Base64 JSON
 * argument and parses the last JSON line it prints, and Navegador opens the URL in an app-style
 * Edge or Chrome window. Callers read settings with Ler and write them back with Gravar, and the
 * process, sleep and scan calls block the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BriveTo
{
    internal class Config
    {
        /// <summary>
        /// Field values are the defaults; Ler only overwrites a field when the file holds that key.
        /// </summary>
        public string Url = "http://localhost/index.php";
        public string Navegador = "auto";
        public string Xampp = @"C:\xampp";
        public bool IniciarServidor = true;
        public int PortaWeb = 80;
        public int PortaBd = 3306;
        public string Papel = "servidor";
        public string ServidorRede = "";
        /// <summary>
        /// True only after Ler found the file or Gravar wrote it, so a caller can detect a first
        /// run.
        /// </summary>
        public bool Existe;

        public static string Pasta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SylavelSGF"); }
        }
        private static string Ficheiro
        {
            get { return Path.Combine(Pasta, "desktop.ini"); }
        }

        public static Config Ler()
        {
            var c = new Config();
            // With no file, the defaults are returned and Existe stays false.
            if (!File.Exists(Ficheiro)) return c;
            c.Existe = true;
            foreach (var linha in File.ReadAllLines(Ficheiro, Encoding.UTF8))
            {
                int i = linha.IndexOf('=');
                if (i <= 0) continue;
                string chave = linha.Substring(0, i).Trim(), valor = linha.Substring(i + 1).Trim();
                // Empty values for url, xampp and papel keep the defaults, but navegador and
                // servidor_rede accept an empty value. Only an exact "1" enables iniciar_servidor.
                // A failed TryParse writes 0 into the port field. Unknown keys are ignored, and
                // for a repeated key the last line wins.
                if (chave == "url" && valor != "") c.Url = valor;
                else if (chave == "navegador") c.Navegador = valor;
                else if (chave == "xampp" && valor != "") c.Xampp = valor;
                else if (chave == "iniciar_servidor") c.IniciarServidor = (valor == "1");
                else if (chave == "porta_web") int.TryParse(valor, out c.PortaWeb);
                else if (chave == "porta_bd") int.TryParse(valor, out c.PortaBd);
                else if (chave == "papel" && valor != "") c.Papel = valor;
                else if (chave == "servidor_rede") c.ServidorRede = valor;
            }
            return c;
        }

        public void Gravar()
        {
            // Creates the folder on the first save; this does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Pasta);
            // Overwrites the whole file using the same keys Ler reads, and writes booleans as 1/0
            // to match Ler's check.
            File.WriteAllText(Ficheiro,
                "url=" + Url + "\r\nnavegador=" + Navegador + "\r\nxampp=" + Xampp +
                "\r\niniciar_servidor=" + (IniciarServidor ? "1" : "0") +
                "\r\nporta_web=" + PortaWeb + "\r\nporta_bd=" + PortaBd +
                "\r\npapel=" + Papel + "\r\nservidor_rede=" + ServidorRede + "\r\n", Encoding.UTF8);
            Existe = true;
        }

        public string PhpExe { get { return Path.Combine(Xampp, @"php\php.exe"); } }
        public string ScriptBd { get { return Path.Combine(Xampp, @"htdocs\html\desktop_bd.php"); } }
        /// <summary>
        /// BaseDados.Chamar runs these two paths, so it can only work when both files exist under
        /// the Xampp folder.
        /// </summary>
        public bool Local { get { return File.Exists(PhpExe) && File.Exists(ScriptBd); } }
        public bool UrlLocal
        {
            get
            {
                Uri u;
                return Uri.TryCreate(Url, UriKind.Absolute, out u) && (u.Host == "localhost" || u.Host == "127.0.0.1");
            }
        }
    }

    internal static class Servidor
    {
        /// <summary>
        /// Tries a loopback connection and waits at most 400 ms. A refusal makes EndConnect throw,
        /// and the catch turns that into false.
        /// </summary>
        public static bool PortaAberta(int porta)
        {
            try
            {
                using (var t = new System.Net.Sockets.TcpClient())
                {
                    var r = t.BeginConnect("127.0.0.1", porta, null, null);
                    bool ok = r.AsyncWaitHandle.WaitOne(400);
                    if (ok) t.EndConnect(r);
                    return ok && t.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns without doing anything if the executable is missing, and starts the process
        /// hidden without waiting for it.
        /// </summary>
        private static void Correr(string exe, string args, string pasta)
        {
            if (!File.Exists(exe)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) {
                WorkingDirectory = pasta, UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// Checks the database port first and then the web port, and starts only the servers that
        /// don't answer. It waits only when something was started, and it returns a status message
        /// that names what it launched.
        /// </summary>
        public static string Iniciar(Config c)
        {
            var iniciados = new List<string>();
            if (!PortaAberta(c.PortaBd))
            {
                // The my.ini path is quoted so that a folder with spaces still works.
                Correr(Path.Combine(c.Xampp, @"mysql\bin\mysqld.exe"), "--defaults-file=\"" + Path.Combine(c.Xampp, @"mysql\bin\my.ini") + "\" --standalone", Path.Combine(c.Xampp, @"mysql\bin"));
                iniciados.Add("MySQL");
            }
            if (!PortaAberta(c.PortaWeb))
            {
                Correr(Path.Combine(c.Xampp, @"apache\bin\httpd.exe"), "", Path.Combine(c.Xampp, @"apache\bin"));
                iniciados.Add("Apache");
            }
            // Polls both ports up to 40 times at 250 ms, about 10 s in total, and stops early once
            // both answer. The message is the same whether or not the ports opened.
            for (int i = 0; i < 40 && iniciados.Count > 0 && (!PortaAberta(c.PortaWeb) || !PortaAberta(c.PortaBd)); i++)
                System.Threading.Thread.Sleep(250);
            return iniciados.Count == 0 ? "O servidor local já estava a correr."
                : "Servidor local iniciado (" + string.Join(" e ", iniciados.ToArray()) + ").";
        }
    }

    internal static class Rede
    {
        public static string HttpdConf(Config c) { return Path.Combine(c.Xampp, @"apache\conf\httpd.conf"); }

        public static string Listen(Config c)
        {
            if (!File.Exists(HttpdConf(c))) return "";
            var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(HttpdConf(c), Encoding.Default), @"(?m)^Listen\s+(\S+)");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static bool Partilhado(Config c)
        {
            string l = Listen(c);
            return l != "" && !l.StartsWith("127.0.0.1:") && !l.StartsWith("localhost:");
        }

        public static string DefinirPartilha(Config c, bool partilhar)
        {
            string conf = HttpdConf(c);
            if (!File.Exists(conf)) return "Não encontrei o servidor web deste computador (" + conf + ").";
            // Each call overwrites the backup with the config as it was before this edit.
            File.Copy(conf, conf + ".antes_rede", true);
            string t = File.ReadAllText(conf, Encoding.Default);
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(?m)^Listen\s+\S+", "Listen " + (partilhar ? "" : "127.0.0.1:") + c.PortaWeb);
            File.WriteAllText(conf, t, Encoding.Default);
            // The firewall change runs before the restart, and any warning it returns is added to
            // the result text.
            string aviso = Firewall(c.PortaWeb, partilhar);
            ReiniciarApache(c);
            return (partilhar ? "Partilhado na rede." : "Já não está partilhado: só este computador.") + (aviso != "" ? " " + aviso : "");
        }

        private static string Firewall(int porta, bool abrir)
        {
            // The named rule is always deleted first, with its output discarded, so the add never
            // leaves a duplicate. When abrir is false only the delete runs.
            string cmd = "/c netsh advfirewall firewall delete rule name=\"Sylavel SGF\" >nul 2>&1" +
                (abrir ? " & netsh advfirewall firewall add rule name=\"Sylavel SGF\" dir=in action=allow protocol=TCP localport=" + porta + " profile=private,domain" : "");
            try
            {
                var si = new System.Diagnostics.ProcessStartInfo("cmd.exe", cmd) {
                    Verb = "runas", UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                using (var p = System.Diagnostics.Process.Start(si)) p.WaitForExit(30000);
                return abrir ? "Porta " + porta + " aberta na firewall (redes privadas)." : "";
            }
            catch (System.ComponentModel.Win32Exception) {
                // A refused prompt only returns a warning when opening the port; closing fails
                // silently with an empty string.
                return abrir ? "A firewall não foi alterada (autorização recusada): os outros computadores podem não conseguir ligar." : "";
            }
        }

        public static void ReiniciarApache(Config c)
        {
            string pasta = Path.Combine(c.Xampp, "apache");
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("httpd"))
            {
                try
                {
                    // Only httpd processes whose executable is under this Xampp's apache folder
                    // are killed. Reading MainModule or killing can throw for some processes, and
                    // those are skipped.
                    if (p.MainModule.FileName.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
            // The pause gives the killed process time to free the port before Iniciar checks it,
            // and Iniciar also starts MySQL if it is down.
            System.Threading.Thread.Sleep(800);
            Servidor.Iniciar(c);
        }

        public static List<string> Enderecos()
        {
            var r = new List<string>();
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                string nome = (ni.Description + " " + ni.Name).ToLowerInvariant();
                // Adapters whose name or description contains these words are skipped, so their
                // addresses are never scanned.
                if (nome.Contains("virtual") || nome.Contains("vmware") || nome.Contains("hyper-v") ||
                    nome.Contains("vethernet") || nome.Contains("wsl") || nome.Contains("tailscale") ||
                    nome.Contains("vpn")) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    // Link-local 169.254.x.x addresses are dropped.
                    if (ua.Address.ToString().StartsWith("169.254.")) continue;
                    r.Add(ua.Address.ToString());
                }
            }
            return r;
        }

        public static List<string> Procurar(int portaPreferida)
        {
            // The HashSet removes duplicate ports, so a preferred port of 80 scans 80, 8080 and
            // 8081. The order doesn't matter because the results are sorted.
            var portas = new List<int>(new HashSet<int>(new[] { portaPreferida, 80, 8080, 8081 }));
            var alvos = new List<string>();
            foreach (string endereco in Enderecos())
            {
                string prefixo = endereco.Substring(0, endereco.LastIndexOf('.') + 1);
                for (int i = 1; i < 255; i++)
                    foreach (int porta in portas)
                        alvos.Add(prefixo + i + ":" + porta);
            }
            var achados = new List<string>();
            // Up to 160 targets at once, each on a thread of its own (FiosProprios), so the blocking
            // waits start at once and never hold back the pool threads that complete the connects.
            System.Threading.Tasks.Parallel.ForEach(alvos, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 160, TaskScheduler = new FiosProprios() }, alvo =>
            {
                var partes = alvo.Split(':');
                try
                {
                    using (var t = new System.Net.Sockets.TcpClient())
                    {
                        var r = t.BeginConnect(partes[0], int.Parse(partes[1]), null, null);
                        // First a 250 ms TCP check, then an HTTP GET with 1.5 s timeouts only for
                        // hosts that accepted the connection. Any failure drops the target
                        // silently.
                        if (!r.AsyncWaitHandle.WaitOne(250) || !t.Connected) return;
                    }
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://" + alvo + "/html/rede_info.php");
                    req.Timeout = 1500; req.ReadWriteTimeout = 1500;
                    using (var resp = req.GetResponse()) using (var leitor = new StreamReader(resp.GetResponseStream()))
                        if (leitor.ReadToEnd().Contains("Sylavel SGF"))
                            lock (achados) achados.Add(alvo.EndsWith(":80") ? partes[0] : alvo);
                }
                catch { }
            });
            achados.Sort();
            return achados;
        }
    }

    /// <summary>
    /// Runs each task on a new background thread. Rede.Procurar needs it: its tasks block, and a thread
    /// pool that grows slowly (Mono's ignores SetMinThreads) would then also starve the callbacks that
    /// complete their connects, so that no server is found.
    /// </summary>
    internal class FiosProprios : System.Threading.Tasks.TaskScheduler
    {
        protected override void QueueTask(System.Threading.Tasks.Task t) { new System.Threading.Thread(() => TryExecuteTask(t)) { IsBackground = true }.Start(); }
        protected override bool TryExecuteTaskInline(System.Threading.Tasks.Task t, bool jaNaFila) { return TryExecuteTask(t); }
        protected override IEnumerable<System.Threading.Tasks.Task> GetScheduledTasks() { return null; }
    }

    internal static class BaseDados
    {
        public static Dictionary<string, object> Chamar(
            Config c, string acao, Dictionary<string, object> dados)
        {
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            // A null dados is sent as an empty object. Base64 keeps the JSON's quotes and spaces
            // intact in a single command-line argument.
            string json = js.Serialize(dados ?? new Dictionary<string, object>());
            string parametros = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            var si = new System.Diagnostics.ProcessStartInfo(c.PhpExe,
                "\"" + c.ScriptBd + "\" " + acao + " " + parametros);
            si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            si.WorkingDirectory = Path.GetDirectoryName(c.ScriptBd);
            using (var p = System.Diagnostics.Process.Start(si))
            {
                // Stderr is drained in the background, so that PHP never blocks on a full pipe; stdout is
                // read to the end before the wait, so the read finishes only when PHP closes its output.
                p.BeginErrorReadLine();
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit(20000);
                string resultado = null;
                // Only the last line starting with "{" is kept. For example, "Notice:
                // x\n{\"ok\":true}" yields {"ok":true}. With no such line resultado stays null, and
                // Deserialize throws into the catch.
                foreach (var linha in saida.Split('\n'))
                    if (linha.Trim().StartsWith("{")) resultado = linha.Trim();
                try { return js.Deserialize<Dictionary<string, object>>(resultado); }
                catch { return new Dictionary<string, object> { { "ok", false }, { "mensagem", "Resposta inesperada do PHP: " + saida } }; }
            }
        }
    }

    internal static class Navegador
    {
        private static string Primeiro(params string[] caminhos)
        {
            foreach (string caminho in caminhos)
                if (!string.IsNullOrEmpty(caminho) && File.Exists(caminho)) return caminho;
            // Returns null when none of the candidate paths exist.
            return null;
        }
        public static string Edge()
        {
            return Primeiro(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"));
        }
        public static string Chrome()
        {
            return Primeiro(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"));
        }
        public static bool Abrir(Config c)
        {
            // "chrome" prefers Chrome and falls back to Edge; any other value, including "auto",
            // prefers Edge and falls back to Chrome.
            string b = (c.Navegador == "chrome") ? (Chrome() ?? Edge()) : (Edge() ?? Chrome());
            // Adds desktop=1 with '&' when the URL already has a query and with '?' when it
            // doesn't, so index.php becomes index.php?desktop=1.
            string url = c.Url + (c.Url.Contains("?") ? "&" : "?") + "desktop=1";
            // With no browser found, the URL goes to the system's default handler, and false tells
            // the caller that no app window was opened.
            if (b == null) { System.Diagnostics.Process.Start(url); return false; }
            // A dedicated profile folder keeps this window's cookies and settings apart from the
            // user's normal browser profile.
            string perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SylavelSGF\Perfil");
            Directory.CreateDirectory(perfil);
            var si = new System.Diagnostics.ProcessStartInfo(b,
                "--app=\"" + url + "\" --user-data-dir=\"" + perfil + "\" " +
                "--no-first-run --no-default-browser-check --window-size=1366,820 --start-maximized");
            si.UseShellExecute = false;
            System.Diagnostics.Process.Start(si);
            return true;
        }
    }
}
