/*
 * Runs a hidden tray application that prepares HTTPS hosting and then starts a Servidor. On load
 * it checks that two certificates are in the local machine's personal store and imports a .p12
 * file if either is missing. When settings allow, it rebinds the configured SSL port to a
 * certificate hash. It also stores a machine hash and machine JSON in the AppDomain. All
 * certificate and port work runs as shell commands chosen by OS version. MWS is set at the end of
 * Form1_Load; the 5-second timer shows its status in the tray menu, and the exit item unbinds the
 * port, stops it and ends the process.
 */
using IxdeRo.hardware;
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using IxdeRo.log;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace IxdeRo
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Passed to certutil's -p switch, and replaced by asterisks in the text that
        /// ExecutaComandoShell writes to the log.
        /// </summary>
        private const string SENHA_CERTIFICADO = "PFX_PASSWORD";

        /// <summary>
        /// Assigned only after every certificate and identification step in Form1_Load has
        /// succeeded; the timer and exit handlers call it.
        /// </summary>
        private Servidor MWS; //classe de processa Servidor do servico
        private readonly Logger log = new Logger();

        public Form1()
        {
            InitializeComponent();
        }

        private void tsmSair_Click(object sender, EventArgs e)
        {
            // The port binding is removed before the server is stopped, then Environment.Exit ends
            // the process directly rather than through a normal form close.
            if (MessageBox.Show("Deseja sair do sistema?", this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                /*
                 * Remocao da associacao do certificado com a porta
                 */
                if (ConfigurationManager.AppSettings["controle_certificado"].ToLower().Equals("true"))
                {
                    log.gravarLog("---------------------> Removendo associacao do certificado com a aplicacao!");
                    string hashCert = ConfigurationManager.AppSettings["hash_certificado"];
                    RemoveCertificadoDaPorta(hashCert);
                }
                try
                {
                    // A failure to stop is logged and does not prevent the exit.
                    MWS.PararServidor();
                }
                catch (Exception ex)
                {
                    log.gravarLog("---------------------> Erro ao parar o servico:" + ex.Message + " stacktrace:" + ex.StackTrace);
                }
                log.gravarLog("---------------------> Service Stopped at " + DateTime.Now.ToString());
                Environment.Exit(0);
            }
        }

        private void TsmVersao_Click(object sender, EventArgs e)
        {
            // Opens the local machine over HTTPS on the configured SSL port with the shell's
            // default handler.
            Process.Start("https://127.0.0.1:" + ConfigurationManager.AppSettings["porta_ssl_comunicacao"]);
        }
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                log.gravarLog("---------------------> Service Startin at " + DateTime.Now.ToString());

                log.gravarLog("---------------------> Verificando se o certificado já existe na Store.");
                // getCertificado returns an empty string when nothing matches and null when
                // reading the store throws; both cases lead to installation.
                string cert = getCertificado();

                if (cert == null || cert.Equals(""))
                {
                    log.gravarLog("---------------------> Certificado não localizado! Realizando a instalação do mesmo.");
                    // The same .p12 import serves both certificate checks; if the lookup after
                    // importing still finds nothing, the exception aborts startup.
                    InstalarCertificado();
                    log.gravarLog("---------------------> Verificando se o NOVO certificado foi instalado.");
                    cert = getCertificado();
                    if (cert == null || cert.Equals(""))
                    {
                        throw new Exception("Não foi possivel instalar o certificado.");
                    }
                }

                string certLocal = getCertificadoLocal();

                if (certLocal == null || certLocal.Equals(""))
                {
                    log.gravarLog("---------------------> Certificado local não localizado! Realizando a instalação do mesmo.");
                    InstalarCertificado();
                    log.gravarLog("---------------------> Verificando se o NOVO certificado local foi instalado.");
                    certLocal = getCertificadoLocal();
                    if (certLocal == null || certLocal.Equals(""))
                    {
                        throw new Exception("Não foi possivel instalar o certificado local.");
                    }
                }

                /*
                 * Associacao do certificado com a porta
                 */
                if (ConfigurationManager.AppSettings["controle_certificado"].ToLower().Equals("true"))
                {
                    // The binding is deleted before it is added with the configured hash, so each
                    // start replaces any binding already on the port instead of adding to it.
                    log.gravarLog("---------------------> Associando a aplicacao com o certificado!");
                
                    string hashCert = ConfigurationManager.AppSettings["hash_certificado"];    
                    log.gravarLog("Certificao:" + hashCert);

                    log.gravarLog("Removendo o certificado da aplicacao:" + hashCert);
                    //Caso tenha sido exportado sem a sua chave, é preciso apagar essa chave e deixar a aplicacao colocar no modelo correto de chave
                    RemoveCertificadoDaPorta(hashCert);
                    
                    log.gravarLog("Adicionando o certificado da aplicacao:" + hashCert);
                    //Associa o certificado do cliente com a aplicacao
                    AdicionaCertificadoNaPorta(hashCert);
                }
                log.gravarLog("Gerando o hash de identificacao");
                HardwareInformation hardware = new HardwareInformation();
                // Stored under the key "hash" so it can be read back into
                // maquina.hashIdentificacao and by other code in the same process.
                AppDomain.CurrentDomain.SetData("hash", hardware.Value());

                log.gravarLog("Coletando informacoes da maquina");
                Maquina maquina = hardware.getMaquina();
                log.gravarLog("Sistema operacional:" + Environment.OSVersion.ToString());

                maquina.hashIdentificacao = (string)AppDomain.CurrentDomain.GetData("hash");

                log.gravarLog("Carregando mac address");
                maquina.mac_address = maquina.getMacAddress();

                log.gravarLog("Carregando ip local");
                maquina.ip_host = maquina.getLocalIPAddress();

                log.gravarLog("Serializando os dados da maquina");
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string json = ser.Serialize(maquina);

                // The serialized machine data is published under "identificacao" before the server
                // is started, so it is present once the server runs.
                AppDomain.CurrentDomain.SetData("identificacao", json);

                log.gravarLog("---------------------> Generate hash -->" + AppDomain.CurrentDomain.GetData("hash"));
                log.gravarLog("---------------------> SO -->" + Environment.OSVersion.ToString());

                Versao vs = new Versao();
                tsmVersao.Text = "Versão: v" + vs.getVersao();

                // Inicia o servidor
                this.MWS = new Servidor();
                this.MWS.IniciarServidor();

                log.gravarLog("---------------------> Service Started at " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                log.gravarLog("---------------------> Erro ao iniciar o servico:" + ex.Message + " stacktrace:" + ex.StackTrace);
                // Rethrows after logging, so a startup failure leaves the Load handler as an
                // exception.
                throw ex;
            }
        }


        /// <summary>
        /// Scans LocalMachine\My and returns the thumbprint of the first certificate whose
        /// ToString() text contains the fixed string. The match is a substring search on that text,
        /// not a comparison of a single field.
        /// </summary>
        private string getCertificado()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                string result = "";
                X509Certificate2Collection certCollection = store.Certificates;

                foreach (X509Certificate2 cert in certCollection)
                {
                    if (cert.ToString().IndexOf("6F0473309CC7CA8576FFBD46DE20513428D4E03F") > -1)
                    {
                        result = cert.Thumbprint;
                        break;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                log.gravarLog("ERRO-->" + e.StackTrace.ToString());
                return null;
            }
            finally
            {
                // Runs on every path, including the null return from the catch.
                store.Close();
            }
        }

        /// <summary>
        /// Same scan as getCertificado, with a different fixed search string.
        /// </summary>
        private string getCertificadoLocal()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                string result = "";
                X509Certificate2Collection certCollection = store.Certificates;

                foreach (X509Certificate2 cert in certCollection)
                {
                    if (cert.ToString().IndexOf("D7190C59503BC758F43ACF81A6C0F55E01DB9CA5") > -1)
                    {
                        result = cert.Thumbprint;
                        break;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                log.gravarLog("ERRO-->" + e.StackTrace.ToString());
                return null;
            }
            finally
            {
                store.Close();
            }
        }

        /*
         * Remove o Certificado de SSL da Aplicacao
         * id_certificao = ID do certificado que serve para remover o certificado da porta da aplicacao
         */
        private Boolean RemoveCertificadoDaPorta(string id_certificao)
        {
            // Port and hash keep only letters and digits before they are put on the cmd line; for
            // example "44 3;x" becomes "443x".
            string porta = SomenteAlfanumerico(ConfigurationManager.AppSettings["porta_ssl_comunicacao"]);
            id_certificao = SomenteAlfanumerico(id_certificao);
            string comando = "";
            //No caso do windows 2003 a forma de associar o certificado com a aplicacao é diferente da 2008 para cima
            if (Environment.OSVersion.ToString().IndexOf("Microsoft Windows NT 5") == -1) //2008 POR DIANTE SO`
            {
                // Used when the version string lacks "Microsoft Windows NT 5". netsh removes the
                // binding by ip and port alone, while the httpcfg form also passes the hash.
                comando = "netsh http delete sslcert ipport=0.0.0.0:" + porta; //2008 POR DIANTE SO`
            }
            else//2003 SO`
            {
                comando = "httpcfg delete ssl /i 0.0.0.0:" + porta + " /h " + id_certificao;
            }
            ExecutaComandoShell(comando);
            return true;
        }

        /*
         * Adiciona o Certificado de SSL da Aplicacao
         * id_certificao = ID do certificado que serve para associar o certificado a porta da aplicacao
         */
        private Boolean AdicionaCertificadoNaPorta(string id_certificao)
        {
            string porta = SomenteAlfanumerico(ConfigurationManager.AppSettings["porta_ssl_comunicacao"]);
            id_certificao = SomenteAlfanumerico(id_certificao);

            Assembly curAssembly = Assembly.GetExecutingAssembly();
            // The assembly's GuidAttribute becomes the appid of the netsh binding; indexing
            // element 0 throws if the assembly carries none.
            GuidAttribute aGUIDAttr = (GuidAttribute)curAssembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];

            String guid = aGUIDAttr.Value; //GUID DA APLICACAO

            String comando = "";
            //No caso do windows 2003 a forma de associar o certificado com a aplicacao é diferente da 2008 para cima
            if (Environment.OSVersion.ToString().IndexOf("Microsoft Windows NT 5") == -1) //2008 POR DIANTE SO`
            {
                comando = "netsh http add sslcert ipport=0.0.0.0:" + porta + " certhash=" + id_certificao + " appid={" + guid + "}"; //2008 POR DIANTE SO`
            }
            else//2003 SO`
            {
                comando = "httpcfg set ssl /i 0.0.0.0:" + porta + " /h " + id_certificao;
            }
            ExecutaComandoShell(comando);
            return true;
        }

        /*
        * Instala o Certificado de SSL da Aplicacao na Store da maquina
        */
        private Boolean InstalarCertificado()
        {
            string currentPath = AppDomain.CurrentDomain.BaseDirectory;
            String comando = "";
            if (Environment.OSVersion.ToString().IndexOf("Microsoft Windows NT 5") == -1) //2008 POR DIANTE SO`
            {
                // The file path is quoted so a base directory containing spaces stays a single
                // argument.
                comando = "Certutil -p " + SENHA_CERTIFICADO + " -importpfx \"" + currentPath + "eldanex01.p12\"";
            }
            else//2003 SO`
            {
                comando = "Certutil -p " + SENHA_CERTIFICADO + " -importpfx \"" + currentPath + "eldanex01.p12\"";
            }
            ExecutaComandoShell(comando);
            return true;
        }

        /// <summary>
        /// Null is returned unchanged, and concatenating it yields an empty text.
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        /// </summary>
        private static string SomenteAlfanumerico(string valor)
        {
            if (valor == null)
            {
                return valor;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in valor)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private Boolean ExecutaComandoShell(string comando)
        {
            // Masking applies only to the logged text; the command that runs still carries the
            // real value.
            log.gravarLog("Comando Shell -->" + comando.Replace(SENHA_CERTIFICADO, "****"));

            // Runs through cmd /c, so the shell parses the whole string. Standard output is
            // redirected but never read.
            var processStartInfo = new ProcessStartInfo("cmd", "/c " + comando);
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            using (var process = new Process())
            {
                process.StartInfo = processStartInfo;
                process.Start();
                //Aguarda 10 segundos
                if (!process.WaitForExit(10000))
                {
                    // A process still running after 10000 ms is killed. Exit codes are not
                    // checked, so callers get true whatever the command did.
                    process.Kill();
                }
            }
            return true;
        }
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {
           
            // Fires every 5000 ms because the timer is enabled at creation; it reads the current
            // status from MWS.
            tsmStatus.Text = "Status: " + MWS.RetornaStatusThread();
        }
    }
}
