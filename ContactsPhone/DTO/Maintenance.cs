namespace ContactsPhone.DTO
{
    /// <summary>
    /// Maintenance information from the server at network setup page
    /// </summary>
    public class Maintenance
    {
        /// <summary>
        /// the latest version of android available to update
        /// </summary>
        public string LatestVersionAndroid { get; set; }
        /// <summary>
        /// the latest version of ios available to update
        /// </summary>
        public string LatestVersionIOS { get; set; }
        /// <summary>
        /// the url where to download the android apk file
        /// </summary>
        public string DownloadUrlAndroid { get; set; }
        /// <summary>
        /// the url where to download the ios ipa file
        /// </summary>
        public string DownloadUrlIOS { get; set; }
    }
}
