/*
 * Serves this machine's identification as JSON over HTTPS. IniciarServidor opens an HttpListener
 * on the port named by the "porta_ssl_comunicacao" setting and starts Atender on a background
 * thread. Atender blocks in GetContext and answers every request with the string stored under
 * "identificacao" in AppDomain data. PararServidor stops the listener to end that loop, then joins
 * the thread; it and RetornaStatusThread both need IniciarServidor to have run first.
 */
using System;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading;
using IxdeRo.log;

namespace IxdeRo
{
    // Servidor HTTPS que responde a identificacao da maquina
    public class Servidor
    {
        private readonly Logger log = new Logger();
        private HttpListener listener;
        private Thread thread;

        public void IniciarServidor()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("https://+:" + ConfigurationManager.AppSettings["porta_ssl_comunicacao"] + "/");
            listener.Start();
            thread = new Thread(Atender);
            thread.IsBackground = true;
            thread.Start();
        }

        public void PararServidor()
        {
            listener.Stop();
            thread.Join();
        }

        public string RetornaStatusThread()
        {
            return thread.IsAlive ? "Ativo" : "Parado";
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] resposta = Encoding.UTF8.GetBytes((string)AppDomain.CurrentDomain.GetData("identificacao"));
                    context.Response.ContentType = "application/json";
                    context.Response.ContentEncoding = Encoding.UTF8;
                    // The length is set before writing so the body goes out with a fixed size, and
                    // closing the stream completes the response.
                    context.Response.ContentLength64 = resposta.Length;
                    context.Response.OutputStream.Write(resposta, 0, resposta.Length);
                    context.Response.OutputStream.Close();
                }
                catch (Exception ex)
                {
                    // Depois de PararServidor o GetContext falha e a thread termina sem erro
                    if (listener.IsListening)
                    {
                        log.gravarLog("---------------------> Erro ao atender requisicao:" + ex.Message);
                    }
                }
            }
        }
    }
}
