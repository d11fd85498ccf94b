/*
 * Walks the folder named by the first argument with XmlGenerator, printing each progress event as
 * message and index over count, then writes the resulting XML document indented to standard
 * output. The optional second argument goes in as the prefix, an empty string otherwise.
 */
namespace CydaFenExample
{
    using System;
    using System.Xml;
    using CydaFen;

    internal class Program
    {
        // Usage: CydaFenExample.exe FOLDER [PREFIX]
        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: CydaFenExample.exe FOLDER [PREFIX]");
                return;
            }

            var generator = new XmlGenerator();
            generator.XmlGenerationProgress += (sender, e) =>
                Console.WriteLine("{0} {1}/{2}", e.message, e.fileIndex, e.fileCount);

            var xmlDoc = new XmlDocument();
            generator.GenerateXml(args[0], xmlDoc, args.Length > 1 ? args[1] : "");

            var settings = new XmlWriterSettings() { Indent = true };
            using (var writer = XmlWriter.Create(Console.Out, settings))
            {
                xmlDoc.Save(writer);
            }
            Console.WriteLine();
        }
    }
}
