// 代替 (stand-in): OpenXmlPowerTools は NuGet で配布されていないため、MainWindow.ConvertToHtml が
// 使うメンバーだけをここに置く。変換は DocumentFormat.OpenXml で本文を読み、
// html > head (meta charset, title) と body > div > 段落ごとの p を作る。
// 太字は b、斜体は i、取り消し線は strike、二重下線は kbd、改行は br、表は table/tr/td、
// 画像 (w:drawing 内の a:blip) は settings.ImageHandler に渡し、返された要素をその位置に置く。
// ライブラリ全体ではない。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using WP = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace OpenXmlPowerTools
{
    public class OpenXmlPowerToolsException : Exception
    {
        public OpenXmlPowerToolsException(string message) : base(message)
        {
        }
    }

    public static class DC
    {
        public static readonly XNamespace dc = "http://purl.org/dc/elements/1.1/";
        public static readonly XName title = dc + "title";
    }

    public static class Xhtml
    {
        public static readonly XNamespace xhtml = "http://www.w3.org/1999/xhtml";
        public static readonly XName img = xhtml + "img";
    }

    public static class NoNamespace
    {
        public static readonly XName src = "src";
        public static readonly XName alt = "alt";
    }

    public static class PtOpenXmlExtensions
    {
        /// <summary>
        /// Each call loads a new XDocument from the part stream, whereas the library caches one as
        /// an annotation on the part. So here, edits to a returned document are not seen by the
        /// next call.
        /// </summary>
        public static XDocument GetXDocument(this OpenXmlPart part)
        {
            using (Stream stream = part.GetStream())
            {
                return XDocument.Load(stream);
            }
        }
    }

    public class ImageInfo
    {
        public Bitmap Bitmap { get; set; }
        public string ContentType { get; set; }
        public XAttribute ImgStyleAttribute { get; set; }
        public string AltText { get; set; }
    }

    public class WmlToHtmlConverterSettings
    {
        public string PageTitle { get; set; }
        public bool FabricateCssClasses { get; set; }
        public bool RestrictToSupportedLanguages { get; set; }
        public bool RestrictToSupportedNumberingFormats { get; set; }
        public Func<ImageInfo, XElement> ImageHandler { get; set; }
    }

    public static class WmlToHtmlConverter
    {
        const long EMU_PER_PIXEL = 9525; // 96dpi

        /// <summary>
        /// Only PageTitle and ImageHandler are read here; FabricateCssClasses and both Restrict
        /// settings are ignored, whereas the library uses them to shape its output.
        /// </summary>
        public static XElement ConvertToHtml(WordprocessingDocument wDoc, WmlToHtmlConverterSettings settings)
        {
            // 出力は MainWindow が shift_jis で書き込む
            return new XElement(Xhtml.xhtml + "html",
                new XElement(Xhtml.xhtml + "head",
                    new XElement(Xhtml.xhtml + "meta", new XAttribute("charset", "shift_jis")),
                    new XElement(Xhtml.xhtml + "title", settings.PageTitle ?? "")),
                new XElement(Xhtml.xhtml + "body",
                    new XElement(Xhtml.xhtml + "div", Blocks(wDoc.MainDocumentPart.Document.Body, wDoc, settings))));
        }

        // 段落と表
        private static IEnumerable<XElement> Blocks(OpenXmlElement container, WordprocessingDocument wDoc, WmlToHtmlConverterSettings settings)
        {
            foreach (OpenXmlElement element in container.Elements())
            {
                if (element is Paragraph)
                {
                    // Runs inside hyperlinks and other wrappers are flattened into the paragraph
                    // as plain content, so no link elements or list numbering appear, unlike the
                    // library's output.
                    yield return new XElement(Xhtml.xhtml + "p",
                        element.Descendants<Run>()
                            .Where(r => r.Ancestors<Paragraph>().First() == element)
                            .Select(r => RunContent(r, wDoc, settings)));
                }
                else if (element is Table)
                {
                    yield return new XElement(Xhtml.xhtml + "table",
                        element.Elements<TableRow>().Select(row => new XElement(Xhtml.xhtml + "tr",
                            row.Elements<TableCell>().Select(cell => new XElement(Xhtml.xhtml + "td",
                                Blocks(cell, wDoc, settings))))));
                }
            }
        }

        private static object RunContent(Run run, WordprocessingDocument wDoc, WmlToHtmlConverterSettings settings)
        {
            var content = new List<object>();
            foreach (OpenXmlElement child in run.Elements())
            {
                if (child is Text)
                    content.Add(child.InnerText);
                else if (child is TabChar)
                    content.Add("\t");
                else if (child is Break || child is CarriageReturn)
                    content.Add(new XElement(Xhtml.xhtml + "br"));
                else if (child is Drawing)
                    content.Add(Picture((Drawing)child, wDoc, settings));
            }
            object result = content;
            RunProperties rp = run.RunProperties;
            if (rp == null)
                return result;
            if (rp.Underline != null && rp.Underline.Val != null && rp.Underline.Val.Value == UnderlineValues.Double)
                result = new XElement(Xhtml.xhtml + "kbd", result);
            if (IsOn(rp.Strike))
                result = new XElement(Xhtml.xhtml + "strike", result);
            if (IsOn(rp.Italic))
                result = new XElement(Xhtml.xhtml + "i", result);
            if (IsOn(rp.Bold))
                result = new XElement(Xhtml.xhtml + "b", result);
            return result;
        }

        private static bool IsOn(OnOffType onOff)
        {
            return onOff != null && (onOff.Val == null || onOff.Val.Value);
        }

        private static XElement Picture(Drawing drawing, WordprocessingDocument wDoc, WmlToHtmlConverterSettings settings)
        {
            A.Blip blip = drawing.Descendants<A.Blip>().FirstOrDefault();
            if (blip == null || blip.Embed == null || settings.ImageHandler == null)
                return null;
            var imagePart = (ImagePart)wDoc.MainDocumentPart.GetPartById(blip.Embed.Value);
            WP.Extent extent = drawing.Descendants<WP.Extent>().FirstOrDefault();
            WP.DocProperties docPr = drawing.Descendants<WP.DocProperties>().FirstOrDefault();
            using (Stream stream = imagePart.GetStream())
            {
                Bitmap bitmap;
                try
                {
                    bitmap = new Bitmap(stream);
                }
                catch (ArgumentException)
                {
                    // ビットマップとして読めない画像は出力しない
                    return null;
                }
                using (bitmap)
                {
                    return settings.ImageHandler(new ImageInfo
                    {
                        Bitmap = bitmap,
                        ContentType = imagePart.ContentType,
                        ImgStyleAttribute = extent == null ? null : new XAttribute("style",
                            "width: " + extent.Cx / EMU_PER_PIXEL + "px; height: " + extent.Cy / EMU_PER_PIXEL + "px"),
                        AltText = docPr == null || docPr.Description == null ? null : docPr.Description.Value
                    });
                }
            }
        }
    }
}
