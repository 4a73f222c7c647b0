using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using PDFManager.Model;
using PDFManager.ViewModel;
using Xunit;

namespace PDFManager.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free loopback port, serving one company whose logo the test
    /// writes.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Cnpj = "12345678000190";
        public const string NoLogoCnpj = "98765432000110";
        private readonly Process process;

        public StandIn()
        {
            string folder = Helpers.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "logo.png"), Helpers.MakeLogo());
            File.WriteAllText(Path.Combine(folder, "empresas.txt"), Cnpj + ";Empresa Exemplo Ltda;logo.png\n" + NoLogoCnpj + ";Sem Logo Ltda;\n");
            ProcessStartInfo start = new ProcessStartInfo("mono", "SqlServer.exe 0 sa segredo \"" + Path.Combine(folder, "empresas.txt") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process = Process.Start(start);
            Server = "127.0.0.1," + process.StandardOutput.ReadLine().Split(':')[1];
        }

        public string Server { get; private set; }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class DatabaseJobsTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;
        private readonly string folder = Helpers.NewFolder();

        public DatabaseJobsTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private string Out(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Binds port 0 to learn a free port and frees it at once, so that a connection to it is
        /// expected to find no listener.
        /// </summary>
        private static string NothingListens()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1," + port;
        }

        [Fact]
        public void TryConnect_is_true_only_for_the_right_login_on_a_listening_server()
        {
            Assert.True(new DB(standIn.Server, "sa", "segredo").TryConnect());
            Assert.False(new DB(standIn.Server, "sa", "errada").TryConnect());
            Assert.False(new DB(NothingListens(), "sa", "segredo").TryConnect());
        }

        [Fact]
        public void One_Empresas_reads_company_and_logo_in_turn_with_an_empty_view_model_or_null_for_what_is_missing()
        {
            // One Empresas instance serves several calls one after another, so it must keep
            // working across reads.
            Empresas empresas = new Empresas(standIn.Server, "sa", "segredo");
            EmpresasViewModel found = empresas.GetEmpresa(StandIn.Cnpj);
            EmpresasViewModel unknown = empresas.GetEmpresa("00000000000000");

            Assert.Equal(StandIn.Cnpj, found.EMP_CNPJ);
            Assert.Equal("Empresa Exemplo Ltda", found.EMP_NOME);
            // An unknown CNPJ still gives a view model, with null fields, rather than a null
            // result.
            Assert.Null(unknown.EMP_CNPJ);
            Assert.Null(unknown.EMP_NOME);
            // The logo is longer than one TDS packet, so reading it relies on the reply being
            // joined from several packets.
            Assert.NotEmpty(empresas.GetLogoEmpresa(StandIn.Cnpj));
            // A company whose logo is NULL gives null, not an empty array.
            Assert.Null(empresas.GetLogoEmpresa(StandIn.NoLogoCnpj));
        }

        [Fact]
        public void SignPdfWithKey_puts_the_company_logo_on_the_signature_page_and_leaves_other_files_alone()
        {
            string pdf = Helpers.MakePdf(folder, 2);
            File.WriteAllText(Out("notes.txt"), "not a pdf");

            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.SignPdfWithKey(standIn.Server, "sa", "segredo", StandIn.Cnpj, true, 0, "Fulano de Tal", "KEY9", "01/01/2026", "02/02/2026", "ANX42", pdf, Out("out.pdf"))));
            // A file that is not a PDF must leave no output; no assertion is made about a message
            // box here.
            PdfDLL.SignPdfWithKey(standIn.Server, "sa", "segredo", StandIn.Cnpj, true, 0, "Fulano de Tal", "KEY9", "01/01/2026", "02/02/2026", "ANX42", Out("notes.txt"), Out("notes-out.pdf"));

            PdfReader reader = new PdfReader(Out("out.pdf"));
            Assert.Equal(3, reader.NumberOfPages);
            Assert.Equal(new[] { 90, 100 }, Helpers.ImageWidths(reader, 3));
            string last = Helpers.PageText(reader, 3);
            Assert.Contains("(Chave do Anexo: ANX42)Tj", last);
            // The signing text is a line at x 21 that starts at y 692.
            Assert.Equal(692, Helpers.LineY(last, 21, "Assinado com chave de acesso de "));
            Assert.Contains("(Pág. 3/3)Tj", last);
            Assert.False(File.Exists(Out("notes-out.pdf")));

            // The PDF is first signed with a certificate, with no logo, so that the key signing
            // that follows works on a document that is already signed.
            iTextClass.SignPdfCert(Helpers.MakeCertificate("EMPRESA TESTE:12345678000190"), pdf, Out("cert.pdf"), null, false, 0, "ANX42", "02/02/2026");
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.SignPdfWithKey(standIn.Server, "sa", "segredo", StandIn.Cnpj, false, 1, "Fulano de Tal", "KEY9", "01/01/2026", "02/02/2026", "ANX42", Out("cert.pdf"), Out("both.pdf"))));
            reader = new PdfReader(Out("both.pdf"));
            Assert.Contains("(Chave de Acesso: KEY9)Tj", Helpers.PageText(reader, 2));
            // The earlier certificate signature, "Assinatura 1", must still verify after the key
            // signing has written its own text.
            Assert.True(reader.AcroFields.VerifySignature("Assinatura 1").Verify(), "the key signing broke the certificate signature");
        }

        [Fact]
        public void CreateIndexPdf_builds_an_A4_page_with_logo_centred_header_and_bulleted_items()
        {
            // The second call passes an empty item array, and the test checks that it still shows
            // no message box.
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.CreateIndexPdf(standIn.Server, "sa", "segredo", StandIn.Cnpj, "Linha 1", "Linha 2", "Linha 3", "Linha 4", Out("index.pdf"), new[] { "Item A", "Item B" })));
            Assert.Null(Helpers.CloseMessageBox(() => PdfDLL.CreateIndexPdf(standIn.Server, "sa", "segredo", StandIn.Cnpj, "Linha 1", "Linha 2", "Linha 3", "Linha 4", Out("empty.pdf"), new string[0])));

            PdfReader reader = new PdfReader(Out("index.pdf"));
            Assert.Equal(1, reader.NumberOfPages);
            // A4 in PDF points is 595 by 842.
            Assert.Equal(new[] { 595f, 842f }, new[] { reader.GetPageSize(1).Width, reader.GetPageSize(1).Height });
            Assert.Equal(new[] { 100 }, Helpers.ImageWidths(reader, 1));
            string text = Helpers.PageText(reader, 1);
            foreach (string line in new[] { "Linha 1", "Linha 2", "Linha 3", "Linha 4", "ÍNDICE" })
                Assert.True(float.Parse(Regex.Match(text, @"([\d.]+) -18 Td[^(]*\(" + line + @"\)Tj").Groups[1].Value, CultureInfo.InvariantCulture) > 200, line + " is not centred");
            // Two items must give exactly two bullets.
            Assert.Equal(2, Regex.Matches(text, @"\(•\)Tj").Count);
            Assert.Contains("(Item A)Tj", text);
            Assert.Contains("(Item B)Tj", text);
            string empty = Helpers.PageText(new PdfReader(Out("empty.pdf")), 1);
            Assert.Contains("(ÍNDICE)Tj", empty);
            Assert.DoesNotContain("(•)Tj", empty);
        }

        [Fact]
        public void CreateIndexPdf_shows_a_message_and_writes_nothing_when_no_server_listens()
        {
            // Nothing listens on this port, so the job must show a message ending in " (DLL)" and
            // write no file.
            string shown = Helpers.CloseMessageBox(() => PdfDLL.CreateIndexPdf(NothingListens(), "sa", "segredo", StandIn.Cnpj, "1", "2", "3", "4", Out("index.pdf"), new[] { "Item" }));

            Assert.EndsWith(" (DLL)", shown);
            Assert.False(File.Exists(Out("index.pdf")));
        }
    }
}
