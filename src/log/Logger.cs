using System;
using System.IO;

namespace IxdeRo.log
{
    public class Logger
    {
        // The form and the server thread each hold their own Logger, so one lock guards the file.
        private static readonly object trava = new object();

        public void gravarLog(string mensagem)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), DateTime.Now.ToString() + " " + mensagem + Environment.NewLine);
            }
        }
    }
}
