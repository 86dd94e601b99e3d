/*
 * Streams a download into a file on a thread-pool task. OnProgress is raised after each chunk, and
 * OnFinished is raised once at the end with the exception, or null on success. busy is set before
 * the task starts and cleared just before OnFinished, so IsBusy is already false when the finished
 * handlers run. The events are raised on the download's thread, not on the caller's.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ContactsPhone.Abstractions;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContactsPhone.Services.WebClient))]
namespace ContactsPhone.Services
{
    /// <summary>
    /// Downloads a URL to a file in the background, reporting progress and the end.
    /// </summary>
    public class WebClient : IWebClient
    {
        public event WebClientProgress OnProgress;
        public event WebClientFinished OnFinished;

        private volatile bool busy;

        public bool IsBusy()
        {
            return busy;
        }

        public void DownloadToFile(string url, string fileName)
        {
            busy = true;
            // The task is not awaited. Download catches its own errors, so they reach the caller
            // only through OnFinished.
            Task.Run(() => Download(url, fileName));
        }

        private async Task Download(string url, string fileName)
        {
            Exception error = null;
            try
            {
                // ResponseHeadersRead makes GetAsync return as soon as the headers arrive, so the
                // body is read as a stream and is not held in memory all at once.
                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(180) })
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A status that is not a success throws here, before File.Create, so in that
                    // case no file is made and OnFinished receives the exception.
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(fileName))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read);
                            received += read;
                            // Without a Content-Length header, total is null and the percentage
                            // stays 0. With 1,000,000 bytes in total, the first 81920-byte chunk
                            // gives 8.192 percent and the text "80 kB" (81920 / 1024, integer
                            // division).
                            var percentage = total > 0 ? 100.0 * received / total.Value : 0;
                            OnProgress?.Invoke(percentage, $"{received / 1024} kB");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            busy = false;
            OnFinished?.Invoke(error);
        }
    }
}
