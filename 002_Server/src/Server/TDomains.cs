/*
 * Keeps a registry of domains as one XML descriptor file per dotted domain name in the domains
 * folder. Every file operation goes through a lock on the class and a name check that keeps paths
 * inside the folder. ListDomains turns the flat file names into a nested Domain tree, marking
 * nodes that have their own file. ReformDomainsV1 reads statistics XML and registers a minimal
 * descriptor for each named domain that has none yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using EvroVio;

namespace Domains
{
    /// <summary>
    /// Реестр доменов (DATA/Domains/имя.xml - описатель домена); имя домена - путь через точку: RU.MOW.Clinic1
    /// </summary>
    public static class TDomains
    {
        private static string DescriptorFile(string Name)
        {
            // Rejects empty names, names with characters that are invalid in file names (path
            // separators among them) and names containing "..", so the file stays in the domains
            // folder; single dots, as in RU.MOW, are allowed.
            if (String.IsNullOrEmpty(Name) || Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Name.Contains(".."))
                throw new Exception("wrong domain name: " + Name);
            return TElviTro.DomainsFolder + "/" + Name + ".xml";
        }

        public static void RegisterDomain(string Name, Stream Descriptor)
        {
            string FileName = DescriptorFile(Name);
            // The lock on the type serializes the writing, reading and listing of descriptor files
            // between threads.
            lock (typeof(TDomains))
            {
                Directory.CreateDirectory(TElviTro.DomainsFolder);
                // FileMode.Create replaces an existing descriptor, and the copy starts at the
                // stream's current position.
                using (FileStream F = new FileStream(FileName, FileMode.Create)) Descriptor.CopyTo(F);
            }
        }

        public static string GetDomainDescriptor(string Name)
        {
            string FileName = DescriptorFile(Name);
            lock (typeof(TDomains))
                return System.IO.File.Exists(FileName) ? System.IO.File.ReadAllText(FileName, Encoding.UTF8) : null;
        }

        // дерево доменов: ROOT/Version, ROOT/Domains/Domain[@Name]/Domain...
        public static string ListDomains(int Version)
        {
            List<string> Names = new List<string>();
            // Only the file listing is done under the lock; the tree is built afterwards from the
            // copied names.
            lock (typeof(TDomains))
                if (Directory.Exists(TElviTro.DomainsFolder))
                    foreach (string F in Directory.GetFiles(TElviTro.DomainsFolder, "*.xml")) Names.Add(Path.GetFileNameWithoutExtension(F));
            // The ordinal sort fixes the order of sibling nodes in the tree, independent of the
            // order the file system returns.
            Names.Sort(StringComparer.Ordinal);

            XmlDocument Doc = new XmlDocument();
            Doc.AppendChild(Doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement Root = Doc.CreateElement("ROOT");
            Doc.AppendChild(Root);
            XmlElement V = Doc.CreateElement("Version");
            V.InnerText = Version.ToString();
            Root.AppendChild(V);
            XmlElement Tree = Doc.CreateElement("Domains");
            Root.AppendChild(Tree);
            foreach (string Name in Names)
            {
                XmlElement Parent = Tree;
                string Path_ = "";
                // For "RU.MOW.Clinic1", nodes RU, MOW and Clinic1 are found or created with
                // FullName values RU, RU.MOW and RU.MOW.Clinic1. Only Clinic1 then gets
                // Registered="1", so a parent with no file of its own has no such attribute.
                foreach (string Part in Name.Split('.'))
                {
                    Path_ = Path_.Length == 0 ? Part : Path_ + "." + Part;
                    // The query looks only at direct children of the current node, so equal parts
                    // under different parents stay separate.
                    XmlElement Node = (XmlElement)Parent.SelectSingleNode("Domain[@Name='" + Part + "']");
                    if (Node == null)
                    {
                        Node = Doc.CreateElement("Domain");
                        Node.SetAttribute("Name", Part);
                        Node.SetAttribute("FullName", Path_);
                        Parent.AppendChild(Node);
                    }
                    Parent = Node;
                }
                Parent.SetAttribute("Registered", "1");
            }
            return Doc.OuterXml;
        }

        // регистрирует домены, которые названы в статистике базы измерений (элементы Domain), а в реестре их нет
        public static void ReformDomainsV1(string Statistics)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(Statistics);
            int Count = 0;
            foreach (XmlNode Node in Doc.GetElementsByTagName("Domain"))
            {
                // The name comes from a Name attribute when present, otherwise from the element
                // text, and is trimmed. Empty names and already registered domains are skipped, so
                // a second run with the same statistics adds nothing.
                string Name = Node.Attributes != null && Node.Attributes["Name"] != null ? Node.Attributes["Name"].Value : Node.InnerText;
                Name = Name.Trim();
                if (Name.Length == 0 || GetDomainDescriptor(Name) != null) continue;
                // A new descriptor holds just ROOT/Name with the name XML-escaped. A name that
                // fails the check in DescriptorFile throws and ends the loop, while domains
                // registered before it remain.
                using (MemoryStream Empty = new MemoryStream(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ROOT><Name>" + System.Security.SecurityElement.Escape(Name) + "</Name></ROOT>")))
                    RegisterDomain(Name, Empty);
                Count++;
            }
            TLog.Instance.WriteInfo("Domains", "domains are reformed, new: " + Count.ToString());
        }
    }
}
