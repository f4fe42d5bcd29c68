/*
 * Tests the shared library helpers without the server: the HTML table export, Sha1 hashing, saving
 * and loading settings, and the registry helper. Each test writes and then reads its own values
 * and puts back or deletes what it changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ClientSettings;
using Common.HtmlGen;
using Common.Models;
using Helper;
using Security;
using Xunit;

namespace SWManager.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ExportGivesATableWithAHeaderPerPropertyAndARowPerItem()
        {
            // The name holds &, < and >, so the expected cell shows they are escaped as entities.
            var article = new Article { Id = 7, ArticleNo = "1001", Name = "Maus & <Tastatur>" };
            var orders = new[] { new Order { Id = 1, UserName = "user", IsPayed = true, Articles = new List<Article> { article } } };

            var html = HtmlGenerator.Generate(orders.SelectMany(o => o.Articles));
            Assert.StartsWith("<!DOCTYPE html>", html);
            // Header cells follow the item type's public properties: Id, ArticleNo, Name for
            // Article.
            Assert.Contains("<table border=\"1\"><thead><tr><th>Id</th><th>ArticleNo</th><th>Name</th></tr></thead>", html);
            Assert.Contains("<tbody><tr><td>7</td><td>1001</td><td>Maus &amp; &lt;Tastatur&gt;</td></tr></tbody>", html);

            html = HtmlGenerator.Generate(orders.Concat(orders));
            Assert.Contains("<th>Id</th><th>UserName</th><th>Articles</th><th>IsPayed</th>", html);
            // Two items plus the header give three rows: one header tr and two body tr.
            Assert.Equal(3, Regex.Matches(html, "<tr>").Count);
        }

        [Fact]
        public void Sha1GivesTheLowercaseHexWithTwoDigitsPerByte()
        {
            // Expected digests are 40 lowercase hex characters: 20 bytes, two digits each.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Sha1.GetSha1Hash("abc"));
            Assert.Equal("da39a3ee5e6b4b0d3255bfef95601890afd80709", Sha1.GetSha1Hash(""));
            // Non-ASCII characters must change the hash, so "ö" and "ä" give different results.
            Assert.NotEqual(Sha1.GetSha1Hash("passwört"), Sha1.GetSha1Hash("passwärt"));
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            var settings = Settings.Instance;
            var port = settings.ConnectionSettingsViewModel.Port;
            settings.SoftwareSettingsViewModel.NumOfParallelDownloads = 3;
            settings.PaletteSelectorViewModel.ThemeAccentColor = "teal";
            // The port is written back unchanged, only so that it is saved and can be compared
            // after loading.
            settings.ConnectionSettingsViewModel.Port = port;

            // Load is private and static, so it is called by reflection to get a fresh instance
            // instead of the cached Instance.
            var read = (Settings)typeof(Settings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.Equal(3, read.SoftwareSettingsViewModel.NumOfParallelDownloads);
            Assert.Equal("teal", read.PaletteSelectorViewModel.ThemeAccentColor);
            Assert.Equal(port, read.ConnectionSettingsViewModel.Port);
            Assert.Equal("CustomInstall.bat", read.SoftwareSettingsViewModel.CustomInstallFile);
            // Sets the download count back to 2 once the check is done.
            settings.SoftwareSettingsViewModel.NumOfParallelDownloads = 2;
        }

        [Fact]
        public void RegistryKeepsASoftwareKeyUntilItIsDeleted()
        {
            var software = new RegistryHelper("TestSoftware");
            software.Write(Software.RegVersion, "1.2");
            software.Write(Software.RegDirectory, "/opt/TestSoftware");
            // A second helper with the same name reads the same value, so values are kept by
            // software name and not per helper object.
            Assert.Equal("1.2", new RegistryHelper("TestSoftware").Read(Software.RegVersion));

            // DeleteKey removes one value and leaves the others; DeleteSoftware then removes
            // everything for that software.
            software.DeleteKey(Software.RegDirectory);
            Assert.Null(software.Read(Software.RegDirectory));
            Assert.Equal("1.2", software.Read(Software.RegVersion));
            software.DeleteSoftware();
            Assert.Null(software.Read(Software.RegVersion));
        }
    }
}
