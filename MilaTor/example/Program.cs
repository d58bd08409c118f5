// Calls Logomanualfisgerial the way its host does; run it against stubs/SqlServerStub as the README shows.
using System;
using System.IO;
using System.IO.Compression;
using MilaTor;

namespace MilaTorExample
{
    public class Program
    {
        /// <summary>
        /// args[0] is arg2 (ten fields joined by "&lt;#&gt;") and args[1] the transfer's ID.
        /// </summary>
        public static void Main(string[] args)
        {
            using (LogoManualClass logo = new LogoManualClass())
            {
                string result = logo.Logomanualfisgerial(args[0], args[1]);
                Console.WriteLine(result);
                if (result == "error")
                {
                    Console.WriteLine(logo.ErrorString);
                    Console.WriteLine(new StreamReader(new GZipStream(new MemoryStream(logo.ReceivedData), CompressionMode.Decompress)).ReadToEnd());
                }
            }
        }
    }
}
