/*
 * Drives the site's module pages with form posts and uploads through the shared SiteFixture, then
 * checks each answer, the files under the site folder and the lines added to the site log. Upload,
 * Read, Write and Exists are helpers that build field lists and paths under the site folder. Split
 * and Joined cover split files: Split gives two parts and a .tpl, and Joined polls until the
 * splitter, which runs apart from the request, has written the joined file. Per-page tests follow
 * one order: upload, list, then copy, move, join or delete. The two theories run the connection
 * test upload and the refusals once for each row of Pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace AFS.Tests
{
    /// <summary>
    /// The module pages' jobs: upload, list, join, transfer, copy and delete, through the running site.
    /// </summary>
    [Collection("site")]
    public class PageTests
    {
        private readonly SiteFixture site;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own six-digit number,
        /// which goes into its file and folder names; in most cases this keeps them apart from
        /// other tests' and earlier runs' files in the shared site.
        /// </summary>
        private readonly string id = new Random().Next(100000, 999999).ToString();

        public PageTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Uppercase hex, two digits a byte ("X2"), so 32 characters; for example a first hash byte
        /// of 0x0A starts the string with "0A".
        /// </summary>
        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, so Md5("6") is the X code for a six-byte installer and
        /// Md5("setup.exe") is the hash of a file name, not of its content.
        /// </summary>
        private static string Md5(string text)
        {
            return Md5(Encoding.UTF8.GetBytes(text));
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// pairs alternate field name and value; the content goes as UTF-8 bytes, so its length in
        /// the X codes is a byte count.
        /// </summary>
        private string Upload(string page, string name, string content, params string[] pairs)
        {
            // "#" stands for the MD5 of the content, as the clients send it in HASH.
            pairs = pairs.Select(p => p == "#" ? Md5(Bytes(content)) : p).ToArray();
            return site.Upload(page, name, Bytes(content), pairs);
        }

        private bool Exists(params string[] parts)
        {
            return File.Exists(site.InSite(parts));
        }

        private string Read(params string[] parts)
        {
            return File.ReadAllText(site.InSite(parts));
        }

        /// <summary>
        /// The parent folder is made first, because WriteAllText fails when a folder on the path
        /// does not exist.
        /// </summary>
        private void Write(string content, params string[] parts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(site.InSite(parts)));
            File.WriteAllText(site.InSite(parts), content);
        }

        /// <summary>
        /// Searches the whole site tree, so an empty result means no page kept a file of that name
        /// in any module folder.
        /// </summary>
        private string[] FilesNamed(string name)
        {
            return Directory.GetFiles(site.SiteDir, name, SearchOption.AllDirectories);
        }

        /// <summary>
        /// The splitter runs apart from the request: waits for the whole file it writes (the parts of Split).
        /// </summary>
        private string Joined(params string[] parts)
        {
            // Polls at most 300 times with 100 ms sleeps, about 30 seconds. A file still being
            // written fails the comparison and keeps the loop going. After the limit, Read returns
            // whatever is there, or throws if the file is missing, so the caller's assertion
            // reports what went wrong.
            for (int i = 0; i < 300 && !(Exists(parts) && Read(parts) == "first part|second part"); i++)
                Thread.Sleep(100);
            return Read(parts);
        }

        /// <summary>
        /// A split file: its two parts and the .tpl listing them, one name a line.
        /// </summary>
        private string[][] Split(string name)
        {
            // The two contents joined in order give "first part|second part", the text Joined
            // waits for; the .tpl names the parts relative to its folder, with CRLF line ends.
            return new[]
            {
                new[] { name + ".001", "first part|" },
                new[] { name + ".002", "second part" },
                new[] { name + ".tpl", name + ".001\r\n" + name + ".002\r\n" }
            };
        }

        [Fact]
        public void FilesDeliveryStoresPartsAndInstallersListsAndJoins()
        {
            // With id 123456 the name is fd123456.exe and the folder is fd123456: the parts and
            // the .tpl go into Files_Delivery/fd123456, while the whole installer below goes into
            // Files_Delivery itself.
            string page = "Files_Delivery/AFS.aspx", name = "fd" + id + ".exe", folder = "fd" + id;
            foreach (string[] part in Split(name))
            {
                Assert.StartsWith("True\n", Upload(page, part[0], part[1], "SST", SiteFixture.Sst("8"), "HASH", "#"));
                Assert.Equal(part[1], Read("Files_Delivery", folder, part[0]));
            }
            // An installer comes with the X code of its length; its HASH is not compared.
            Assert.StartsWith("True\n", Upload(page, name, "MZ1234", "X", Md5("6"), "HASH", "-"));
            Assert.Equal("MZ1234", Read("Files_Delivery", name));

            // A part whose HASH is not its MD5 is answered with the size-mismatch message rather
            // than True.
            Assert.StartsWith("El tamaño de los archivos no coincide!!!!", Upload(page, name + ".003", "third", "SST", SiteFixture.Sst("8"), "HASH", Md5("other")));
            // "wrong" is five bytes but X claims four. The answer gives the real size, but must
            // not contain Md5("5"), which would be a valid X code for that content, and no file is
            // kept.
            string refused = Upload(page, "x" + name, "wrong", "X", Md5("4"), "HASH", "#");
            Assert.StartsWith("No subio!!! Tamanio : 5", refused);
            Assert.DoesNotContain(Md5("5"), refused);
            Assert.False(Exists("Files_Delivery", "x" + name));

            // The "|" after each name makes matches exact: "fd123456.exe|" cannot match inside
            // "fd123456.exe.tpl|". Parts stay out of the listing, while the installer and the .tpl
            // are both in it.
            string listed = site.Post(page, "LIST", "1");
            Assert.Contains(name + "|", listed);
            Assert.Contains(name + ".tpl|", listed);
            Assert.DoesNotContain(name + ".001|", listed);
            // EXT filters the listing by extension, so the .tpl drops out and the .exe stays.
            listed = site.Post(page, "LIST", "1", "EXT", "exe");
            Assert.Contains(name + "|", listed);
            Assert.DoesNotContain(name + ".tpl|", listed);

            // A join needs the module's security string.
            site.Post(page, "JOIN", "1", "TPL", name + ".tpl");
            // The refused join leaves its mark only in the log, because the test asserts nothing
            // on the page's answer.
            Assert.Contains("FILES DELIVERY | INVALID JOIN FROM", site.Log());
            site.Post(page, "JOIN", "1", "TPL", name + ".tpl", "SST", SiteFixture.Sst("8"));
            Assert.Equal("first part|second part", Joined("Files_Delivery", folder, name));
            Assert.Contains("FILES DELIVERY | COMMAND : JOIN", site.Log());
        }

        [Fact]
        public void FilesDeliveryStoresClientLogsAndDeletesThemAndFolders()
        {
            // Client logs go under Files_Delivery/ASDLogs/<PATH>, and a PATH with a slash makes
            // nested folders. This branch answers in uppercase TRUE and FALSE, unlike the "True"
            // of installer uploads.
            string page = "Files_Delivery/AFS.aspx", pc = "pc" + id;
            Assert.StartsWith("TRUE\n", Upload(page, "app.log", "log lines", "UPLOAD", "TRUE", "PATH", pc + "/day", "SST", SiteFixture.Sst("8"), "HASH", "#"));
            Assert.Equal("log lines", Read("Files_Delivery", "ASDLogs", pc, "day", "app.log"));
            // A wrong HASH: FALSE, and the file is removed.
            Assert.StartsWith("FALSE\n", Upload(page, "bad.log", "log lines", "UPLOAD", "TRUE", "PATH", pc, "SST", SiteFixture.Sst("8"), "HASH", Md5("x")));
            Assert.False(Exists("Files_Delivery", "ASDLogs", pc, "bad.log"));

            // A delete needs the module's security string.
            site.Post(page, "DEL", "TRUE", "PATH", pc);
            // Without SST the folder must still be there after the DEL post.
            Assert.True(Directory.Exists(site.InSite("Files_Delivery", "ASDLogs", pc)));
            Assert.StartsWith("TRUE\n", site.Post(page, "DEL", "TRUE", "PATH", pc, "SST", SiteFixture.Sst("8")));
            Assert.False(Directory.Exists(site.InSite("Files_Delivery", "ASDLogs", pc)));

            // FILE&DIR&HASH deletes the folder DIR when HASH is the MD5 of FILE.
            string folder = "del" + id;
            Write("x", "Files_Delivery", folder, "setup.exe");
            // The HASH is of another name, so nothing is deleted. The successful call below hashes
            // the file name "setup.exe", not the file's one-byte content.
            site.Post(page, "FILE", "setup.exe", "DIR", folder, "HASH", Md5("other.exe"));
            Assert.True(Exists("Files_Delivery", folder, "setup.exe"));
            Assert.StartsWith("TRUE\n", site.Post(page, "FILE", "setup.exe", "DIR", folder, "HASH", Md5("setup.exe")));
            Assert.False(Directory.Exists(site.InSite("Files_Delivery", folder)));
        }

        [Fact]
        public void CountableSupportStoresForBothApplicationsListsAndDeletes()
        {
            string page = "Countable_Support/AFS.aspx", report = "report" + id + ".txt", data = "data" + id + ".csv";
            // The same page takes uploads with the security strings of codes 6 and 7, and stores
            // both in the module's root folder.
            Assert.StartsWith("True\n", Upload(page, report, "r", "SST", SiteFixture.Sst("6")));
            Assert.StartsWith("True\n", Upload(page, data, "d", "SST", SiteFixture.Sst("7")));
            Assert.Equal("d", Read("Countable_Support", data));

            string listed = site.Post(page, "LIST", "1");
            Assert.Contains(report + "|", listed);
            Assert.Contains(data + "|", listed);
            listed = site.Post(page, "LIST", "1", "EXT", "csv");
            Assert.Contains(data + "|", listed);
            // The whole report name is checked, not "name|", so it must be absent from the csv
            // listing in any form.
            Assert.DoesNotContain(report, listed);

            // The delete without SST gives no answer to check; only the file still being there
            // shows it was refused.
            site.Post(page, "DEL", "1", "FILE", report);
            Assert.True(Exists("Countable_Support", report));
            Assert.StartsWith("TRUE\n", site.Post(page, "DEL", "1", "FILE", report, "SST", SiteFixture.Sst("7")));
            Assert.False(Exists("Countable_Support", report));
            Assert.Contains("COUNTABLE SUPPORT | DELETE FILE : " + report + " - SUCCESSFUL", site.Log());
        }

        [Fact]
        public void MySoftwareStoresPartsListsJoinsAndDeletesTheFolder()
        {
            // The same flow as Files Delivery on another page: parts under MySoftware/ms<id>, the
            // installer at the root.
            string page = "MySoftware/AS.aspx", name = "ms" + id + ".exe", folder = "ms" + id;
            foreach (string[] part in Split(name))
            {
                Assert.StartsWith("True\n", Upload(page, part[0], part[1], "SST", SiteFixture.Sst("8"), "HASH", "#"));
                Assert.Equal(part[1], Read("MySoftware", folder, part[0]));
            }
            Assert.StartsWith("True\n", Upload(page, name, "MZ", "X", Md5("2"), "HASH", "-"));
            // A refused installer upload must not disclose Md5("5"), the code that would have made
            // this five-byte upload valid.
            Assert.DoesNotContain(Md5("5"), Upload(page, "x" + name, "wrong", "X", Md5("4"), "HASH", "-"));
            Assert.StartsWith("True\n", Upload(page, "notes" + id + ".txt", "notes", "SST", SiteFixture.Sst("8"), "HASH", "#"));

            string listed = site.Post(page, "LIST", "1");
            Assert.Contains(name + "|", listed);
            Assert.Contains(name + ".tpl|", listed);
            // The default listing leaves out the .txt; only EXT txt shows it.
            Assert.DoesNotContain("notes" + id, listed);
            Assert.Contains("notes" + id + ".txt|", site.Post(page, "LIST", "1", "EXT", "txt"));

            site.Post(page, "JOIN", "1", "TPL", name + ".tpl");
            Assert.Contains("MYSOFTWARE | INVALID JOIN FROM", site.Log());
            site.Post(page, "JOIN", "1", "TPL", name + ".tpl", "SST", SiteFixture.Sst("8"));
            Assert.Equal("first part|second part", Joined("MySoftware", folder, name));

            // Deleting the folder removes the parts and the joined file in it, but the installer
            // of the same name at the module root stays.
            site.Post(page, "FILE", name, "DIR", folder, "HASH", Md5(name));
            Assert.False(Directory.Exists(site.InSite("MySoftware", folder)));
            Assert.True(Exists("MySoftware", name));
        }

        [Fact]
        public void NetworkStoresListsCopiesMovesAndDeletesByConsecutive()
        {
            string page = "Network/AS.aspx", folder = "net" + id, sst = SiteFixture.Sst("8");
            // Both files go to Network/net<id>, with CONS 8 and the code-8 security string.
            Assert.StartsWith("True\n", Upload(page, "a.pcap", "a", "UPLOAD", "1", "FOLDER", folder, "CONS", "8", "SST", sst));
            Assert.StartsWith("True\n", Upload(page, "b.txt", "b", "UPLOAD", "1", "FOLDER", folder, "CONS", "8", "SST", sst));
            Assert.Equal("a", Read("Network", folder, "a.pcap"));
            // Takes the first answer line and cuts it at the first '<'. With the "*.pcap" filter,
            // the remaining text must be exactly "a.pcap|", so a.pcap comes first and nothing else
            // precedes the cut.
            Assert.Equal("a.pcap|", site.Post(page, "LIST", "1", "FOLDER", folder, "EXT", "*.pcap").Split('\n')[0].Split('<')[0]);

            // These fields are shared by the copy and the move, which differ only in the command
            // and the target folder: net<id>c for COPY and net<id>m for TRANSFER.
            string[] move = { "TYPESRC", folder, "CONSSRC", "1", "CONSTGT", "2", "CONS", "8", "SST", sst };
            Assert.StartsWith("True\n", site.Post(page, new[] { "COPY", "1", "TYPETGT", folder + "c" }.Concat(move).ToArray()));
            Assert.True(Exists("Network", folder + "c", "a.pcap") && Exists("Network", folder, "a.pcap"));
            // Only b.txt is checked after the move. The copy already left a.pcap in both net<id>
            // and net<id>c.
            Assert.StartsWith("True\n", site.Post(page, new[] { "TRANSFER", "1", "TYPETGT", folder + "m" }.Concat(move).ToArray()));
            Assert.True(Exists("Network", folder + "m", "b.txt"));
            Assert.False(Exists("Network", folder, "b.txt"));

            Assert.StartsWith("True\n", site.Post(page, "DEL", "1", "FOLDER", folder + "m", "FILE", "b.txt", "CONS", "8", "SST", sst));
            Assert.False(Exists("Network", folder + "m", "b.txt"));

            // A PHOTO upload also goes into the FOLDER it names, here net<id>p.
            Assert.StartsWith("True\n", Upload(page, "me.jpg", "p", "PHOTO", "1", "UPLOAD", "1", "FOLDER", folder + "p", "CONS", "8", "SST", sst));
            Assert.True(Exists("Network", folder + "p", "me.jpg"));
            Assert.Contains("NETWORK MONITOR | COMMAND : COPY FILE", site.Log());
        }

        [Fact]
        public void PatchManagementStoresListsAndJoinsInTheIdFolder()
        {
            // The code-14 security string and ID choose the folder pManagement/kb<id>; these
            // uploads send no HASH.
            string page = "pManagement/AS.aspx", folder = "kb" + id, name = "patch.msi";
            foreach (string[] part in Split(name))
                Assert.StartsWith("True\n", Upload(page, part[0], part[1], "SST", SiteFixture.Sst("14"), "ID", folder));
            Assert.Equal("second part", Read("pManagement", folder, name + ".002"));

            string listed = site.Post(page, "LIST", "1", "ID", folder);
            Assert.Contains(name + ".001|", listed);
            Assert.Contains(name + ".tpl|", listed);

            // Unlike Files Delivery and MySoftware, this join sends no SST and is still expected
            // to write the joined file.
            site.Post(page, "JOIN", "1", "TPL", name + ".tpl", "ID", folder);
            Assert.Equal("first part|second part", Joined("pManagement", folder, name));
        }

        [Fact]
        public void ServiceDeskStoresByItemTypeListsCopiesMovesDeletesAndTakesPhotos()
        {
            string page = "ServiceDesk/AS.aspx", sst = SiteFixture.Sst("13");
            // FOLDER 1 with CONS id stores under ServiceDesk/Incidents/<id>, and LIST finds it by
            // TYPE 1 and CASE id.
            Assert.StartsWith("True\n", Upload(page, "a.doc", "a", "UPLOAD", "1", "FOLDER", "1", "CONS", id, "SST", sst));
            Assert.Equal("a", Read("ServiceDesk", "Incidents", id, "a.doc"));
            Assert.Contains("a.doc|", site.Post(page, "LIST", "1", "TYPE", "1", "CASE", id));

            // The target types used below map to folders: 2 is Problems and 3 is Changes.
            string[] from = { "TYPESRC", "1", "CONSSRC", id, "CONSTGT", id, "SST", sst };
            // Take(6) drops from's SST pair, and the code-99 string is sent in its place. The move
            // is refused, and the file stays in Incidents.
            site.Post(page, new[] { "TRANSFER", "1", "TYPETGT", "2" }.Concat(from.Take(6)).Concat(new[] { "SST", SiteFixture.Sst("99") }).ToArray());
            Assert.True(Exists("ServiceDesk", "Incidents", id, "a.doc"));
            Assert.StartsWith("True\n", site.Post(page, new[] { "COPY", "1", "TYPETGT", "2" }.Concat(from).ToArray()));
            Assert.True(Exists("ServiceDesk", "Problems", id, "a.doc") && Exists("ServiceDesk", "Incidents", id, "a.doc"));
            Assert.StartsWith("True\n", site.Post(page, new[] { "TRANSFER", "1", "TYPETGT", "3" }.Concat(from).ToArray()));
            Assert.True(Exists("ServiceDesk", "Changes", id, "a.doc"));
            Assert.False(Exists("ServiceDesk", "Incidents", id, "a.doc"));

            Assert.StartsWith("True\n", site.Post(page, "DEL", "1", "FOLDER", "3", "CONS", id, "FILE", "a.doc", "SST", sst));
            Assert.False(Exists("ServiceDesk", "Changes", id, "a.doc"));

            // A PHOTO upload with no FOLDER or CONS lands in ServiceDesk/Photos under its own
            // name.
            Assert.StartsWith("True\n", Upload(page, "p" + id + ".jpg", "p", "PHOTO", "1", "SST", sst));
            // Type 13: General.
            Assert.StartsWith("True\n", Upload(page, "g.doc", "g", "UPLOAD", "1", "FOLDER", "13", "CONS", id, "SST", sst));
            Assert.Contains("g.doc|", site.Post(page, "LIST", "1", "TYPE", "13", "CASE", id));
            Assert.Equal("p", Read("ServiceDesk", "Photos", "p" + id + ".jpg"));
        }

        /// <summary>
        /// Each page, its log name and the fields of an upload into its own folder (SST last).
        /// </summary>
        public static IEnumerable<object[]> Pages()
        {
            // SST is last in every row, because the refusal theory replaces the final value with a
            // wrong security string.
            yield return new object[] { "Files_Delivery/AFS.aspx", "FILES DELIVERY", new[] { "HASH", "#", "SST", SiteFixture.Sst("8") } };
            yield return new object[] { "Countable_Support/AFS.aspx", "COUNTABLE SUPPORT", new[] { "SST", SiteFixture.Sst("7") } };
            yield return new object[] { "MySoftware/AS.aspx", "MYSOFTWARE", new[] { "HASH", "#", "SST", SiteFixture.Sst("8") } };
            yield return new object[] { "Network/AS.aspx", "NETWORK MONITOR", new[] { "UPLOAD", "1", "FOLDER", "", "CONS", "3", "SST", SiteFixture.Sst("3") } };
            yield return new object[] { "pManagement/AS.aspx", "PATCH MANAGEMENT", new[] { "ID", "t", "SST", SiteFixture.Sst("14") } };
            yield return new object[] { "ServiceDesk/AS.aspx", "SERVICE DESK", new[] { "UPLOAD", "1", "FOLDER", "99", "CONS", "", "SST", SiteFixture.Sst("13") } };
        }

        [Theory]
        [MemberData(nameof(Pages))]
        public void ConnectionTestUploadAnswersTrueAndLeavesNoFile(string page, string action, string[] fields)
        {
            // An upload named UPLOADFILE.AFSTEST is answered True, but no file of that name is
            // left anywhere in the site. It is still logged as an upload command.
            Assert.StartsWith("True\n", Upload(page, "UPLOADFILE.AFSTEST", "test", fields));
            Assert.Empty(FilesNamed("UPLOADFILE.AFSTEST"));
            Assert.Contains(action + " | COMMAND : UPLOAD FILE", site.Log());
        }

        private int Count(string text, string part)
        {
            // Counts non-overlapping occurrences from the length lost by removing them. For
            // example, "ab ab" with part "ab" loses four characters, and 4 / 2 = 2. An empty part
            // would divide by zero.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        [Theory]
        [MemberData(nameof(Pages))]
        public void UploadWithoutValidSecurityOrWithDeniedExtensionWritesNothing(string page, string action, string[] fields)
        {
            string command = action + " | COMMAND : UPLOAD FILE", name = "refused" + id + ".txt";
            int before = Count(site.Log(), command);
            // ToArray copies the row, so the change to the last element does not alter the array
            // that Pages gave to the other theory.
            string[] wrong = fields.ToArray();
            wrong[wrong.Length - 1] = SiteFixture.Sst("99");
            Upload(page, name, "r", wrong);
            Assert.Empty(FilesNamed(name));
            // A refused upload still adds exactly one upload command line to the log, and no file.
            Assert.Equal(before + 1, Count(site.Log(), command));

            // The name ends in .aspx behind another extension, so only the last extension makes it
            // denied.
            string denied = "denied" + id + ".x.aspx";
            Assert.DoesNotContain("True", Upload(page, denied, "<%@ Page %>", fields));
            Assert.Empty(FilesNamed(denied));
            Assert.Contains(site.Log().Split('\n'), line => line.Contains(action + " | FILE EXTENSION DENIED : ") && line.Contains(denied + " - "));
            Assert.Contains(denied + " - 127.0.0.1", site.Log());
        }
    }
}
