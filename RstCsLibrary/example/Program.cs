// Plays the R.NET side (R.NET is not served by the NuGet registry here): hands text and data to Start, prints the reply.
using System;
using System.Text;
using RstCsLibrary;

namespace RstCsLibraryExample
{
    public class Program
    {
        /// <summary>
        /// args[0] is the text and args[1] the data sent to RstCsLibraryClass.Start.
        /// </summary>
        public static void Main(string[] args)
        {
            RstCsLibraryClass library = new RstCsLibraryClass();
            library.ReplyDataEvent += (Reply, Data) =>
            {
                Console.WriteLine("Reply: " + Reply);
                Console.WriteLine("Data: " + Encoding.UTF8.GetString(Data) + " (" + Data.Length + " bytes)");
            };
            library.Start(args[0], Encoding.UTF8.GetBytes(args[1]));
        }
    }
}
