namespace RstCsLibrary
{
    /// <summary>
    /// To test inter-language IO with R.NET, this C# class is used. This is the 'object'. See https://rdotnet.github.io/ for further explanation.
    /// </summary>
    public class RstCsLibraryClass
    {
        /// <summary>
        /// Delegate to facilitate callback.
        /// </summary>
        /// <param name="Reply">Text reply going to R. Output will be sent to R's console.</param>
        /// <param name="Data">Data going to R. Output can be assigned to an R vector.</param>
        public delegate void ReplyData(string Reply, byte[] Data);

        /// <summary>
        /// Delegate event that can be assigned to an R function using RDotNet.
        /// </summary>
        public event ReplyData ReplyDataEvent;

        /// <summary>
        /// For convenience, a simple entry/exit function. This should be usable from any backend programming language that can be utilized with RDotNet (e.g. FORTRAN, VB, C++, etc.)
        /// </summary>
        /// <param name="argument1">string sent from R should be >= 0</param>
        /// <param name="Data">Vector/text sent from R should be >= 0</param>
        public void Start(string argument1, byte[] Data)
        {
            ReplyDataEvent?.Invoke(argument1, Data);
        }
    }
}
