/*
 * Exercises the running site from outside. Each test seeds files under the site folder or rows
 * through site.Sql, sends HTTP requests, then checks statuses, bodies, headers, the log or the
 * database. All classes in the "site" collection share one running copy, so a test that changes
 * shared settings, as the DbConf.ini test does, restores them in a finally block. Attachment and
 * the fileId field tie a file on disk to its afs_file row for the handler tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace AFS.Tests
{
    /// <summary>
    /// The site's own jobs: the sync listing, the connection test page, the download handler, Global and Splash.
    /// </summary>
    [Collection("site")]
    public class SiteTests
    {
        private readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
        }

        private void Write(string relative, string text)
        {
            // Paths are written with '/' and split into parts so that InSite joins them with the
            // platform's separator.
            string path = site.InSite(relative.Split('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void SyncListingAnswersSiteFilesLessOmittedAndIgnoredFolders()
        {
            Write("Sync/listed.txt", "a");
            Write("ServiceDesk/Incidents/7/case.doc", "b");
            Write("temp/ignored.txt", "c");
            Write("Images/logo.txt", "d");
            Write("MySoftware/page.cs", "e");
            // An entry as the settings window writes it for <AFSPath>\temp.
            Write("bin/SyncService.conf", "[SYNC]\nignoreDir=\\temp;\n");

            // Both spellings of the page name must give the same listing.
            foreach (string page in new[] { "_as.aspx", "_AS.aspx" })
            {
                // The listing is one string of paths, each ended by '|', so the last split element
                // is empty; the next assertion checks this.
                string[] listed = site.Post(page, "LIST", "True", "TYPE", "-1").Split('|');
                Assert.Equal("", listed.Last());
                Assert.Contains("Sync/listed.txt", listed);
                Assert.Contains("ServiceDesk/Incidents/7/case.doc", listed);
                Assert.Contains("Handlers/AFSHandler.ashx", listed);
                Assert.DoesNotContain(listed, f => f.StartsWith("temp/") || f.StartsWith("Images/") || f.StartsWith("bin/")
                    || f.StartsWith("logs/") || f.EndsWith(".cs") || f.EndsWith(".aspx") || f.EndsWith(".config"));
            }
            // Without TYPE the page lists nothing.
            Assert.Equal("", site.Post("_as.aspx", "LIST", "True"));
        }

        private string Command(string name)
        {
            // Only the body's first line is kept, so the assertions compare against the bare
            // answer.
            return site.Send(HttpMethod.Get, "Testing.aspx?" + name + "=1").Content.ReadAsStringAsync().Result.Split('\n')[0];
        }

        [Fact]
        public void TestingPageAnswersTheDatabaseSettingsAndConnection()
        {
            Assert.Equal("True", Command("CONNECTED"));
            Assert.Equal("127.0.0.1", Command("GETSERVER"));
            Assert.Equal("afs", Command("GETDB"));
            Assert.Equal("PostgreSQL", Command("GETENGINE"));
            Assert.Equal("True", Command("SAVELOGS"));

            // The buttons show the same answers in a message box: posted as a browser does, with the page's hidden fields.
            string form = site.Send(HttpMethod.Get, "Testing.aspx").Content.ReadAsStringAsync().Result;
            List<string> hidden = new List<string>();
            // Each match adds a name, then its value, so hidden holds the alternating pairs that
            // Post expects.
            foreach (Match field in Regex.Matches(form, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                hidden.AddRange(new[] { field.Groups[1].Value, field.Groups[2].Value });
            // The button's field name and value are appended so the post reads as a click on that
            // button.
            string answer = site.Post("Testing.aspx", hidden.Concat(new[] { "Button3", "Database" }).ToArray());
            Assert.Contains("alert('afs')", answer);
            answer = site.Post("Testing.aspx", hidden.Concat(new[] { "Button1", "Connected" }).ToArray());
            Assert.Contains("alert('True')", answer);

            // Wrong settings: no connection.
            string conf = site.InSite("bin", "DbConf.ini");
            string right = File.ReadAllText(conf);
            try
            {
                File.WriteAllText(conf, right.Replace("Password=afs", "Password=wrong"));
                Assert.Equal("False", Command("CONNECTED"));
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave the shared site
                // with a wrong password for later tests.
                File.WriteAllText(conf, right);
            }
        }

        private HttpResponseMessage Download(string query)
        {
            return site.Send(HttpMethod.Get, "Handlers/AFSHandler.ashx?" + query);
        }

        /// <summary>
        /// Id of the afs_file row inserted by the last Attachment call; the dataExternal checks
        /// compare against it.
        /// </summary>
        private int fileId;

        /// <summary>
        /// A ServiceDesk attachment (item type 1: Incidents) stored under its guid, with its database row.
        /// </summary>
        private string Attachment(string content, bool onDisk = true)
        {
            string guid = Guid.NewGuid().ToString();
            // A random item id in 1000..999999 keeps each attachment's folder apart from the
            // others in the shared site.
            int itemId = new Random().Next(1000, 1000000);
            if (onDisk)
                Write("ServiceDesk/Incidents/" + itemId + "/" + guid, content);
            // The row is inserted even when onDisk is false, which gives a database entry whose
            // file is missing. RETURNING id hands back the new row's id.
            fileId = Convert.ToInt32(site.Sql("INSERT INTO afs_file (guid, name, item_id, item_type) VALUES (@p0, 'report.txt', @p1, 1) RETURNING id", guid, itemId));
            return guid;
        }

        [Fact]
        public void HandlerServesAttachmentsByTokenEmailLinkOrExternalId()
        {
            string guid = Attachment("attached");
            HttpResponseMessage response = Download("guid=" + guid + "&token=USDK");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("attachment; filename=\"report.txt\"", string.Join("", response.Content.Headers.GetValues("content-disposition")));
            Assert.Equal("attached", response.Content.ReadAsStringAsync().Result);

            site.Sql("INSERT INTO afs_token (token, expiration) VALUES (@p0, now() + interval '1 day')", "tok-" + guid);
            Assert.Equal(HttpStatusCode.OK, Download("guid=" + guid + "&token=tok-" + guid).StatusCode);
            // A token that is neither USDK nor a row in afs_token gets a 500 response.
            Assert.Equal(HttpStatusCode.InternalServerError, Download("guid=" + guid + "&token=unknown").StatusCode);

            Assert.Equal(HttpStatusCode.OK, Download("guid=" + guid + "&dataExternal=" + fileId).StatusCode);
            // dataExternal must match the row's own id; the next id, one higher, is refused with
            // 400.
            Assert.Equal(HttpStatusCode.BadRequest, Download("guid=" + guid + "&dataExternal=" + (fileId + 1)).StatusCode);

            // A file kept by its full path.
            site.Sql("UPDATE afs_file SET full_path = 1, name = @p1 WHERE guid = @p0", guid, site.InSite("ServiceDesk", "Incidents", "full.txt"));
            Write("ServiceDesk/Incidents/full.txt", "full");
            Assert.Equal("full", Download("guid=" + guid + "&token=USDK").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void HandlerCountsEmailViewsAndServesPrivateLinksOnce()
        {
            // ON CONFLICT DO NOTHING lets the test run again on a database that already holds
            // projects 901 and 902.
            site.Sql("INSERT INTO project (id, email_is_private) VALUES (901, true), (902, false) ON CONFLICT (id) DO NOTHING");
            string privateFile = Attachment("private");
            Assert.Equal(HttpStatusCode.OK, Download("guid=" + privateFile + "&type=901").StatusCode);
            // Project 901 has private email links, so a second download of the same file is
            // refused.
            Assert.Equal(HttpStatusCode.BadRequest, Download("guid=" + privateFile + "&type=901").StatusCode);

            string publicFile = Attachment("public");
            Assert.Equal(HttpStatusCode.OK, Download("guid=" + publicFile + "&type=902").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Download("guid=" + publicFile + "&type=902").StatusCode);
            // Project 902 is public: both downloads succeed, and each adds one to views.
            Assert.Equal(2, Convert.ToInt32(site.Sql("SELECT views FROM afs_file WHERE guid = @p0", publicFile)));
        }

        [Fact]
        public void HandlerRefusesMissingParametersAndMissingFiles()
        {
            string guid = Attachment("gone", false);
            // The row exists but no file was written, so the handler answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Download("guid=" + guid + "&token=ASDK").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Download("type=902").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Download("token=USDK").StatusCode);
            // A guid alone, without token, type or dataExternal, is refused.
            Assert.Equal(HttpStatusCode.BadRequest, Download("guid=" + Attachment("x")).StatusCode);
        }

        [Fact]
        public void GlobalCleansOldDeliveriesLogsErrorsAndHidesServer()
        {
            // The fixture aged both OldUpload and Images by two days, yet only OldUpload is
            // expected to be gone and Images to remain.
            Assert.False(Directory.Exists(site.InSite("Files_Delivery", "OldUpload")));
            Assert.True(Directory.Exists(site.InSite("Files_Delivery", "NewUpload")));
            Assert.True(Directory.Exists(site.InSite("Files_Delivery", "Images")));

            HttpResponseMessage response = site.Send(HttpMethod.Get, "missing.aspx");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // The 404 is also written to today's log, together with the missing page's path.
            Assert.Contains("AFS0000000000000000 | The file '/afs/missing.aspx' does not exist.", site.Log());
            Assert.All(response.Headers.GetValues("Server"), value => Assert.StartsWith("nginx", value));
        }

        [Fact]
        public void SplashLoadsWithItsClass()
        {
            string page = site.Send(HttpMethod.Get, "Testing.aspx").Content.ReadAsStringAsync().Result;
            // Testing.aspx serves here only as a page that carries the splash element.
            Assert.Contains("<div id=\"AFSSplash\">AFS</div>", page);
        }
    }
}
