// Stand-in for Brother's b-PAC SDK (a Windows COM component) and the label printer it drives,
// with only the members ChrBrotherApp calls. The printer is a folder:
//   BPAC_PRINTER         the printer's name ("" where unset)
//   BPAC_PRINTER_FOLDER  where printed labels go (default: "printed" in the working folder)
// A template (.lbx) is a zip archive. The stand-in reads its entry template.xml:
//   <template media="MEDIA"><text name="NAME">TEXT</text>...</template>
// and takes every other entry for an image on the label (such as Object0.png).
// EndPrint writes labelN.txt (printer, template, media, copies, each text object's name and text)
// and, beside it, labelN-ENTRY for each image entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace bpac
{
    [Flags]
    public enum PrintOptionConstants
    {
        bpoHighResolution = 1,
        bpoQuality = 2
    }

    public class TextObject
    {
        public string Text { get; set; }
    }

    public class Document
    {
        private string path;
        private string media;
        private Dictionary<string, TextObject> texts;
        private Dictionary<string, byte[]> images;
        private int copies;

        public string GetPrinterName()
        {
            return Environment.GetEnvironmentVariable("BPAC_PRINTER") ?? "";
        }

        public bool Open(string path)
        {
            try
            {
                XElement layout = null;
                images = new Dictionary<string, byte[]>();
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        using (Stream stream = entry.Open())
                        {
                            if (entry.FullName == "template.xml")
                            {
                                layout = XElement.Load(stream);
                                continue;
                            }
                            MemoryStream image = new MemoryStream();
                            stream.CopyTo(image);
                            images[entry.FullName] = image.ToArray();
                        }
                    }
                }
                if (layout == null)
                {
                    return false;
                }
                this.path = path;
                media = (string)layout.Attribute("media") ?? "";
                texts = new Dictionary<string, TextObject>();
                foreach (XElement text in layout.Elements("text"))
                {
                    texts[(string)text.Attribute("name")] = new TextObject { Text = text.Value };
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetMediaName()
        {
            return media;
        }

        public TextObject GetObject(string name)
        {
            TextObject text;
            return texts.TryGetValue(name, out text) ? text : null;
        }

        public void StartPrint(string name, PrintOptionConstants options)
        {
            copies = 0;
        }

        public void PrintOut(int copies, PrintOptionConstants options)
        {
            this.copies += copies;
        }

        public void EndPrint()
        {
            string folder = Environment.GetEnvironmentVariable("BPAC_PRINTER_FOLDER") ?? "printed";
            Directory.CreateDirectory(folder);
            string label = Path.Combine(folder, "label" + (Directory.GetFiles(folder, "label*.txt").Length + 1));
            StringBuilder record = new StringBuilder();
            record.AppendLine("printer: " + GetPrinterName());
            record.AppendLine("template: " + path);
            record.AppendLine("media: " + media);
            record.AppendLine("copies: " + copies);
            foreach (KeyValuePair<string, TextObject> text in texts)
            {
                record.AppendLine("text " + text.Key + ": " + text.Value.Text);
            }
            File.WriteAllText(label + ".txt", record.ToString());
            foreach (KeyValuePair<string, byte[]> image in images)
            {
                File.WriteAllBytes(label + "-" + image.Key, image.Value);
            }
        }

        public void Close()
        {
            path = null;
            texts = null;
            images = null;
        }
    }
}
