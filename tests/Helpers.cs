using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFManager.Tests
{
    /// <summary>
    /// Makes the inputs a caller would hand in (PDFs, a logo, a certificate) and reads outputs back.
    /// </summary>
    internal static class Helpers
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pdfmanager-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string MakePdf(string folder, int pages)
        {
            string path = Path.Combine(folder, "in.pdf");
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
            document.Open();
            for (int i = 1; i <= pages; i++)
            {
                document.NewPage();
                document.Add(new Paragraph("Page body " + i));
            }
            document.Close();
            return path;
        }

        /// <summary>
        /// A 100 x 100 PNG of noise, some tens of kilobytes: longer than one TDS packet.
        /// </summary>
        public static byte[] MakeLogo()
        {
            Random random = new Random(7);
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(100, 100, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (MemoryStream png = new MemoryStream())
            {
                for (int x = 0; x < 100; x++)
                    for (int y = 0; y < 100; y++)
                        bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(random.Next(0x1000000)));
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// A self-signed certificate with its private key, as a PFX file would hand it in.
        /// </summary>
        public static X509Certificate2 MakeCertificate(string commonName)
        {
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + commonName);
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, "senha".ToCharArray(), new SecureRandom());
                return new X509Certificate2(pfx.ToArray(), "senha", X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// The page's content stream as text: shown text stands in it as Windows-1252 strings.
        /// </summary>
        public static string PageText(PdfReader reader, int page)
        {
            return Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
        }

        /// <summary>
        /// The y at which an unrotated line starting with text is shown at x.
        /// </summary>
        public static float LineY(string pageText, float x, string text)
        {
            Match match = Regex.Match(pageText, "1 0 0 1 " + x + @" (\S+) Tm\s*\(" + Regex.Escape(text));
            Assert.True(match.Success, "no line '" + text + "' at x " + x);
            return float.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The width of each image that the page shows.
        /// </summary>
        public static int[] ImageWidths(PdfReader reader, int page)
        {
            PdfDictionary xobjects = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            return xobjects.Keys.Select(key => (PdfDictionary)PdfReader.GetPdfObject(xobjects.Get(key)))
                .Where(xobject => PdfName.Image.Equals(xobject.Get(PdfName.Subtype)))
                .Select(image => image.GetAsNumber(PdfName.Width).IntValue).OrderBy(width => width).ToArray();
        }

        /// <summary>
        /// Runs action on this thread, closes the message box that it shows and returns the box's
        /// text; null when it shows none.
        /// </summary>
        public static string CloseMessageBox(Action action)
        {
            string shown = null;
            FieldInfo text = typeof(System.Windows.Forms.MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                    {
                        shown = (string)text.GetValue(form);
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }
    }
}
