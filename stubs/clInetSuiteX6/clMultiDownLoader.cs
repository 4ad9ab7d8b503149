// Stand-in for clInetSuiteX6 (a third-party download component): its multi downloader over real HTTP,
// called members only (RootMirror's).
namespace clInetSuiteX6
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public enum EclAuthenticationType
    {
        CL_AUTH_BASIC
    }

    public class clHttpProxySettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public EclAuthenticationType AuthenticationType { get; set; }
    }

    public interface IclResourceInfo
    {
        DateTime Date { get; }
    }

    public interface IclInternetItem
    {
        string url { get; set; }
        string LocalFile { get; set; }
        bool UseHttpRequest { get; set; }
    }

    public class clDownLoadList
    {
        private readonly clMultiDownLoaderClass owner;

        internal clDownLoadList(clMultiDownLoaderClass owner)
        {
            this.owner = owner;
        }

        public IclInternetItem Add()
        {
            return new InternetItem(owner);
        }
    }

    internal class InternetItem : IclInternetItem
    {
        private readonly clMultiDownLoaderClass owner;
        private string localFile;

        internal InternetItem(clMultiDownLoaderClass owner)
        {
            this.owner = owner;
        }

        public string url { get; set; }
        public bool UseHttpRequest { get; set; }

        /// <summary>
        /// Until the item is downloaded: the url's file name in the downloader's LocalFolder.
        /// </summary>
        public string LocalFile
        {
            get { return localFile ?? owner.LocalFileFor(url); }
            set { localFile = value; }
        }
    }

    internal class ResourceInfo : IclResourceInfo
    {
        public DateTime Date { get; set; }
    }

    public class clMultiDownLoaderClass
    {
        public clMultiDownLoaderClass()
        {
            HttpProxySettings = new clHttpProxySettings();
            DownLoadList = new clDownLoadList(this);
            TryCount = 1;
        }

        public clHttpProxySettings HttpProxySettings { get; private set; }
        public clDownLoadList DownLoadList { get; private set; }
        public int TryCount { get; set; }
        public string LocalFolder { get; set; }

        /// <summary>
        /// The remote file's date (Last-Modified of a HEAD request); null when it can't be had.
        /// </summary>
        public IclResourceInfo GetResourceInfo(IclInternetItem item, bool async)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)Request(item.url, "HEAD").GetResponse())
                    return new ResourceInfo { Date = response.LastModified };
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the item into LocalFolder (TryCount tries) and sets its LocalFile.
        /// </summary>
        public void Start(IclInternetItem item, bool async)
        {
            string file = LocalFileFor(item.url);
            Directory.CreateDirectory(LocalFolder);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (WebResponse response = Request(item.url, "GET").GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = File.Create(file))
                        input.CopyTo(output);
                    item.LocalFile = file;
                    return;
                }
                catch (WebException)
                {
                    if (attempt >= TryCount)
                        throw;
                }
            }
        }

        internal string LocalFileFor(string url)
        {
            return Path.Combine(LocalFolder, Path.GetFileName(new Uri(url).LocalPath));
        }

        private HttpWebRequest Request(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            clHttpProxySettings proxy = HttpProxySettings;
            if (!string.IsNullOrEmpty(proxy.Server))
            {
                // Basic authentication, sent with every request rather than after the proxy's challenge.
                request.Proxy = new AllThroughProxy(new Uri("http://" + proxy.Server + ":" + proxy.Port + "/"));
                request.Headers["Proxy-Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.UserName + ":" + proxy.Password));
            }
            return request;
        }

        /// <summary>
        /// Every request goes through the proxy, loopback ones too (WebProxy never proxies those).
        /// </summary>
        private class AllThroughProxy : IWebProxy
        {
            private readonly Uri address;

            public AllThroughProxy(Uri address)
            {
                this.address = address;
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                return address;
            }

            public bool IsBypassed(Uri host)
            {
                return false;
            }
        }
    }
}
