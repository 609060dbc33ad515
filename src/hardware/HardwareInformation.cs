using System;
using System.Security.Cryptography;
using System.Text;

namespace IxdeRo.hardware
{
    public class HardwareInformation
    {
        // Hash de identificacao da maquina: MD5 do nome, do numero de processadores e do mac address
        public string Value()
        {
            string dados = Environment.MachineName + Environment.ProcessorCount + new Maquina().getMacAddress();
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(dados));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public Maquina getMaquina()
        {
            return new Maquina();
        }
    }
}
