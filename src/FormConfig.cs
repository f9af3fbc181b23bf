/*
 * Builds the settings dialog entirely in code: three group boxes (system, database, network) moved
 * into tabs, plus a fixed footer with a status label and buttons. Almost every action first calls
 * Cfg to copy the system-tab controls into the shared Config, so Config is the one state that gets
 * saved, passed to the database helper or handed to the server launcher. LerBd fills the database
 * tab from BaseDados.Chamar("ler"), and Bd tests or writes it after checking the local MySQL port.
 * AplicarRede switches the machine between server and workstation roles. The network search runs
 * on a background thread and posts its results back through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;

namespace BriveTo
{
    internal class FormConfig : Form
    {
        /// <summary>
        /// Accent colour used by the header panel and by primary buttons in Botao.
        /// </summary>
        static readonly Color Azul = Color.FromArgb(10, 59, 224);
        /// <summary>
        /// The same Config object the caller passed in; Cfg and AplicarRede change it in place, and
        /// it reaches disk only through Gravar.
        /// </summary>
        Config c;
        TextBox tUrl = new TextBox(), tXampp = new TextBox(), tHost = new TextBox(), tPorta = new TextBox(),
                tNome = new TextBox(), tUser = new TextBox(), tSenha = new TextBox(), tServRede = new TextBox();
        ComboBox cNav = new ComboBox();
        CheckBox chkServ = new CheckBox(), chkPartilhar = new CheckBox();
        Label lEstado = new Label(), lBdInfo = new Label(), lEnderecos = new Label();
        GroupBox gBd = new GroupBox();
        RadioButton rbServ = new RadioButton(), rbPosto = new RadioButton();
        ListBox lstAchados = new ListBox();

        public FormConfig(Config cfg)
        {
            c = cfg;
            Text = "LanviZo — Configurações";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 600);
            BackColor = Color.White;
            // If the icon can't be extracted the error is ignored and the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel topo = new Panel() { Dock = DockStyle.Top, Height = 64, BackColor = Azul };
            Label titulo = new Label() { Text = "LanviZo Desktop", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 15f), AutoSize = true, Location = new Point(18, 8) };
            Label sub = new Label() { Text = "Facturação e gestão — configurações deste computador", ForeColor = Color.FromArgb(220, 228, 255), AutoSize = true, Location = new Point(20, 38) };
            topo.Controls.Add(titulo); topo.Controls.Add(sub);
            Controls.Add(topo);

            // The y values given to Grupo only matter until the tab loop, which reparents each box
            // and moves it to (6,6).
            GroupBox gSis = Grupo("Sistema", 76, 190);
            Campo(gSis, "Endereço do sistema", tUrl, 26, c.Url);
            Label exemplos = new Label() { Text = "Neste computador: http://localhost/index.php · Na nuvem: https://domínio/index.php", ForeColor = Color.Gray, AutoSize=false, Size=new Size(328,18), AutoEllipsis=true, Font=new Font("Segoe UI",7.5f), Location = new Point(166,52)};
            gSis.Controls.Add(exemplos);
            Rotulo(gSis, "Navegador", 78);
            cNav.DropDownStyle = ComboBoxStyle.DropDownList;
            cNav.Items.AddRange(new object[] { "Automático (Edge)", "Microsoft Edge", "Google Chrome" });
            // Stored "edge" maps to 1, "chrome" to 2, and anything else, including "auto", to 0.
            // Cfg performs the reverse mapping, so both must change together.
            cNav.SelectedIndex = c.Navegador == "edge" ? 1 : (c.Navegador == "chrome" ? 2 : 0);
            cNav.Location = new Point(166, 75); cNav.Width = 200; gSis.Controls.Add(cNav);
            Campo(gSis, "Pasta do XAMPP", tXampp, 110, c.Xampp);
            // Picking a folder rereads the database settings at once. LerBd calls Cfg first, so
            // the new XAMPP path decides whether the system counts as local.
            Button bXampp = Botao("…", 450, 108, 44); bXampp.Click += (x, e) => { using (FolderBrowserDialog fb = new FolderBrowserDialog { SelectedPath = tXampp.Text }) { if (fb.ShowDialog(this) == DialogResult.OK) { tXampp.Text = fb.SelectedPath; LerBd(); } } };
            gSis.Controls.Add(bXampp);
            // Narrowed after Campo set it to 328, so the box (166+276=442) ends before the browse
            // button at x=450.
            tXampp.Width = 276;
            chkServ.Text = "Iniciar Apache e MySQL ao abrir o sistema"; chkServ.Checked = c.IniciarServidor; chkServ.AutoSize = true; chkServ.Font = new Font("Segoe UI", 9.5f); chkServ.Location = new Point(166, 146);
            gSis.Controls.Add(chkServ);

            // -- Base de dados --
            gBd = Grupo("Base de dados (servidor deste computador)", 276, 228);
            // These values are only shown until LerBd, at the end of the constructor, replaces
            // them from the stored settings. tPorta starts empty, and Bd falls back to 3306 if it
            // stays that way.
            Campo(gBd, "Servidor", tHost, 26, "localhost"); tHost.Width = 200;
            // Rotulo places the label at (14,29); it is then moved beside the host box.
            Rotulo(gBd, "Porta", 26).Location = new Point(372, 29);
            tPorta.Location = new Point(414, 26); tPorta.Width = 80; gBd.Controls.Add(tPorta);
            Campo(gBd, "Base de dados", tNome, 58, "sylavel");
            Campo(gBd, "Utilizador", tUser, 90, "root");
            Campo(gBd, "Senha", tSenha, 122, ""); tSenha.UseSystemPasswordChar = true;
            lBdInfo.AutoSize = false; lBdInfo.Size = new Size(328, 34); lBdInfo.Location = new Point(166, 148); lBdInfo.ForeColor = Color.Gray; lBdInfo.Font = new Font("Segoe UI", 8f);
            gBd.Controls.Add(lBdInfo);
            Button bTestar = Botao("Testar ligação", 166, 186, 150); bTestar.Click += (x, e) => Bd("testar");
            Button bGravar = Botao("Gravar base de dados", 326, 186, 168, true); bGravar.Click += (x, e) => Bd("gravar");
            gBd.Controls.Add(bTestar); gBd.Controls.Add(bGravar);

            // -- Rede --
            GroupBox gRede = Grupo("Rede: este computador é…", 8, 380);
            // Both radio buttons sit in gRede, so checking one unchecks the other.
            rbServ.Text = "Servidor — tem a base de dados (os outros computadores ligam-se a ele)"; rbServ.AutoSize = true; rbServ.Location = new Point(14, 26); rbServ.Font = Font;
            gRede.Controls.Add(rbServ);
            rbPosto.Text = "Posto de trabalho — usa o sistema de outro computador da rede"; rbPosto.AutoSize = true; rbPosto.Location = new Point(14, 50); rbPosto.Font = Font;
            gRede.Controls.Add(rbPosto);
            chkPartilhar.Text = "Partilhar na rede (outros computadores, tablets e telemóveis podem usar)";
            chkPartilhar.AutoSize = true; chkPartilhar.Location = new Point(34, 84); chkPartilhar.Font = Font;
            gRede.Controls.Add(chkPartilhar);
            lEnderecos.AutoSize = false; lEnderecos.Size = new Size(460, 54); lEnderecos.Location = new Point(34, 108);
            lEnderecos.ForeColor = Color.FromArgb(67, 89, 113); lEnderecos.Font = new Font("Segoe UI", 8.5f);
            gRede.Controls.Add(lEnderecos);
            Label lSrv = new Label() { Text = "Endereço do servidor", AutoSize = true, Location = new Point(34, 175), Font = Font }; gRede.Controls.Add(lSrv);
            tServRede.Location = new Point(190, 172); tServRede.Width = 170; tServRede.Font = Font; tServRede.Text = c.ServidorRede; gRede.Controls.Add(tServRede);
            Button bProc = Botao("Procurar na rede", 370, 170, 124); gRede.Controls.Add(bProc);
            lstAchados.Location = new Point(190, 206); lstAchados.Size = new Size(304, 80); lstAchados.Font=Font;
            gRede.Controls.Add(lstAchados);
            // Entries beginning with "(" are status placeholders, searching or none found, so
            // selecting them leaves the server address untouched.
            lstAchados.SelectedIndexChanged += (x, e) => { if(lstAchados.SelectedItem!=null && !lstAchados.SelectedItem.ToString().StartsWith("(")) tServRede.Text=lstAchados.SelectedItem.ToString(); };
            Button bAplicarRede = Botao("Aplicar rede", 344, 330, 150, true); bAplicarRede.Click += (x, e) => AplicarRede(); gRede.Controls.Add(bAplicarRede);
            Label nota = new Label() { Text = "Os postos usam os dados e a licença da empresa no servidor (pedida no portal Sylavel).", AutoSize = false, Size = new Size(320, 34), Location = new Point(14, 330), ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f) };
            gRede.Controls.Add(nota);
            // Sharing is enabled only for a server on a machine where c.Local holds. The address
            // box, search button and result list are enabled only for a workstation.
            EventHandler aoMudarPapel = (x, e) => { bool s = rbServ.Checked; chkPartilhar.Enabled = s && c.Local; lEnderecos.Enabled = s; tServRede.Enabled = !s; bProc.Enabled = !s; lstAchados.Enabled = !s; };
            rbServ.CheckedChanged += aoMudarPapel; rbPosto.CheckedChanged += aoMudarPapel;
            (c.Papel == "posto" ? rbPosto : rbServ).Checked = true;
            // The checkbox shows the current sharing state reported by Rede, not a value saved in
            // Config.
            chkPartilhar.Checked = Rede.Partilhado(c);
            // Runs once more so the enabled state matches the role even if setting Checked fired
            // no change event.
            aoMudarPapel(null, null);
            MostrarEnderecos();

            bProc.Click += (x, e) =>
            {
                // The button stays disabled until results arrive, so only one search runs at a
                // time. The port is copied to a local so the worker thread never reads Config.
                lstAchados.Items.Clear(); lstAchados.Items.Add("(a procurar na rede… até 30 segundos)"); bProc.Enabled = false;
                int porta = c.PortaWeb;
                // This is a background thread, so a pending search does not keep the process alive
                // after the window closes.
                new Thread(() => {
                    List<string> achados = Rede.Procurar(porta);
                    // BeginInvoke moves the list updates onto the UI thread; changing controls
                    // from the worker thread would be a cross-thread call.
                    BeginInvoke((Action)(() => {
                        lstAchados.Items.Clear();
                        foreach (string a in achados) lstAchados.Items.Add(a);
                        // When exactly one server is found it is selected, and
                        // SelectedIndexChanged copies it into the address box.
                        if (achados.Count == 0) lstAchados.Items.Add("(nenhum servidor Sylavel encontrado)");
                        else if (achados.Count == 1) lstAchados.SelectedIndex = 0;
                        bProc.Enabled = true;
                    }));
                }) { IsBackground = true }.Start();
            };

            // -- Separadores --
            TabControl tabs = new TabControl();
            tabs.Location = new Point(14, 72); tabs.Size = new Size(532, 432); tabs.Font = Font;
            string[] nomes = { "Sistema", "Base de dados", "Rede" };
            GroupBox[] caixas = { gSis, gBd, gRede };
            for (int i = 0; i < caixas.Length; i++)
            {
                TabPage pg = new TabPage(nomes[i]); pg.BackColor = Color.White;
                // Campo added gSis and gBd to the form, so they are removed first and each box
                // ends up only inside its tab. gRede never had a parent.
                if (caixas[i].Parent != null) caixas[i].Parent.Controls.Remove(caixas[i]);
                caixas[i].Location = new Point(6, 6); caixas[i].Width = 508;
                pg.Controls.Add(caixas[i]);
                tabs.TabPages.Add(pg);
            }
            Controls.Add(tabs);
            // Quem abre com "--rede" vai direto para o separador Rede
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--rede") >= 0) tabs.SelectedIndex = 2;

            // -- Rodapé fixo: estado e botões --
            lEstado.AutoSize = false; lEstado.Size = new Size(524, 40); lEstado.Location = new Point(18, 512);
            lEstado.ForeColor = Color.FromArgb(67, 89, 113);
            Controls.Add(lEstado);
            // Cfg runs first so Servidor.Iniciar uses the XAMPP path typed now. Refresh paints the
            // status before the call blocks the UI thread, and the string the call returns becomes
            // the status.
            Button bArr = Botao("Iniciar servidor local", 18, 556, 170); bArr.Click += (x, e) => { Cfg(); lEstado.Text = "A iniciar o servidor local…"; Refresh(); lEstado.Text = Servidor.Iniciar(c); };
            Controls.Add(bArr);
            // Saves without closing the form.
            Button bGuardar = Botao("Guardar", 300, 556, 110); bGuardar.Click += (x, e) => { Cfg(); c.Gravar(); lEstado.Text = "Configurações guardadas."; };
            Controls.Add(bGuardar);
            Button bAbrir = Botao("Guardar e abrir", 420, 556, 122, true);
            // Closing the form ends Application.Run in Main, so the launcher exits after opening
            // the system.
            bAbrir.Click += (x, e) => { Cfg(); c.Gravar(); Programa.AbrirSistema(c, this); Close(); };
            Controls.Add(bAbrir);
            // Pressing Enter triggers "Guardar e abrir".
            AcceptButton = bAbrir;

            // Called last so every control already exists before the database fields are filled.
            LerBd();
        }

        // Mostra como os outros computadores/tablets/telemóveis acedem
        void MostrarEnderecos()
        {
            // The three messages cover: server elsewhere, shared (list every local address), or
            // only this machine, showing the value returned by Rede.Listen.
            string ouvir = Rede.Listen(c);
            List<string> ips = Rede.Enderecos();
            string porta = c.PortaWeb == 80 ? "" : ":" + c.PortaWeb;
            if (!c.Local) lEnderecos.Text = "O servidor (Apache e base de dados) não está neste computador.";
            else if (Rede.Partilhado(c)) lEnderecos.Text = "Nos outros computadores use: " + (ips.Count > 0 ? string.Join("   ", ips.ConvertAll(ip => ip + porta).ToArray()) : "(sem rede)") + "\nou abra no navegador http://" + (ips.Count > 0 ? ips[0] : "IP") + porta + "/index.php";
            else lEnderecos.Text = "Agora só este computador usa o sistema (" + ouvir + ").";
        }

        void AplicarRede()
        {
            Cfg();
            lEstado.ForeColor = Color.FromArgb(67, 89, 113);
            // Workstation path: derive the server's host:port, point the URL at it and save.
            if (rbPosto.Checked)
            {
                string srv = tServRede.Text.Trim().Replace("http://", "").Replace("https://", "").TrimEnd('/');
                if (srv.Contains("/")) srv = srv.Substring(0, srv.IndexOf('/'));
                if (srv == "") { lEstado.Text = "Indique o endereço do servidor (ex.: 192.168.1.8:8080) ou use \"Procurar na rede\"."; return; }
                c.Papel = "posto"; c.ServidorRede = srv;
                // The controls are updated as well. Otherwise a later Cfg, for example from
                // "Guardar e abrir", would read the old URL and checkbox back into Config.
                c.Url = "http://" + srv + "/index.php"; c.IniciarServidor = false;
                tUrl.Text = c.Url; chkServ.Checked = false;
                // Saved immediately, so "Guardar" is not needed afterwards.
                c.Gravar();
                lEstado.Text = "Este computador é um posto de trabalho do servidor " + srv + ". Carregue em \"Guardar e abrir\".";
            }
            else
            {
                // The role and any URL change are saved by Gravar below even when the c.Local check
                // then stops here.
                c.Papel = "servidor";
                // Se falar com o sistema por IP (usado por um posto), passa a ser o próprio computador
                if (c.Url.Contains("://") && !c.UrlLocal)
                {
                    c.Url = "http://localhost" + (c.PortaWeb == 80 ? "" : ":" + c.PortaWeb) + "/index.php";
                    tUrl.Text = c.Url;
                }
                c.Gravar();
                if (!c.Local) { lEstado.Text = "O servidor não está neste computador: escolha \"Posto de trabalho\"."; return; }
                // Refresh shows the message before DefinirPartilha blocks the UI thread. Its
                // returned text replaces the message, and the address list is then redrawn.
                lEstado.Text = "A aplicar a partilha e a reiniciar o servidor web…"; Refresh();
                lEstado.Text = Rede.DefinirPartilha(c, chkPartilhar.Checked);
                MostrarEnderecos();
            }
        }

        /// <summary>
        /// Copies only the system-tab fields. Database fields go to BaseDados instead, and network
        /// fields are stored only by AplicarRede. An empty URL becomes the localhost default.
        /// </summary>
        void Cfg()
        {
            c.Url = tUrl.Text.Trim() == "" ? "http://localhost/index.php" : tUrl.Text.Trim();
            c.Navegador = cNav.SelectedIndex == 1 ? "edge" : (cNav.SelectedIndex == 2 ? "chrome" : "auto");
            c.Xampp = tXampp.Text.Trim();
            c.IniciarServidor = chkServ.Checked;
        }

        void LerBd()
        {
            Cfg();
            if (!c.Local)
            {
                // When the system isn't local, every control in the database box is disabled,
                // buttons included; only the info label is re-enabled.
                foreach (Control ct in gBd.Controls) ct.Enabled = false;
                lBdInfo.Enabled = true;
                lBdInfo.Text = "O sistema não está neste computador (não encontrei o php.exe e o Sylavel nesta pasta do XAMPP). A base de dados configura-se no servidor.";
                return;
            }
            // Re-enabled in case an earlier call disabled them and the XAMPP path now points to a
            // local system.
            foreach (Control ct in gBd.Controls) ct.Enabled = true;
            Dictionary<string, object> r;
            try
            {
                // Fields are copied only when "ok" is true; otherwise they keep their current
                // values without any message. A missing key or a value of the wrong type throws
                // and ends in the catch below.
                r = BaseDados.Chamar(c, "ler", null);
                if (r.ContainsKey("ok") && (bool)r["ok"])
                {
                    tHost.Text = Convert.ToString(r["servidor"]);
                    tPorta.Text = Convert.ToString(r["porta"]);
                    tNome.Text = Convert.ToString(r["nome"]);
                    tUser.Text = Convert.ToString(r["utilizador"]);
                    // The stored password is never shown; the field is always cleared.
                    tSenha.Text = "";
                    lBdInfo.Text = ((bool)r["tem_senha"] ? "Há uma senha gravada: deixe vazio para a manter. " : "Sem senha gravada. ") + "Ficheiro: " + Convert.ToString(r["ficheiro"]);
                }
            }
            catch (Exception e) { lBdInfo.Text = "Não foi possível ler a configuração: " + e.Message; }
        }

        /// <summary>
        /// Shared by "Testar ligação" and "Gravar base de dados". The action name goes to
        /// BaseDados.Chamar unchanged.
        /// </summary>
        void Bd(string acao)
        {
            Cfg();
            if (!c.Local) return;                                    // a base de dados não é deste computador
            // Saving asks for confirmation, and any answer but Yes cancels before anything is
            // sent.
            if (acao == "gravar" && MessageBox.Show(this, "Gravar esta ligação à base de dados?\n\nO sistema passa a usar a base de dados \"" + tNome.Text + "\" em " + tHost.Text + ":" + tPorta.Text + ".", "LanviZo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var campos = new Dictionary<string, object>();
            campos["servidor"] = tHost.Text.Trim(); campos["nome"] = tNome.Text.Trim(); campos["utilizador"] = tUser.Text.Trim(); campos["senha"] = tSenha.Text;
            // A port that isn't an integer, such as "" or "abc", becomes 3306. The password is
            // sent untrimmed, while the other fields are trimmed.
            int p; campos["porta"] = int.TryParse(tPorta.Text.Trim(), out p) ? p : 3306;
            lEstado.ForeColor = Color.FromArgb(67, 89, 113);
            lEstado.Text = acao == "gravar" ? "A testar e a gravar…" : "A testar a ligação…"; Refresh();
            if ((campos["servidor"].ToString() == "localhost" || campos["servidor"].ToString() == "127.0.0.1") && !Servidor.PortaAberta((int)campos["porta"]))
            {
                lEstado.ForeColor = Color.FromArgb(217, 119, 6);
                lEstado.Text = "O MySQL deste computador não está a correr na porta " + campos["porta"] + ". Carregue em \"Iniciar servidor local\" e tente de novo.";
                return;
            }
            Dictionary<string, object> r = BaseDados.Chamar(c, acao, campos);
            // A reply without "ok" counts as a failure, shown in red. A missing "mensagem" leaves
            // the status empty.
            bool ok = r.ContainsKey("ok") && (bool)r["ok"];
            lEstado.ForeColor = ok ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
            lEstado.Text = Convert.ToString(r.ContainsKey("mensagem") ? r["mensagem"] : "");
            // After a successful save the stored settings are reread, so the fields, info text and
            // cleared password match what was written.
            if (ok && acao == "gravar") LerBd();
        }

        static GroupBox Grupo(string titulo, int y, int altura)
        {
            // Every box shares x=18 and width 524; only y and height vary.
            return new GroupBox() { Text = titulo, Location = new Point(18, y), Size = new Size(524, altura), Font = new Font("Segoe UI Semibold", 9.5f) };
        }

        static Label Rotulo(GroupBox g, string texto, int y)
        {
            // y+3 lines the label text up with a text box placed at y.
            Label l = new Label() { Text = texto, AutoSize = true, Location = new Point(14, y + 3), Font = new Font("Segoe UI", 9.5f) };
            g.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Also adds the group to the form the first time it is used, which is why the tab loop
        /// must detach gSis and gBd.
        /// </summary>
        void Campo(GroupBox g, string rotulo, TextBox t, int y, string valor)
        {
            Rotulo(g, rotulo, y);
            t.Location = new Point(166, y); t.Width = 328; t.Text = valor; t.Font = new Font("Segoe UI", 9.5f);
            g.Controls.Add(t);
            if (g.Parent == null) Controls.Add(g);
        }

        static Button Botao(string texto, int x, int y, int largura, bool principal = false)
        {
            // All buttons are 32 pixels high and flat. Primary buttons use the accent colour with
            // white text.
            Button b = new Button() { Text = texto, Location = new Point(x, y), Size = new Size(largura, 32), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f) };
            if (principal) { b.BackColor = Azul; b.ForeColor = Color.White; b.FlatAppearance.BorderColor = Azul; }
            else { b.BackColor = Color.White; b.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 212); }
            return b;
        }
    }
}
