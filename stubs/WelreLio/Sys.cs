// Stand-in for the maker's system library (WelreLio.Sys), which can't be had: web requests through
// HttpWebRequest and HttpClient, and zip extraction through System.IO.Compression.
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace WelreLio.Sys
{
	public static class WebUtilities
	{
		private static readonly HttpClient client = new HttpClient();

		/// <summary>
		/// Asks for the headers of the URL on the calling thread; null when the request fails.
		/// </summary>
		public static HttpWebResponse DownloadUrlResponse(string url)
		{
			try
			{
#pragma warning disable SYSLIB0014
				var request = (HttpWebRequest)WebRequest.Create(url);
#pragma warning restore SYSLIB0014
				request.Method = "HEAD";
				return (HttpWebResponse)request.GetResponse();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The decoded, trimmed title of the page at the URL, or null when it has none.
		/// </summary>
		public static string DownloadUrlTitle(string url)
		{
			string html = client.GetStringAsync(url).GetAwaiter().GetResult();
			var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : null;
		}

		/// <summary>
		/// The video id of a youtu.be/ID, watch?v=ID or embed/ID address, else null; host is the address's host.
		/// </summary>
		public static string GetVideoId(string url, out string host)
		{
			host = null;
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
			{
				return null;
			}
			host = uri.Host;
			string path = uri.AbsolutePath.Trim('/');
			if (host == "youtu.be" && path.Length > 0)
			{
				return path;
			}
			string v = HttpUtility.ParseQueryString(uri.Query)["v"];
			if (!String.IsNullOrEmpty(v))
			{
				return v;
			}
			if (path.StartsWith("embed/"))
			{
				return path.Substring("embed/".Length);
			}
			return null;
		}
	}

	public static class FileUtility
	{
		public static void Unzip(string zipFilePath, string destinationFolder, bool overwriteFiles)
		{
			ZipFile.ExtractToDirectory(zipFilePath, destinationFolder, overwriteFiles);
		}
	}
}
