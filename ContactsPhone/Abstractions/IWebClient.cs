/*
 * Declares a downloader that saves a URL to a file, reports progress as a percentage with a
 * message, and signals completion through OnFinished, passing any error.
 */
using System;

namespace ContactsPhone.Abstractions
{
	public delegate void WebClientProgress(double percentage, string message);
	public delegate void WebClientFinished(Exception error);

	public interface IWebClient
	{
		event WebClientProgress OnProgress;
		event WebClientFinished OnFinished;
		bool IsBusy();
		void DownloadToFile(string url, string fileName);
	}
}
