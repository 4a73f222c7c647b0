/*
 * Stamps PDF annex files with signatures in two ways and builds the signer text they show.
 * SignPdfCert makes a real CMS signature with an X509Certificate2 and returns a pipe-separated
 * record of the serial number, the visible text and the part of the certificate CN after its
 * colon. SignPdfKey adds no digital signature; it draws a text block naming a user and access key.
 * Both can first append a signatures page with logo, QR code, heading and page numbers. Each then
 * places its block lower on the last page according to how many signatures came before. ExtractCN
 * and ExtractCnpjCpfFromCN parse the certificate subject for CertData and SignPdfCert.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.qrcode;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using PDFManager.Classes;
using System;
using PDFManager.Model;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;


namespace PDFManager
{
    public class iTextClass
    {
        /// <summary>
        /// Builds the same serial|text|id record as SignPdfCert without touching a PDF, but it
        /// stamps the current local time instead of a signature date. For example, serial 0A1B, CN
        /// "NOME:123" and key K give "0A1B|Assinado com certificado digital de \nNOME:123\nData:
        /// ...\nChave Anexo: K|123".
        /// </summary>
        public static string CertData(X509Certificate2 x509, string chave_anexo)
        {
            string retorno;
            try
            {
                // A subject with no CN makes ExtractCN return null, and ExtractCnpjCpfFromCN then
                // throws NullReferenceException, which is not caught here.
                string extractCnpjCpfFromCN = ExtractCnpjCpfFromCN(ExtractCN(x509.Subject));
                // The zzz specifier appends the local UTC offset, such as -03:00.
                string date = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss zzz");
                StringBuilder sb = new StringBuilder();
                sb.Append("Assinado com certificado digital de ").Append('\n');
                sb.Append(ExtractCN(x509.Subject)).Append('\n');
                sb.Append("Data: ").Append(date).Append('\n');
                sb.Append("Chave Anexo: ").Append(chave_anexo);

                // Callers that split on '|' get exactly three fields only while neither the CN nor
                // the annex key contains '|'.
                retorno = x509.SerialNumber + "|"
                               + sb.ToString() + "|"
                               + extractCnpjCpfFromCN;
            }
            catch (CryptographicException)
            {
                // Only CryptographicException is translated, and the original exception and its
                // stack are dropped.
                throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
            }
            return retorno;
        }

        /// <summary>
        /// Insere informações de assinatura digital no Anexo de Empenho com certificado digital
        /// </summary>
        public static string SignPdfCert(X509Certificate2 x509, string pdfFile, string outPdfFile, byte[] imagem, bool nova_pagina, int assinaturas, string anexo_chave, string anexo_data)
        {
            string retorno = "";
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                // FileMode.Create truncates any existing file at outPdfFile.
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int paginas = reader.NumberOfPages;
                // With append set to true, CreateSignature writes an incremental update, so
                // signatures already in pdfFile stay valid; '\0' keeps the input's PDF version.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);
                BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                // All layout is measured from page 1. y starts 50 points below its top and x is a
                // 21-point left margin, so an 842-point-tall page gives y = 792.
                iTextSharp.text.Rectangle r = reader.GetPageSize(1);
                float y = r.GetTop(50);
                float x = 21;
                Image img = null;
                try
                {
                    X509CertificateParser cp = new X509CertificateParser();
                    // The chain holds only the signer certificate, converted to BouncyCastle form
                    // from its DER bytes, so no intermediate certificates are embedded.
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]
                        {                        
                            cp.ReadCertificate(x509.RawData)
                        };
                    // Signing uses the certificate's private key with SHA-256, so x509 must carry
                    // a usable private key.
                    IExternalSignature pks = new X509Certificate2Signature(x509, "SHA-256");

                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    string extractCnpjCpfFromCN = ExtractCnpjCpfFromCN(ExtractCN(x509.Subject));
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Assinado com certificado digital de ").Append('\n');
                    sb.Append(ExtractCN(x509.Subject)).Append('\n');
                    // SignDate is the date the signature will record, so the returned record and
                    // the visible text show the same timestamp.
                    sb.Append("Data: ").Append(sap.SignDate.ToString("dd/MM/yyyy HH:mm:ss zzz")).Append('\n');
                    sb.Append("Chave Anexo: ").Append(anexo_chave);
                    retorno =  x509.SerialNumber + "|"
                                   + sb.ToString() + "|"
                                   + extractCnpjCpfFromCN;

                    // The new page copies page 1's size and goes after the last page. On an
                    // 842-point page the logo spans 742 to 812, the heading lines sit at 792, 772
                    // and 752, the URL line at 732 and the grey rule at 722.
                    if (nova_pagina)
                    {
                        if (imagem != null)
                        {
                            img = iTextSharp.text.Image.GetInstance(new MemoryStream(imagem));
                            img.SetAbsolutePosition(x, y - 50);
                            img.ScaleAbsolute(100, 70);
                        }
                        // From here paginas is both the number of the inserted page and the total
                        // shown in the footers.
                        paginas++;
                        BaseColor gris = new BaseColor(97, 123, 149);                        
                        stamper.InsertPage(paginas, r);
                        PdfContentByte cb = stamper.GetOverContent(paginas);
                        if (img != null)
                        {
                            cb.AddImage(img);
                        }

                        // The QR code encodes the validation URL with the annex key as the
                        // txtChave parameter and sits at the right margin, level with the logo.
                        Image qrCode = new BarcodeQRCode(Constants.url_validation + "?txtChave=" + anexo_chave, 100, 100, null).GetImage();
                        qrCode.ScaleAbsolute(70, 70);
                        qrCode.SetAbsolutePosition(r.Width - x - 70, y - 50);
                        cb.AddImage(qrCode);

                        cb.BeginText();
                        cb.SetFontAndSize(bf, 14);

                        // Heading text starts at x + 101, just right of the 100-point-wide logo.
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Página de assinaturas do Anexo", x + 101, y, 0);
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data do Anexo: " + anexo_data, x + 101, y - 20, 0);
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + anexo_chave, x + 101, y - 40, 0);

                        cb.SetFontAndSize(bf, 10);                        
                        cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "O documento poderá ser validado no seguinte endereço: " + Constants.url_validation, x, y - 60, 0);

                        cb.EndText();

                        cb.SetColorStroke(gris);
                        cb.MoveTo(x, r.Height - 50 - 70);
                        cb.LineTo(r.Width - x, r.Height - 50 - 70);
                        cb.Stroke();

                        float bottomMargin = 15; int rotation = 0;
                        // Every page, the new one included, gets a "Pág. k/n" footer 60 points
                        // left of its right edge and 15 points above the bottom, using that page's
                        // rotated size.
                        for (int k = 1; k <= paginas; ++k)
                        {
                            PdfContentByte over = stamper.GetOverContent(k);
                            r = reader.GetPageSizeWithRotation(k);
                            // x is overwritten here, which is why it is reset to 21 before the
                            // signature box is placed.
                            x = r.GetRight(60);
                            over.BeginText();
                            over.SetFontAndSize(bf, 6);
                            string text = "Pág. " + k.ToString() + "/" + paginas.ToString();
                            over.ShowTextAligned(PdfContentByte.ALIGN_LEFT, text, x, bottomMargin, rotation);
                            over.EndText();
                        }
                    }

                    //Inserir assinatura

                    assinaturas = assinaturas == 0 ? 1 : assinaturas + 1;

                    // assinaturas now holds this signature's ordinal, which is always one more
                    // than the count passed in: 0 gives 1 and 2 gives 3.
                    float signatureHeight = 40;
                    x = 21;
                    y = y - 60;
                    // y still comes from page 1. Each ordinal moves the box 40 points lower, plus
                    // 10 points per ordinal from the second on. On an 842-point page ordinal 1
                    // spans 652 to 692, ordinal 2 spans 592 to 632 and ordinal 3 spans 542 to 582.
                    y = y - assinaturas * signatureHeight;
                    if (assinaturas > 1)
                    {
                        y = y - assinaturas * 10;
                    }
                    // The field name follows the ordinal, so ordinal 3 yields "Assinatura 3".
                    string assinatura = "Assinatura " + assinaturas.ToString();                    
                    sap.Layer2Font = new Font(Font.HELVETICA, 7);
                    sap.Layer2Text = sb.ToString();
                    // The box runs from x = 21 to x = 290 on the last page, which is the inserted
                    // page when nova_pagina is true.
                    sap.SetVisibleSignature(new iTextSharp.text.Rectangle(x, y - signatureHeight, 290, y), paginas, assinatura);
                    // Description rendering shows only Layer2Text, in 7-point Helvetica, with no
                    // graphic.
                    sap.Render = PdfSignatureAppearance.SignatureRender.Description;

                    // Signs as detached CMS with no CRL, OCSP or timestamp, and 0 lets iText
                    // estimate the signature size. This call completes the signed output.
                    MakeSignature.SignDetached(sap, pks, chain, null, null, null, 0, CryptoStandard.Cms);
                }
                catch (Exception)
                {

                    // A failed signing leaves no partial output file behind: the output is closed
                    // first, and the stamper, which cannot close unsigned, is not closed below.
                    fout.Close();
                    stamper = null;
                    File.Delete(outPdfFile);
                    throw;
                }
                finally
                {
                    // The reader is closed on both success and failure.
                    if (reader != null)
                    {
                        reader.Close();
                    }

                    if (stamper != null)
                    {
                        stamper.Close();
                    }

                    if (fout != null)
                    {
                        fout.Close();
                    }
                }
            }
            catch (CryptographicException)
            {
                // A CryptographicException from signing reaches this point through the inner
                // rethrow and is replaced by a fixed message.
                throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
            }
            catch (Exception e)
            {
                // Any other failure is rethrown as a plain Exception that keeps only its message,
                // so callers cannot tell I/O errors from PDF errors by type.
                throw new Exception(e.Message);
            }
            // Reached only after the signature has been written.
            return retorno;
        }

        /// <summary>
        /// Insere informação de assinatura com chave de acesso no Anexo de Empenho
        /// </summary>
        public static void SignPdfKey(string usuario, string usuario_nome, string pdfFile, string outPdfFile, byte[] imagem, bool nova_pagina, int assinaturas, string anexo_chave, string anexo_data,
                                string chave, string chave_data)
        {
            // Failures are reported in message boxes instead of being thrown, so the caller gets
            // no result and no exception.
            try
            {
                // If opening the input or creating the output fails, control jumps to the outer
                // catch and its generic dialog.
                PdfReader reader = new PdfReader(pdfFile);
                FileStream fout = new FileStream(outPdfFile, FileMode.Create);
                int paginas = reader.NumberOfPages;
                try
                {
                    try
                    {
                        // Append mode keeps the certificate signatures already in the file valid.
                        PdfStamper stamper = new PdfStamper(reader, fout, '\0', true);
                        try
                        {
                            BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                            iTextSharp.text.Rectangle r = reader.GetPageSize(1);
                            float y = r.GetTop(50);
                            float x = 21;
                            iTextSharp.text.Image img = null;

                            if (nova_pagina)
                            {
                                // Unlike SignPdfCert, an empty image array is also skipped here.
                                if (imagem != null && imagem.Length > 0)
                                {
                                    img = iTextSharp.text.Image.GetInstance(new MemoryStream(imagem));
                                    img.SetAbsolutePosition(x, y - 50);
                                    img.ScaleAbsolute(100, 70);
                                }

                                paginas++;
                                BaseColor gris = new BaseColor(97, 123, 149);                               
                                // As in SignPdfCert, the page copies page 1's size and paginas
                                // becomes both its number and the total used by the footers.
                                stamper.InsertPage(paginas, r);
                                PdfContentByte cb = stamper.GetOverContent(paginas);
                                if (img != null)
                                {
                                    cb.AddImage(img);
                                }

                                Image qrCode = new BarcodeQRCode(Constants.url_validation + "?txtChave=" + anexo_chave, 100, 100, null).GetImage();
                                qrCode.ScaleAbsolute(70, 70);
                                qrCode.SetAbsolutePosition(r.Width - x - 70, y - 50);
                                cb.AddImage(qrCode);

                                cb.BeginText();
                                // Helvetica at 12 and 9 points replaces the 14- and 10-point Times
                                // Roman used by SignPdfCert, while the positions stay the same.
                                cb.SetFontAndSize(bf, 12);

                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Página de assinaturas do Anexo", x + 101, y, 0);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data do Anexo: " + anexo_data, x + 101, y - 20, 0);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave do Anexo: " + anexo_chave, x + 101, y - 40, 0);

                                cb.SetFontAndSize(bf, 9);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "O documento poderá ser validado no seguinte endereço: " + Constants.url_validation, x, y - 60, 0);

                                cb.EndText();

                                cb.SetColorStroke(gris);
                                cb.MoveTo(x, r.Height - 50 - 70);
                                cb.LineTo(r.Width - x, r.Height - 50 - 70);
                                cb.Stroke();


                                float bottomMargin = 15; int rotation = 0;
                                // Every page, the new one included, gets the same "Pág. k/n"
                                // footer as in SignPdfCert.
                                for (int k = 1; k <= paginas; ++k)
                                {
                                    PdfContentByte over = stamper.GetOverContent(k);
                                    r = reader.GetPageSizeWithRotation(k);
                                    x = r.GetRight(60);
                                    over.BeginText();
                                    over.SetFontAndSize(bf, 6);
                                    string text = "Pág. " + k.ToString() + "/" + paginas.ToString();
                                    over.ShowTextAligned(PdfContentByte.ALIGN_LEFT, text, x, bottomMargin, rotation);
                                    over.EndText();
                                }
                            }

                            //Inserir assinatura
                            x = 21;
                            // Same ordinal and offset rules as SignPdfCert, so a key block starts
                            // where the certificate box of that ordinal would start: y = 692 for
                            // ordinal 1 on an 842-point page.
                            assinaturas = assinaturas == 0 ? 1 : assinaturas + 1;
                            float signatureHeight = 40;                        
                            y = y - 60;
                            y = y - assinaturas * signatureHeight;
                            if (assinaturas > 1)
                            {
                                y = y - assinaturas * 10;
                            }
                            // The text goes on the last page in four lines, 10 points apart, from
                            // y down to y - 30.
                            PdfContentByte signatureContent = stamper.GetOverContent(paginas);
                            signatureContent.BeginText();
                            signatureContent.SetFontAndSize(bf, 9);
                            signatureContent.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Assinado com chave de acesso de ", x, y, 0);
                            signatureContent.ShowTextAligned(PdfContentByte.ALIGN_LEFT, usuario_nome + " " + usuario, x, y - 10, 0);
                            signatureContent.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Chave de Acesso: " + chave, x, y - 20, 0);
                            signatureContent.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Data da Chave: " + chave_data, x, y - 30, 0);
                            signatureContent.EndText();                   
                        }
                        finally
                        {
                            if (stamper != null)
                            {
                                // Dispose closes the stamper and writes the output. It runs even
                                // after a failure, before the catch below deletes the file.
                                stamper.Dispose();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // On a stamping failure the output is closed and deleted and a message is
                        // shown, but the method still returns normally.
                        fout.Close();
                        File.Delete(outPdfFile);
                        MessageBox.Show(e.Message + " (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    // The reader is closed whether stamping succeeded or not.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            catch
            {
                // Reached when opening either file fails or when the cleanup itself throws, and
                // the dialog does not show the cause.
                MessageBox.Show("Falha na assinatura do arquivo! (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Splits the distinguished name on commas, then each part on '=', and returns the trimmed
        /// value of the first part whose name is CN in any case, or null if none is. For "O=X,
        /// CN=NOME:123" it returns "NOME:123". A comma inside a value splits that value, and a part
        /// with no '=' throws IndexOutOfRangeException.
        /// </summary>
        public static String ExtractCN(String dn)
        {
            string[] dnSplitted = dn.Split(new char[] { ',' });
            foreach (string subString in dnSplitted)
            {
                string[] nameValue = subString.Split(new char[] { '=' });
                string name = nameValue[0].Trim().ToUpper();
                string value = nameValue[1].Trim();
                if (name == "CN")
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Returns the text after the colon only when the CN has exactly one colon; otherwise it
        /// returns an empty string. "NOME:123" gives "123", while "NOME" and "A:B:C" both give "".
        /// A null cn throws NullReferenceException.
        /// </summary>
        public static string ExtractCnpjCpfFromCN(string cn)
        {
            char[] delimiters = new char[] { ':' };
            string[] cnValues = cn.Split(delimiters);

            if (cnValues.Length == 2)
                return cnValues[1];

            return "";
        }
    }
}
