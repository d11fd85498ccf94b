/*
 * Each test runs WebDeploymentCmd's entry point in-process against its own copy of
 * applicationHost.config. The copy sits under a scratch windir, and the environment variable
 * windir points at it. The arguments are the application name, folder, site name and a debug flag.
 * The tests then reload the config and the application's web.config by XPath and check what the
 * tool wrote. Together they cover the defaults, reinstalling over an existing application, and
 * input that must be rejected before anything is written.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using Xunit;

/// <summary>
/// Runs WebDeploymentCmd's entry point against a scratch copy of the IIS stand-in (stubs/iis).
/// </summary>
public class WebDeploymentCmdTests
{
    /// <summary>
    /// xunit creates a new instance per test, so every test gets a fresh GUID-named scratch folder.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string configPath;

    public WebDeploymentCmdTests()
    {
        string windir = Path.Combine(scratch, "windir");
        configPath = Path.Combine(windir, "system32", "inetsrv", "config", "applicationHost.config");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis", "system32", "inetsrv", "config", "applicationHost.config"), configPath);
        // Process-wide: the tool's reads and writes of applicationHost.config land on this copy.
        Environment.SetEnvironmentVariable("windir", windir);
    }

    private static void Run(params string[] args)
    {
        try
        {
            // Main takes a single string[] parameter, so the array is wrapped as the one element
            // of the argument list.
            typeof(WebDeployment.Deploy).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the tool's own exception with its stack, so Assert.Throws sees
            // ArgumentException or FormatException and not TargetInvocationException.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    private XmlNodeList Applications(string path)
    {
        var config = new XmlDocument();
        config.Load(configPath);
        // The path is spliced into the XPath, so it must contain no single quote.
        return config.SelectNodes("//site[@name='Default Web Site']/application[@path='" + path + "']");
    }

    private static string Debug(string folder)
    {
        var webConfig = new XmlDocument();
        webConfig.Load(Path.Combine(folder, "web.config"));
        // Throws if web.config has no compilation debug attribute.
        return webConfig.SelectSingleNode("configuration/system.web/compilation/@debug").Value;
    }

    [Fact]
    public void FourArgumentsAddTheApplicationWithDebugOn()
    {
        string folder = Path.Combine(scratch, "myapp");

        // Debug flag "1" should give debug="true" and an application at "/MyApp" pointing at the
        // folder as given.
        Run("MyApp", folder, "Default Web Site", "1");

        Assert.Equal(folder, Applications("/MyApp")[0].SelectSingleNode("virtualDirectory[@path='/']/@physicalPath").Value);
        Assert.Equal("true", Debug(folder));
    }

    [Fact]
    public void TwoArgumentsInstallUnderDefaultSiteAndAgainUpdatesTheSameApplication()
    {
        string first = Path.Combine(scratch, "first");
        string second = Path.Combine(scratch, "second");
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(second, "web.config"), "<configuration><appSettings /><system.web><compilation debug=\"true\" /></system.web></configuration>");

        // The test never creates "first", so the tool has to create the folder and a web.config
        // with debug off.
        Run("Shop", first);
        Assert.Equal("false", Debug(first));
        // Second install of the same name should update the existing /Shop application, not add
        // another.
        Run("Shop", second);

        XmlNodeList apps = Applications("/Shop");
        Assert.Equal(1, apps.Count);
        Assert.Equal(second, apps[0].SelectSingleNode("virtualDirectory/@physicalPath").Value);
        Assert.Equal("false", Debug(second));
        // appSettings survives, so the tool edits the existing web.config, setting debug to false,
        // rather than replacing it.
        Assert.Contains("<appSettings />", File.ReadAllText(Path.Combine(second, "web.config")));
    }

    [Fact]
    public void NoArgumentsInstallTheCurrentFolder()
    {
        string folder = Path.Combine(scratch, "CurrentApp");
        Directory.CreateDirectory(folder);
        string previous = Environment.CurrentDirectory;
        // With no arguments the tool installs the current folder, whose name "CurrentApp" becomes
        // the application path. The directory is process-wide, so it is restored in finally.
        Environment.CurrentDirectory = folder;
        try
        {
            Run();
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }

        Assert.Equal(1, Applications("/CurrentApp").Count);
        Assert.Equal("false", Debug(folder));
    }

    [Fact]
    public void UnknownSiteOrBadDebugFlagThrowsAndWritesNothing()
    {
        string before = File.ReadAllText(configPath);
        string folder = Path.Combine(scratch, "nowhere");

        Assert.Throws<ArgumentException>(() => Run("MyApp", folder, "No Such Site", "1"));
        Assert.Throws<FormatException>(() => Run("MyApp", folder, "Default Web Site", "yes"));

        // The config is unchanged and the folder was never created, so both inputs are rejected
        // before anything is written.
        Assert.Equal(before, File.ReadAllText(configPath));
        Assert.False(Directory.Exists(folder));
    }
}
