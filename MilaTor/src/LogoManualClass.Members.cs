namespace MilaTor
{
    public partial class LogoManualClass
    {
        /// <summary>
        /// "error" after a failed Logomanualfisgerial call.
        /// </summary>
        public string ErrorString { get; set; }

        /// <summary>
        /// The reason of the last error, GZip-compressed UTF-8 text (see CompressModule).
        /// </summary>
        public byte[] ReceivedData { get; set; }

        /// <summary>
        /// Holds no resource of its own: the SqlConnection is local to Logomanualfisgerial.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
