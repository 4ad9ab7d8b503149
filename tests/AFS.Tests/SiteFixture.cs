/*
 * Gives the xUnit tests one running copy of the AFS site. The constructor copies the built site to
 * a temp folder named after a per-process port, seeds Files_Delivery folders and starts the site
 * with run-site.sh; Dispose stops it on that same port. Tests reach the site through Url, Send,
 * Post and Upload over one HttpClient, and read its side effects through InSite, Log and Sql.
 * SiteCollection makes xUnit build one fixture for every class in the "site" collection, so those
 * classes share the running site and its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using RenlazaClassLibrary.Encryption;
using Tests;
using Xunit;

namespace AFS.Tests
{
    /// <summary>
    /// A copy of the built site, started with AFS/run-site.sh on its own port for the tests.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// The port lies in 18000..18999: a process with id 12345 gets 18345, so runs in different
        /// processes rarely share a port or a folder.
        /// </summary>
        public readonly int Port = 18000 + Process.GetCurrentProcess().Id % 1000;
        public readonly string SiteDir;
        public readonly HttpClient Http = new HttpClient();

        public SiteFixture()
        {
            SiteDir = Path.Combine(Path.GetTempPath(), "afs-test-site-" + Port);
            Shared.Copy(Path.Combine(Shared.Root, "AFS", "site"), SiteDir);
            // Files_Delivery folders left by earlier uploads: Global removes those older than a day at start.
            foreach (string old in new[] { "OldUpload", "Images" })
                Directory.SetLastWriteTime(Directory.CreateDirectory(Path.Combine(SiteDir, "Files_Delivery", old)).FullName, DateTime.Now.AddDays(-2));
            // These folders must exist before the start on the next line, because the cleanup they
            // exercise runs when the site starts.
            Directory.CreateDirectory(Path.Combine(SiteDir, "Files_Delivery", "NewUpload"));
            Shared.RunSite("start " + SiteDir + " " + Port);
        }

        public string Url(string page)
        {
            return "http://127.0.0.1:" + Port + "/afs/" + page;
        }

        public string InSite(params string[] parts)
        {
            return Path.Combine(SiteDir, Path.Combine(parts));
        }

        public HttpResponseMessage Send(HttpMethod method, string page, HttpContent content = null)
        {
            // Blocks on the task and returns the response whatever its status, so callers check
            // StatusCode themselves.
            return Http.SendAsync(new HttpRequestMessage(method, Url(page)) { Content = content }).Result;
        }

        public string Post(string page, params string[] pairs)
        {
            return Send(HttpMethod.Post, page, Form(pairs)).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A multipart post as the suite's clients send it: the fields, and the file as FileName.
        /// </summary>
        public string Upload(string page, string fileName, byte[] data, params string[] pairs)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            // pairs alternates field name and value; an odd count makes pairs[i + 1] go out of
            // range.
            for (int i = 0; i < pairs.Length; i += 2)
                content.Add(new StringContent(pairs[i + 1]), pairs[i]);
            content.Add(new ByteArrayContent(data), "FileName", fileName);
            return Send(HttpMethod.Post, page, content).Content.ReadAsStringAsync().Result;
        }

        public static FormUrlEncodedContent Form(params string[] pairs)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            return new FormUrlEncodedContent(fields);
        }

        /// <summary>
        /// The security string a module sends: its application id encrypted.
        /// </summary>
        public static string Sst(string applicationId)
        {
            return new Crypto(new Crypto.SymmProvEnum()).Encrypting(applicationId);
        }

        public string Log()
        {
            // The file is AFS_ followed by today's date as year, month and day digits; the method
            // returns an empty string when the site has logged nothing today.
            string file = InSite("logs", "AFS_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public object Sql(string sql, params object[] values)
        {
            return Shared.Sql(InSite("bin"), sql, values);
        }

        public void Dispose()
        {
            Shared.RunSite("stop " + Port);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
