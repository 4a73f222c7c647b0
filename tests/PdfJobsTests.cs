/*
 * Tests for the PdfDLL page jobs: page counting, page numbering, lateral numbering, key stamping
 * and key signing. Each test builds a small source PDF in a scratch folder and runs the job inside
 * Helpers.CloseMessageBox. A null result from that helper is treated as a run that showed no
 * message. The test then reopens the output with iTextSharp's PdfReader and checks the raw
 * content-stream text and the page count.
 */
using System.IO;
using iTextSharp.text.pdf;
using Xunit;

namespace PDFManager.Tests
{
    public class PdfJobsTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// folder and output names like out.pdf do not collide.
        /// </summary>
        private readonly string folder = Helpers.NewFolder();

        private string Out(string name)
        {
            return Path.Combine(folder, name);
        }

        [Fact]
        public void CountPages_counts_a_pdf_and_gives_0_for_a_missing_file_or_another_extension()
        {
            string pdf = Helpers.MakePdf(folder, 3);
            // A real PDF copied under a .txt name shows that the extension alone makes CountPages
            // return 0, even though the content is valid.
            File.Copy(pdf, Out("in.txt"));

            Assert.Equal(3, PdfDLL.CountPages(pdf));
            Assert.Equal(0, PdfDLL.CountPages(Out("missing.pdf")));
            Assert.Equal(0, PdfDLL.CountPages(Out("in.txt")));
        }

        [Fact]
        public void EnumeratePages_numbers_every_page_called_statically_and_through_IPdfDLL()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.EnumeratePages(pdf, Out("static.pdf"))));
            // The same job is called through the interface cast to check that the instance path
            // numbers pages the same way as the static call.
            Assert.Null(Helpers.CloseMessageBox(() => ((IPdfDLL)new PdfDLL()).EnumeratePages(pdf, Out("com.pdf"))));

            foreach (string output in new[] { Out("static.pdf"), Out("com.pdf") })
            {
                PdfReader reader = new PdfReader(output);
                Assert.Equal(2, reader.NumberOfPages);
                Assert.Contains("(Pág. 1/2)Tj", Helpers.PageText(reader, 1));
                Assert.Contains("(Pág. 2/2)Tj", Helpers.PageText(reader, 2));
            }
        }

        [Fact]
        public void A_missing_source_shows_a_message_and_writes_nothing()
        {
            // The missing source gives the exact message text, and out.pdf must not exist
            // afterwards.
            string shown = Helpers.CloseMessageBox(() => PdfDLL.EnumeratePages(Out("missing.pdf"), Out("out.pdf")));

            Assert.Equal("Arquivo de origem inválido!", shown);
            Assert.False(File.Exists(Out("out.pdf")));
        }

        [Fact]
        public void LateralEnumeratePages_puts_the_prefix_before_the_number_only_when_given()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.LateralEnumeratePages(pdf, Out("plain.pdf"), null)));
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.LateralEnumeratePages(pdf, Out("prefix.pdf"), "PROC 7")));

            PdfReader plain = new PdfReader(Out("plain.pdf"));
            PdfReader prefix = new PdfReader(Out("prefix.pdf"));
            for (int page = 1; page <= 2; page++)
            {
                // The matrix 0 1 -1 0 turns the text a quarter turn and puts its origin at x 580,
                // y 20, so the number runs up the page edge. Without a prefix, the line starts
                // straight with PÁGINA.
                Assert.Contains("0 1 -1 0 580 20 Tm\n(PÁGINA: " + page + " DE 2)Tj", Helpers.PageText(plain, page));
                // With the prefix "PROC 7", the text becomes "PROC 7 - PÁGINA: 1 DE 2" on page 1.
                Assert.Contains("(PROC 7 - PÁGINA: " + page + " DE 2)Tj", Helpers.PageText(prefix, page));
            }
        }

        [Fact]
        public void WriteKeyInPages_writes_the_validation_address_and_key_on_every_page()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.WriteKeyInPages(pdf, Out("out.pdf"), "KEY-123")));

            PdfReader reader = new PdfReader(Out("out.pdf"));
            for (int page = 1; page <= 2; page++)
                Assert.Contains("(Documento poderá ser autenticado em " + Classes.Constants.url_validation + " utilizando a chave: KEY-123)Tj", Helpers.PageText(reader, page));
        }

        [Fact]
        public void SignPdfWithKeyOld_adds_a_signature_page_with_logo_QR_header_key_block_and_numbers()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.SignPdfWithKeyOld(pdf, Out("out.pdf"), Helpers.MakeLogo(), true, 0, "U001", "Fulano de Tal", "KEY9", "01/01/2026", "02/02/2026", "ANX42")));

            PdfReader reader = new PdfReader(Out("out.pdf"));
            // Passing true adds a page, so 2 source pages give 3.
            Assert.Equal(3, reader.NumberOfPages);
            string last = Helpers.PageText(reader, 3);
            // The added page holds exactly two images, 90 and 100 units wide.
            Assert.Equal(new[] { 90, 100 }, Helpers.ImageWidths(reader, 3));
            Assert.Contains("(Página de assinaturas do Anexo)Tj", last);
            Assert.Contains("(Data do Anexo: 02/02/2026)Tj", last);
            Assert.Contains("(Chave do Anexo: ANX42)Tj", last);
            // The four key-block lines step down by 10 units: 692, 682, 672 and 662.
            Assert.Equal(692, Helpers.LineY(last, 21, "Assinado com chave de acesso de "));
            Assert.Equal(682, Helpers.LineY(last, 21, "Fulano de Tal U001"));
            Assert.Equal(672, Helpers.LineY(last, 21, "Chave de Acesso: KEY9"));
            Assert.Equal(662, Helpers.LineY(last, 21, "Data da Chave: 01/01/2026"));
            // The "Pág. n/3" numbering counts the added page in the total.
            for (int page = 1; page <= 3; page++)
                Assert.Contains("(Pág. " + page + "/3)Tj", Helpers.PageText(reader, page));
        }

        [Fact]
        public void Without_a_new_page_the_key_block_goes_on_the_last_page_in_the_slot_after_the_signatures_given_and_keeps_them_valid()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.SignPdfWithKeyOld(pdf, Out("first.pdf"), null, false, 0, "U001", "Fulano", "K", "d", "d", "A")));
            iTextClass.SignPdfCert(Helpers.MakeCertificate("EMPRESA TESTE:12345678000190"), pdf, Out("cert.pdf"), null, false, 0, "A", "d");
            // Slot 1 follows the one certificate signature already in cert.pdf. On the last page
            // that moves the key block from 692 to 632, which is 60 units lower than slot 0.
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.SignPdfWithKeyOld(Out("cert.pdf"), Out("second.pdf"), null, false, 1, "U001", "Fulano", "K", "d", "d", "A")));

            PdfReader first = new PdfReader(Out("first.pdf"));
            PdfReader second = new PdfReader(Out("second.pdf"));
            Assert.Equal(2, first.NumberOfPages);
            Assert.DoesNotContain("Assinado com chave", Helpers.PageText(first, 1));
            Assert.Equal(692, Helpers.LineY(Helpers.PageText(first, 2), 21, "Assinado com chave de acesso de "));
            Assert.Equal(632, Helpers.LineY(Helpers.PageText(second, 2), 21, "Assinado com chave de acesso de "));
            // The certificate signature must still verify after the key block is written over the
            // signed file.
            Assert.True(second.AcroFields.VerifySignature("Assinatura 1").Verify(), "the key signing broke the certificate signature");
        }
    }
}
