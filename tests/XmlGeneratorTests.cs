/*
 * Builds a small tree in a fresh temp folder for each test and runs XmlGenerator over it. The
 * expected XML has a root element whose url is the folder name, then folder and file elements with
 * the name in value and a '/'-joined path in url. Each file also carries a checksum: the Base64
 * MD5 of its bytes. The tests cover nesting, prefixes, the light form without checksums, name
 * filters with progress events, and a folder that does not exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CydaFen;
using Xunit;

public class XmlGeneratorTests
{
    // app/readme.txt, app/bin/lib.dll, app/bin/debug.log, app/Logs/today.txt
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "app");

    public XmlGeneratorTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        Directory.CreateDirectory(Path.Combine(folder, "Logs"));
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "read me");
        File.WriteAllText(Path.Combine(folder, "bin", "lib.dll"), "library");
        File.WriteAllText(Path.Combine(folder, "bin", "debug.log"), "log");
        File.WriteAllText(Path.Combine(folder, "Logs", "today.txt"), "today");
    }

    private static XmlDocument Generate(Action<XmlGenerator, XmlDocument> generate)
    {
        var xmlDoc = new XmlDocument();
        generate(new XmlGenerator(), xmlDoc);
        return xmlDoc;
    }

    [Fact]
    public void NestedFolderGivesFileAndFolderNodesWithChecksums()
    {
        XmlDocument xmlDoc = Generate((g, d) => g.GenerateXml(folder, d));

        Assert.Equal("app", xmlDoc.SelectSingleNode("/root/@url").Value);
        Assert.Equal("app/bin", xmlDoc.SelectSingleNode("/root/folder[@value='bin']/@url").Value);
        var lib = (XmlElement)xmlDoc.SelectSingleNode("/root/folder[@value='bin']/file[@value='lib.dll']");
        Assert.Equal("app/bin/lib.dll", lib.GetAttribute("url"));
        // File.WriteAllText writes UTF-8 without a byte order mark, so these bytes are exactly the
        // file's contents.
        string md5 = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("library")));
        Assert.Equal(md5, lib.GetAttribute("checksum"));
        // All four files are listed, however deep they sit.
        Assert.Equal(4, xmlDoc.SelectNodes("//file").Count);
    }

    [Fact]
    public void PrefixReplacesFolderNameAndLightFormLeavesChecksumsEmpty()
    {
        XmlDocument prefixed = Generate((g, d) => g.GenerateXml(folder, d, "v2"));
        Assert.All(prefixed.SelectNodes("//@url").Cast<XmlNode>(), url => Assert.StartsWith("v2", url.Value));
        // The prefix stands in for the folder name: Logs/today.txt gives "v2/Logs/today.txt".
        Assert.Equal("v2/Logs/today.txt", prefixed.SelectSingleNode("//file[@value='today.txt']/@url").Value);

        XmlDocument light = Generate((g, d) => g.GenerateXmlLight(folder, d));
        // All four files are still listed, each with an empty checksum attribute.
        Assert.Equal(4, light.SelectNodes("//file[@checksum='']").Count);
    }

    [Fact]
    public void SkipFragmentsMatchAnywhereIgnoringCaseAndProgressCountsListedFiles()
    {
        var generator = new XmlGenerator();
        // Matches debug.log regardless of case.
        generator.AddExceptionFile("LOG");
        // Matches the Logs folder by a fragment in the middle of its name, so today.txt inside it
        // is left out as well.
        generator.AddExceptionDirectory("og");
        var events = new System.Collections.Generic.List<UpdateProgressEventArgs>();
        generator.XmlGenerationProgress += (sender, e) => events.Add(e);
        var xmlDoc = new XmlDocument();

        generator.GenerateXml(folder, xmlDoc);

        Assert.Equal(new[] { "lib.dll", "readme.txt" }, xmlDoc.SelectNodes("//file/@value").Cast<XmlNode>().Select(n => n.Value).OrderBy(v => v));
        Assert.Null(xmlDoc.SelectSingleNode("//folder[@value='Logs']"));
        // One event per listed file, numbered 1 and 2, while fileCount stays 4, the count of all
        // files on disk.
        Assert.Equal(new[] { 1, 2 }, events.Select(e => e.fileIndex));
        Assert.All(events, e => Assert.Equal(4, e.fileCount));
        Assert.False(string.IsNullOrEmpty(events[0].message));
    }

    [Fact]
    public void MissingFolderIsCreatedAndYieldsAnEmptyRoot()
    {
        string missing = Path.Combine(folder, "missing");

        XmlDocument xmlDoc = Generate((g, d) => g.GenerateXml(missing, d));

        // The generator creates the missing folder and returns just a root, with url "missing" and
        // no children.
        Assert.True(Directory.Exists(missing));
        Assert.Equal("missing", xmlDoc.DocumentElement.GetAttribute("url"));
        Assert.False(xmlDoc.DocumentElement.HasChildNodes);
    }
}
