/*
 * Builds an XML tree that mirrors a folder on disk: a root element, then one folder element per
 * subdirectory and one file element per file. Each file element holds the file's name, its
 * relative url, version, description and, optionally, a Base64 MD5 checksum. The public
 * GenerateXml overloads create and attach the root. A private recursive walk then adds the files
 * of each folder before its subfolders, leaving out names that match the exception fragments and
 * the process's current directory. XmlGenerationProgress is raised after every file that is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using CydaFen.Properties;

namespace CydaFen
{
    public delegate void UpdateProgressEventHandler(object sender, UpdateProgressEventArgs args);

    public class XmlGenerator
    {
        private List<string> filesToSkip = new List<string>();
        private List<string> directoriesToSkip = new List<string>();
        /// <summary>
        /// Captured when the generator is constructed; a subdirectory whose full path equals it is
        /// left out of the tree.
        /// </summary>
        private string currentDir = System.Environment.CurrentDirectory;

        public event UpdateProgressEventHandler XmlGenerationProgress;

        /// <summary>
        /// WaitHandle.WaitAll accepts at most 64 handles, which is why WaitIfFull drains the list
        /// at that count.
        /// </summary>
        List<ManualResetEvent> _resetEvents = new List<ManualResetEvent>();

        protected void OnUpdateProgress(object sender, UpdateProgressEventArgs args)
        {
            // Handlers run synchronously on the thread doing the walk, so the walk waits until
            // each handler returns.
            if (XmlGenerationProgress != null)
            {
                XmlGenerationProgress(sender, args);
            }
        }

        public void GenerateXml(string folderPath, XmlDocument xmlDoc)
        {
            GenerateXml(folderPath, xmlDoc, "");
        }

        /// <summary>
        /// Same walk without checksums, so file contents are never read, only their version info.
        /// </summary>
        public void GenerateXmlLight(string folderPath, XmlDocument xmlDoc)
        {
            GenerateXml(folderPath, xmlDoc, "", false);
        }
        public void GenerateXml(string folderPath, XmlDocument xmlDoc, string prefix)
        {
            GenerateXml(folderPath, xmlDoc, prefix, true);
        }

        /// <summary>
        /// xmlDoc must not already have a document element, because the new root is appended
        /// directly to it and XmlDocument allows only one.
        /// </summary>
        public void GenerateXml(string folderPath, XmlDocument xmlDoc, string prefix, bool addChecksum)
        {
            int filesCount;
            int filesChecked = 0;
            DirectoryInfo rootDir;
            XmlNode root = CreateRootNode(xmlDoc);

            rootDir = new DirectoryInfo(folderPath);
            filesCount = Utils.GetFileCount(rootDir);
            // The root url is the prefix when one is given, otherwise the folder's own name; for
            // "C:\apps\tool" with no prefix it is "tool", and that value starts every child url.
            root.Attributes["url"].Value = rootDir.Name;
            if (prefix != "")
            {
                root.Attributes["url"].Value = prefix;
            }
            else
            {
                root.Attributes["url"].Value = rootDir.Name;
            }
            xmlDoc.AppendChild(root);

            var watch = new Stopwatch();
            watch.Start();
            // filesChecked is passed by reference through the recursion, so the progress index
            // keeps rising across all folders instead of restarting in each one.
            GenerateXml(xmlDoc, rootDir, root, prefix != ""?prefix : rootDir.Name, filesCount, ref filesChecked, addChecksum);
            watch.Stop();

            // The elapsed time is only written to the console; nothing is returned.
            Console.WriteLine(watch.Elapsed.ToString());
        }

        private void GenerateXml(XmlDocument xmlDoc, DirectoryInfo rootDir, XmlNode node, string relativePath, int filesCount, ref int filesChecked)
        {
            GenerateXml(xmlDoc, rootDir, node, relativePath, filesCount, ref filesChecked, true);
        }

        private void GenerateXml(XmlDocument xmlDoc, DirectoryInfo rootDir, XmlNode node, string relativePath, int filesCount, ref int filesChecked, bool addChecksum)
        {
            // The slash is added here, so callers pass paths without one: with relativePath
            // "tool", file "a.dll" gets url "tool/a.dll", and subfolder "lib" gets "tool/lib",
            // whose files become "tool/lib/x.dll".
            relativePath += "/";

            // A missing folder is created rather than reported, which writes to disk and yields an
            // empty folder element.
            if (!rootDir.Exists)
            {
                rootDir.Create();
            }

            FileInfo[] fis = rootDir.GetFiles();
            try
            {
                foreach (FileInfo fileInfo in fis)
                {
                    if (!SkipFile(fileInfo.Name))
                    {
                        try
                        {
                            var childNode = CreateFileNode(xmlDoc);

                            childNode.Attributes["value"].Value = fileInfo.Name;
                            childNode.Attributes["url"].Value = relativePath + fileInfo.Name;

                            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                            childNode.Attributes["version"].Value = fileVersionInfo.FileVersion;
                            // A null FileDescription or Comments concatenates as empty text, so a
                            // file without version resources gets a description that is just the
                            // newline.
                            childNode.Attributes["description"].Value = fileVersionInfo.FileDescription + Environment.NewLine + fileVersionInfo.Comments;
                            if (addChecksum)
                            {
                                using (FileStream stream = fileInfo.OpenRead())
                                {
                                    // MD5 produces 16 bytes, which Base64 turns into a
                                    // 24-character string.
                                    byte[] checkSum = MD5.Create().ComputeHash(stream);
                                    string resultStr = Convert.ToBase64String(checkSum);
                                    stream.Close();
                                    childNode.Attributes["checksum"].Value = resultStr;
                                }
                            }
                            node.AppendChild(childNode);

                            filesChecked++;
                            
                            // fileIndex counts only the files actually added, after skips.
                            var args = new UpdateProgressEventArgs() { message = Resource.GenerateXmlMessage, fileCount= filesCount, fileIndex = filesChecked};
                            OnUpdateProgress(this, args);
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                    
                }
                // Subfolders are handled after all of this folder's files, so among a node's
                // children the file elements come first.
                DirectoryInfo[] dirs = rootDir.GetDirectories();

                foreach (DirectoryInfo dir in dirs)
                {
                     // string.CompareTo on full paths excludes the current directory only when the
                     // path text matches, including case.
                     if ((!SkipDirectory(dir.Name) && currentDir.CompareTo(dir.FullName) != 0))
                    {
                        XmlNode fNode = CreateFolderNode(xmlDoc);

                        fNode.Attributes["value"].Value = dir.Name;
                        fNode.Attributes["url"].Value = relativePath + dir.Name;
                        GenerateXml(xmlDoc, dir, fNode, relativePath + dir.Name, filesCount, ref filesChecked, addChecksum);
                        // The folder element is filled by the recursive call before it is attached
                        // to its parent.
                        node.AppendChild(fNode);
                    }
                }
            }
            catch (IOException e)
            {
                throw e;
            }

        }

        private void WaitIfFull()
        {
            if (_resetEvents.Any() && _resetEvents.Count >= 64)
            {
                WaitAll();
            }
        }

        private void WaitAll()
        {
            // Waits whenever any handle is collected, then clears the list so the next batch
            // starts empty.
            if (_resetEvents.Any() || _resetEvents.Count >= 64)
            {
                WaitHandle.WaitAll(_resetEvents.ToArray());
               
                _resetEvents.Clear();
            }
        }

        /// <summary>
        /// Expects an object array in this fixed order: file, relative path, prepared file node,
        /// reset event, checksum flag. It fills the same attributes as the recursive walk and sets
        /// the event last, so a waiter in WaitAll is released only after the node is complete; if
        /// an IOException escapes, the event stays unset.
        /// </summary>
        private void AddFileInfo(object arg)
        {
            object[] args = arg as object[];
            FileInfo fileInfo = (FileInfo)args[0];
            string relativePath = (string)args[1];
            XmlNode childNode = (XmlNode)args[2];
            ManualResetEvent resetEvent = (ManualResetEvent)args[3];
            bool addChecksum = (bool)args[4];

            try
            {
                childNode.Attributes["value"].Value = fileInfo.Name;
                childNode.Attributes["url"].Value = relativePath + fileInfo.Name;
               
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                childNode.Attributes["version"].Value = fileVersionInfo.FileVersion;
                childNode.Attributes["description"].Value = fileVersionInfo.FileDescription+Environment.NewLine+fileVersionInfo.Comments;
                if (addChecksum)
                {
                    using (FileStream stream = fileInfo.OpenRead())
                    {
                        byte[] checkSum = MD5.Create().ComputeHash(stream);
                        string resultStr = Convert.ToBase64String(checkSum);
                        stream.Close();
                        childNode.Attributes["checksum"].Value = resultStr;
                    }
                }               
            }
            catch (IOException)
            {
                throw;
            }
            resetEvent.Set();
        }

        private bool SkipFile(string fileName)
        {
            // A file is skipped when its upper-cased name contains any upper-cased fragment, so
            // ".pdb" skips "App.PDB", and an empty fragment skips every file.
            return filesToSkip.Where(f => fileName.ToUpper().Contains(f.ToUpper())).Any();
        }

        private bool SkipDirectory(string directoryName)
        {
            // Same substring rule applied to the bare directory name, so a fragment "obj" also
            // skips a folder named "Objects".
            return directoriesToSkip.Where(d => directoryName.ToUpper().Contains(d.ToUpper())).Any();
        }
        
        /// <summary>
        /// Fragments affect only later generation calls; trees already built are not changed.
        /// </summary>
        public void AddExceptionFile(string fragment)
        {
            filesToSkip.Add(fragment);
        }

        public void AddExceptionFile(string[] fragments)
        {
            filesToSkip.AddRange(fragments);
        }

        public void AddExceptionDirectory(string fragment)
        {
            directoriesToSkip.Add(fragment);
        }

        public void AddExceptionDirectory(string[] fragments)
        {
            directoriesToSkip.AddRange(fragments);
        }

        /// <summary>
        /// Changes the culture used for Resource lookups, including the progress message text.
        /// </summary>
        public void SetCulture(CultureInfo ci)
        {
            Resource.Culture = ci;
        }
        #region XML Node creation methods
        /// <summary>
        /// Only the type attribute is set here; the caller fills in url.
        /// </summary>
        private XmlNode CreateRootNode(XmlDocument xmlDoc)
        {
            XmlNode root = xmlDoc.CreateElement("root");
            root.Attributes.Append(xmlDoc.CreateAttribute("type"));
            root.Attributes.Append(xmlDoc.CreateAttribute("url"));
            root.Attributes["type"].Value = "root";
            return root;
        }

        private XmlNode CreateFolderNode(XmlDocument xmlDoc)
        {

            XmlNode node = xmlDoc.CreateElement("folder");
            node.Attributes.Append(xmlDoc.CreateAttribute("type"));
            node.Attributes.Append(xmlDoc.CreateAttribute("value"));
            node.Attributes.Append(xmlDoc.CreateAttribute("url"));
            node.Attributes["type"].Value = "folder";
            return node;
        }

        /// <summary>
        /// All six attributes exist from the start so the walk can assign them by name; checksum
        /// keeps its empty value when checksums are off.
        /// </summary>
        private XmlNode CreateFileNode(XmlDocument xmlDoc)
        {
            XmlNode node = xmlDoc.CreateElement("file");
            node.Attributes.Append(xmlDoc.CreateAttribute("type"));
            node.Attributes.Append(xmlDoc.CreateAttribute("value"));
            node.Attributes.Append(xmlDoc.CreateAttribute("url"));
            node.Attributes.Append(xmlDoc.CreateAttribute("version"));
            node.Attributes.Append(xmlDoc.CreateAttribute("description"));
            node.Attributes.Append(xmlDoc.CreateAttribute("checksum"));
            node.Attributes["type"].Value = "file";
            return node;
        }
        #endregion
    }
}
