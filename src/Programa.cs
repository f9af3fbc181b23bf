/*
 * Reads the saved configuration and either shows the settings form or opens the system straight
 * away. The form appears on first run, when Shift is held, or when "--configurar" is passed.
 * AbrirSistema is shared by Main and the form's "Guardar e abrir" button. It may start the local
 * server, warns if the web port is still closed, and then always hands off to the browser.
 */
using System;
using System.Windows.Forms;

namespace BriveTo
{
    internal static class Programa
    {
        // Abre o sistema no browser, ligando antes o servidor local se precisar.
        public static void AbrirSistema(Config c, IWin32Window dono)
        {
            // The server start is tried only when it is enabled, the URL is local and httpd.exe
            // exists under the XAMPP folder. So a workstation pointing at another machine never
            // starts anything here.
            if (c.IniciarServidor && c.UrlLocal && System.IO.File.Exists(System.IO.Path.Combine(c.Xampp, @"apache\bin\httpd.exe")))
                Servidor.Iniciar(c);
            // The port check runs even when the start was skipped. The warning only informs and
            // does not stop the browser from opening.
            if (c.UrlLocal && !Servidor.PortaAberta(c.PortaWeb))
                MessageBox.Show(dono, "O servidor local não respondeu em " + c.Url + ".\nAbra as configurações (Shift ao abrir) e carregue em \"Iniciar servidor local\".",
                    "LanviZo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Navegador.Abrir(c);
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Config c = Config.Ler();

            // Abre as configurações na primeira vez, com Shift premido, ou com "--configurar".
            bool configurar = !c.Existe || (Control.ModifierKeys & Keys.Shift) == Keys.Shift ||
                              Array.IndexOf(args, "--configurar") >= 0;

            // One handler covers both paths, including exceptions raised inside the settings form.
            // Any exception ends the launcher after a message box.
            try
            {
                if (configurar)
                    Application.Run(new FormConfig(c));
                else
                    AbrirSistema(c, null);
            }
            catch (Exception e)
            {
                // No owner is passed because no window may exist at this point.
                MessageBox.Show("Ocorreu um erro: " + e.Message, "LanviZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
