using System.Runtime.InteropServices;

[assembly: Guid("32e53358-2fec-4cf9-ace7-78986c096546")]
