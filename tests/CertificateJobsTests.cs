/*
 * Tests certificate signing against a self-signed certificate whose CN ends in ":12345678000190".
 * SignPdfCert signs a generated two-page PDF, and the test checks the "serial|text|CNPJ" string it
 * returns, the added page with its images and text, and the signature field with its position and
 * validity. A logo that is not an image must fail without leaving an output file. CertData must
 * return the same three fields without any PDF, and the CN helpers must take the CNPJ only when
 * the CN has exactly one colon.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using Xunit;

namespace PDFManager.Tests
{
    public class CertificateJobsTests
    {
        /// <summary>
        /// The certificate is made once and shared by every test in the class; the digits after its
        /// colon are the CNPJ that the tests expect back.
        /// </summary>
        private static readonly X509Certificate2 certificate = Helpers.MakeCertificate("EMPRESA TESTE:12345678000190");
        private readonly string folder = Helpers.NewFolder();

        [Fact]
        public void SignPdfCert_adds_the_signature_page_and_a_verified_signature_in_the_next_slot()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            string output = Path.Combine(folder, "out.pdf");

            string[] returned = iTextClass.SignPdfCert(certificate, pdf, output, Helpers.MakeLogo(), true, 1, "ANX42", "02/02/2026").Split('|');

            Assert.Equal(certificate.SerialNumber, returned[0]);
            Assert.StartsWith("Assinado com certificado digital de \nEMPRESA TESTE:12345678000190\nData: ", returned[1]);
            Assert.EndsWith("\nChave Anexo: ANX42", returned[1]);
            Assert.Equal("12345678000190", returned[2]);
            PdfReader reader = new PdfReader(output);
            // Two input pages plus the one signature page gives 3.
            Assert.Equal(3, reader.NumberOfPages);
            // The page shows two images: the 100-wide logo from MakeLogo and one that is 90 wide.
            Assert.Equal(new[] { 90, 100 }, Helpers.ImageWidths(reader, 3));
            Assert.Contains("(Chave do Anexo: ANX42)Tj", Helpers.PageText(reader, 3));
            Assert.Contains("(Pág. 3/3)Tj", Helpers.PageText(reader, 3));
            AcroFields fields = reader.AcroFields;
            Assert.Equal(new[] { "Assinatura 2" }, fields.GetSignatureNames());
            Assert.True(fields.VerifySignature("Assinatura 2").Verify());
            // The five numbers are page 3 and then the field's rectangle from (21, 592) to (290,
            // 632), a box 269 wide and 40 high.
            Assert.Equal(new float[] { 3, 21, 592, 290, 632 }, fields.GetFieldPositions("Assinatura 2"));

            string failed = Path.Combine(folder, "failed.pdf");
            // Bytes that are not an image make the call throw, and the test then requires that no
            // output file was written.
            System.Exception error = Assert.ThrowsAny<System.Exception>(() => iTextClass.SignPdfCert(certificate, pdf, failed, System.Text.Encoding.ASCII.GetBytes("not an image"), true, 1, "ANX42", "02/02/2026"));
            Assert.Contains("not a recognized imageformat", error.Message);
            Assert.False(File.Exists(failed));
        }

        [Fact]
        public void CertData_returns_the_serial_text_and_CNPJ_without_a_pdf()
        {
            string[] returned = iTextClass.CertData(certificate, "ANX42").Split('|');

            Assert.Equal(certificate.SerialNumber, returned[0]);
            Assert.StartsWith("Assinado com certificado digital de \nEMPRESA TESTE:12345678000190\nData: ", returned[1]);
            Assert.Equal("12345678000190", returned[2]);
        }

        [Fact]
        public void The_CNPJ_or_CPF_is_what_follows_the_one_colon_in_the_CN()
        {
            Assert.Equal("EMPRESA TESTE:12345678000190", iTextClass.ExtractCN("CN=EMPRESA TESTE:12345678000190, O=Teste"));
            Assert.Equal("12345678000190", iTextClass.ExtractCnpjCpfFromCN("EMPRESA TESTE:12345678000190"));
            Assert.Equal("", iTextClass.ExtractCnpjCpfFromCN("EMPRESA TESTE"));
            // With two colons the result is empty, just as it is with none.
            Assert.Equal("", iTextClass.ExtractCnpjCpfFromCN("EMPRESA:TESTE:12345678000190"));
        }
    }
}
