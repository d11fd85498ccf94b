namespace WebDeployment
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Installs a web application into IIS by editing IIS's configuration, applicationHost.config,
    /// and the application's own web.config.
    /// </summary>
    public class Deploy
    {
        private const string DefaultSiteName = "Default Web Site";

        /// <summary>
        /// Installs the current folder, as an application named after it, under the default site
        /// with debugging off.
        /// </summary>
        public void InstallIIS()
        {
            string currentDir = Environment.CurrentDirectory;
            InstallIIS(new DirectoryInfo(currentDir).Name, currentDir, DefaultSiteName, false);
        }

        public void InstallIIS(string applicationName, string physicalPath, bool debug)
        {
            InstallIIS(applicationName, physicalPath, DefaultSiteName, debug);
        }

        /// <summary>
        /// Adds the application to the site, or points an application already there at the new
        /// folder, then sets the debug flag in that folder's web.config. A site that IIS does not
        /// hold throws before anything is written.
        /// </summary>
        public void InstallIIS(string applicationName, string physicalPath, string siteName, bool debug)
        {
            string configPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32", "inetsrv", "config", "applicationHost.config");
            XmlDocument config = new XmlDocument();
            config.Load(configPath);

            XmlNode sites = config.SelectSingleNode("configuration/system.applicationHost/sites");
            XmlElement site = FindChild(sites, "site", "name", siteName);
            if (site == null)
            {
                throw new ArgumentException("IIS has no site named '" + siteName + "'", "siteName");
            }

            XmlElement application = FindOrAddChild(site, "application", "path", "/" + applicationName);
            XmlElement virtualDirectory = FindOrAddChild(application, "virtualDirectory", "path", "/");
            virtualDirectory.SetAttribute("physicalPath", physicalPath);
            config.Save(configPath);

            Directory.CreateDirectory(physicalPath);
            string webConfigPath = Path.Combine(physicalPath, "web.config");
            XmlDocument webConfig = new XmlDocument();
            if (File.Exists(webConfigPath))
            {
                webConfig.Load(webConfigPath);
            }
            XmlElement configuration = FindOrAddChild(webConfig, "configuration", null, null);
            XmlElement systemWeb = FindOrAddChild(configuration, "system.web", null, null);
            XmlElement compilation = FindOrAddChild(systemWeb, "compilation", null, null);
            compilation.SetAttribute("debug", debug ? "true" : "false");
            webConfig.Save(webConfigPath);

            Console.WriteLine("Installed application '{0}' in site '{1}' from {2}", applicationName, siteName, physicalPath);
        }

        /// <summary>
        /// The first child element of that name whose attribute has that value; with no attribute,
        /// the first of that name.
        /// </summary>
        private static XmlElement FindChild(XmlNode parent, string name, string attribute, string value)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                XmlElement element = child as XmlElement;
                if (element != null && element.Name == name && (attribute == null || element.GetAttribute(attribute) == value))
                {
                    return element;
                }
            }
            return null;
        }

        private static XmlElement FindOrAddChild(XmlNode parent, string name, string attribute, string value)
        {
            XmlElement element = FindChild(parent, name, attribute, value);
            if (element == null)
            {
                XmlDocument xmlDoc = parent as XmlDocument ?? parent.OwnerDocument;
                element = xmlDoc.CreateElement(name);
                if (attribute != null)
                {
                    element.SetAttribute(attribute, value);
                }
                parent.AppendChild(element);
            }
            return element;
        }
    }
}
