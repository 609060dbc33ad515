using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using IxdeRo.hardware;
using Xunit;

namespace IxdeRo.Tests
{
    // Os testes dividem a porta 8443, o log.txt e a store da maquina, por isso ficam numa so classe.
    public class ServicoTests
    {
        /// <summary>
        /// Both serials are matched as substrings of X509Certificate2.ToString(), which includes
        /// the serial number.
        /// </summary>
        private const string SERIAL_ASSINATURA = "6F0473309CC7CA8576FFBD46DE20513428D4E03F";
        private const string SERIAL_SERVIDOR = "D7190C59503BC758F43ACF81A6C0F55E01DB9CA5";
        private static readonly string pasta = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string arquivoLog = Path.Combine(pasta, "log.txt");
        /// <summary>
        /// Mono's HttpListener reads a port's certificate and key from files named after the port
        /// in this folder, as in 8443.cer and 8443.pvk.
        /// </summary>
        private static readonly string pastaAssociacao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        /// <summary>
        /// xUnit builds a new instance for each test, so this import runs again before every test.
        /// </summary>
        public ServicoTests()
        {
            // This process-wide callback returns true, so Buscar's HTTPS calls accept whatever
            // certificate the listener presents.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            // Em processo o Form1 nao acha o .p12 (sem a barra no fim da pasta): os certificados entram antes.
            var certutil = new ProcessStartInfo("Certutil", "-p PFX_PASSWORD -importpfx \"" + Path.Combine(pasta, "eldanex01.p12") + "\"");
            certutil.UseShellExecute = false;
            // Waiting makes the import finish before the test body runs; the exit code is not
            // checked.
            Process.Start(certutil).WaitForExit();
        }

        [Fact]
        public void Inicio_InstalaCertificadosAssociaPortaEResponde()
        {
            // The condition turns true on the first successful response, and WebExceptions raised
            // while the program is still starting are swallowed by Esperar.
            string texto = ExecutarPrograma(() => Buscar() != null, "o servidor nao respondeu");
            Assert.Contains(Certificados(), c => c.Contains(SERIAL_ASSINATURA));
            Assert.Contains(Certificados(), c => c.Contains(SERIAL_SERVIDOR));
            // The logged Certutil command must show the password masked as ****, and the next
            // assertion checks that the real text never reaches the log.
            Assert.Contains("Comando Shell -->Certutil -p **** -importpfx", texto);
            Assert.DoesNotContain("PFX_PASSWORD", texto);
            // The match stops at the opening brace, so any appid value passes.
            Assert.Contains("Comando Shell -->netsh http add sslcert ipport=0.0.0.0:8443 certhash=BB2EF6E689B22E251C8B4A017AA65B5A57D0AAB5 appid={", texto);
        }

        [Fact]
        public void Inicio_SemArquivoDoCertificado_RegistraErro()
        {
            string p12 = Path.Combine(pasta, "eldanex01.p12");
            // The file is renamed rather than deleted so that the finally block can restore it for
            // the other tests.
            File.Move(p12, p12 + ".fora");
            try
            {
                // Because the log was deleted first, only an error line written by this run can
                // satisfy the condition.
                string texto = ExecutarPrograma(() => File.Exists(arquivoLog) && File.ReadAllText(arquivoLog).Contains("Erro ao iniciar o servico:"), "nenhum erro no log");
                Assert.Contains("Erro ao iniciar o servico:Não foi possivel instalar o certificado.", texto);
            }
            finally
            {
                File.Move(p12 + ".fora", p12);
            }
        }

        [Fact]
        public void Servidor_RespondeIdentificacaoDaMaquina()
        {
            ComServidor(form =>
            {
                // The JSON keys match Maquina's field names, and the expected values are computed
                // again in the test process on the same machine.
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Buscar());
                Maquina maquina = new Maquina();
                Assert.Equal(new HardwareInformation().Value(), json["hashIdentificacao"]);
                Assert.Equal(maquina.getMacAddress(), json["mac_address"]);
                Assert.Equal(maquina.getLocalIPAddress(), json["ip_host"]);
            });
        }

        [Fact]
        public void Menu_MostraStatusAtivoEVersao()
        {
            ComServidor(form =>
            {
                Stopwatch relogio = Stopwatch.StartNew();
                // Pumps the message loop for 5.5 seconds so the form has time to update its menu
                // text before it is read.
                while (relogio.ElapsedMilliseconds < 5500)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal("Status: Ativo", Campo<ToolStripMenuItem>(form, "tsmStatus").Text);
                Assert.Equal("Versão: v" + typeof(Form1).Assembly.GetName().Version, Campo<ToolStripMenuItem>(form, "tsmVersao").Text);
            });
        }

        [Fact]
        public void Sair_RespondidoNao_MantemServidorEAssociacao()
        {
            ComServidor(form =>
            {
                // This timer runs on the test thread's message loop, so it can still tick while
                // the confirmation dialog is open. Each tick sets No on any other open form, which
                // closes it. The timer keeps ticking every 500 ms until such a form appears.
                var resposta = new System.Windows.Forms.Timer { Interval = 500 };
                resposta.Tick += delegate
                {
                    foreach (Form aberto in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                    {
                        resposta.Stop();
                        aberto.DialogResult = DialogResult.No;
                    }
                };
                resposta.Start();
                Campo<ToolStripMenuItem>(form, "tsmSair").PerformClick();
                // After a No answer, the server must still respond and the port's certificate
                // files must still exist.
                Assert.NotNull(Buscar());
                Assert.True(File.Exists(Path.Combine(pastaAssociacao, "8443.cer")));
                Assert.True(File.Exists(Path.Combine(pastaAssociacao, "8443.pvk")));
            });
        }

        [Fact]
        public void PararServidor_EncerraThreadEFechaPorta()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                // The server was started by the form's Load, which Show triggers.
                Servidor servidor = Campo<Servidor>(form, "MWS");
                servidor.PararServidor();
                Assert.Equal("Parado", servidor.RetornaStatusThread());
                // After the stop nothing listens on 8443, so the request fails with a
                // WebException.
                Assert.Throws<WebException>(() => Buscar());
            }
        }

        // Abre o Form1 no processo do teste (Form1_Load inicia o servidor) e para o servidor no fim
        private static void ComServidor(Action<Form1> teste)
        {
            // The finally block stops the server even when an assertion fails, which frees port
            // 8443 for the next test.
            using (Form1 form = new Form1())
            {
                form.Show();
                try
                {
                    teste(form);
                }
                finally
                {
                    Campo<Servidor>(form, "MWS").PararServidor();
                }
            }
        }

        private static T Campo<T>(Form1 form, string nome)
        {
            // If no field has this name, GetField returns null and the call throws
            // NullReferenceException.
            return (T)typeof(Form1).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Inicia o programa de verdade (mono IxdeRo.exe) com a store sem os certificados, espera a condicao,
        // encerra o programa e devolve o log.
        private static string ExecutarPrograma(Func<bool> condicao, string falha)
        {
            // With the certificates removed, the program has to install them itself, and with the
            // log deleted, the returned text comes only from this run.
            RemoverCertificados();
            File.Delete(arquivoLog);
            var mono = new ProcessStartInfo("mono", "\"" + Path.Combine(pasta, "IxdeRo.exe") + "\"");
            mono.UseShellExecute = false;
            using (Process programa = Process.Start(mono))
            {
                try
                {
                    Assert.True(Esperar(condicao), falha);
                }
                finally
                {
                    // Kill is called only if the program is still running, whether the condition
                    // passed or failed.
                    if (!programa.HasExited)
                    {
                        programa.Kill();
                    }
                }
            }
            // If the program never wrote a log, this throws FileNotFoundException.
            return File.ReadAllText(arquivoLog);
        }

        private static bool Esperar(Func<bool> condicao)
        {
            Stopwatch relogio = Stopwatch.StartNew();
            // Polls every 500 ms, about 60 attempts within 30 seconds. A WebException counts as
            // not ready yet, and any other exception ends the wait.
            while (relogio.Elapsed < TimeSpan.FromSeconds(30))
            {
                try
                {
                    if (condicao())
                    {
                        return true;
                    }
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            return false;
        }

        private static string Buscar()
        {
            var pedido = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:8443/");
            // With KeepAlive off, each call opens a new connection, so no pooled connection can
            // hide a stopped server. The 5-second timeout bounds each attempt.
            pedido.KeepAlive = false;
            pedido.Timeout = 5000;
            using (WebResponse resposta = pedido.GetResponse())
            using (var leitor = new StreamReader(resposta.GetResponseStream()))
            {
                return leitor.ReadToEnd();
            }
        }

        private static List<string> Certificados()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The store is closed before returning, so callers receive only a snapshot of the
            // certificate texts.
            List<string> textos = store.Certificates.Cast<X509Certificate2>().Select(c => c.ToString()).ToList();
            store.Close();
            return textos;
        }

        private static void RemoverCertificados()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in store.Certificates.Cast<X509Certificate2>().ToList())
            {
                // A certificate is removed if its text holds either serial.
                if (cert.ToString().Contains(SERIAL_ASSINATURA) || cert.ToString().Contains(SERIAL_SERVIDOR))
                {
                    store.Remove(cert);
                }
            }
            store.Close();
            // Confirms that the server certificate is gone before the program starts.
            Assert.DoesNotContain(Certificados(), c => c.Contains(SERIAL_SERVIDOR));
        }
    }
}
