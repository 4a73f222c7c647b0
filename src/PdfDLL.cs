/*
 * Stamps text onto existing PDFs with iTextSharp, builds new index PDFs, and drives signing
 * through helper classes, all exposed as one COM-visible class. The stamping methods follow one
 * pattern: check that the source exists, open a PdfReader and an output FileStream, write through
 * a PdfStamper onto each page's over-content, and on failure close the stream, delete the partial
 * output and show a message box. The reader is closed in a finally block. The signing entry points
 * first load a company logo through Model.Empresas using servidor, usuario and senha, then hand
 * the work to iTextClass. Most methods report errors by message box rather than by throwing, but
 * SignPdfWithCert and SignPdfWithKey let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PDFManager
{
    /// <summary>
    /// The fixed Guid gives the COM class a stable identity for registration. AutoDual generates a
    /// class interface from public instance members, which is why the static methods need instance
    /// wrappers like the one below.
    /// </summary>
    [Guid("D40E31AF-9D35-424D-BA7A-374A51C76429")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PdfDLL : IPdfDLL
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor, even though every other member
        /// is static or forwards to a static method.
        /// </summary>
        public PdfDLL() { }

        /// <summary>
        /// COM callers bound to IPdfDLL reach the static EnumeratePages through this.
        /// </summary>
        void IPdfDLL.EnumeratePages(string pdfFile, string outPdfFile)
        {
            EnumeratePages(pdfFile, outPdfFile);
        }

        /// <summary>
        /// Returns 0 both for a missing file and for a non-PDF extension, so a 0 result does not
        /// tell the caller which case occurred. Exceptions from PdfReader, such as those for an
        /// unreadable PDF, are not caught here.
        /// </summary>
        public static int CountPages([MarshalAs(UnmanagedType.LPWStr)] String pdfFile)
        {
            /// Check file source
            int result = 0;
            if (File.Exists(pdfFile) == false) return result;
            FileInfo file = new FileInfo(pdfFile);
            // Upper-casing makes the test case-insensitive: "a.Pdf" passes, while "a.pdf.bak"
            // fails because only the last extension counts.
            if (file.Extension.ToUpper() != ".PDF") return result;

            /// Operation file
            PdfReader pdfReader = new PdfReader(pdfFile);
            result = pdfReader.NumberOfPages;
            if (pdfReader != null) pdfReader.Close();

            return result;
        }

        /// <summary>
        /// Writes "Pág. i/n" rotated 90 degrees near the lower-left corner of every page into
        /// outPdfFile. Failures show a message box and are not returned to the caller.
        /// </summary>
        public static void EnumeratePages(
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile
            )
        {
            /// Check file source
            if (File.Exists(pdfFile) == false)
            {
                // Returns before any output file is created, so a missing source leaves outPdfFile
                // untouched.
                MessageBox.Show("Arquivo de origem inválido!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            /// Operation source file
            try
            {
                PdfReader pdfReader = new PdfReader(pdfFile);
                // FileMode.Create truncates an existing output file. Because the reader is opened
                // first, an unreadable source fails in the outer catch before this point, and no
                // output is created.
                FileStream pdfStream = new FileStream(outPdfFile, FileMode.Create);
                // The total is read before stamping, so every label uses the original page count.
                Int32 numberOfPages = pdfReader.NumberOfPages;

                /// Edit and save a existing PDF using iTextSharp library
                try
                {
                    // Disposing the stamper writes the modified PDF into pdfStream. Nothing
                    // reaches the output until this block ends.
                    using (PdfStamper pdfStamper = new PdfStamper(pdfReader, pdfStream))
                    {
                        /// Simple text to watermark
                        BaseFont bf = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, false);
                        // Coordinates are in PDF user units from the lower-left corner. With x =
                        // 19, y = 11 and a 90-degree angle, the text runs upward along the left
                        // edge.
                        float footerX = 19;
                        float footerY = 11;
                        float footerAngle = 90;

                        /// Write into PDF pages
                        for (Int32 i = 1; i <= numberOfPages; ++i)
                        {
                            // Over-content is drawn after the page's own content, so existing
                            // content cannot cover the label.
                            PdfContentByte pdfContent = pdfStamper.GetOverContent(i);
                            // Text operators must sit between BeginText and EndText, and the font
                            // must be set before ShowTextAligned or iTextSharp rejects the call.
                            pdfContent.BeginText();
                            pdfContent.SetFontAndSize(bf, 6);
                            // For page 3 of 10 this produces "Pág. 3/10".
                            String pageLabel = "Pág. " + i.ToString() + "/" + numberOfPages.ToString();
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, pageLabel, footerX, footerY, footerAngle);
                            pdfContent.EndText();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The stream is closed first because Windows will not delete a file that still
                    // has an open handle. This leaves no truncated PDF behind.
                    pdfStream.Close();
                    File.Delete(outPdfFile);
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on both the success and failure paths, so the source file's handle is
                    // always released once the reader exists.
                    if (pdfReader != null) pdfReader.Close();
                }
            }
            catch 
            {
                // Catches failures from opening the reader or creating the output stream, and
                // anything thrown inside the inner catch, such as File.Delete failing.
                MessageBox.Show("Falha no processamento do arquivo!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same flow as EnumeratePages, but the label goes on the right edge and may carry a
        /// prefix. Optional lets COM callers omit text, which then arrives as null and adds no
        /// prefix.
        /// </summary>
        public static void LateralEnumeratePages(
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile,
            [MarshalAs(UnmanagedType.LPWStr), Optional] String text
            )
        {
            /// Check file source
            if (File.Exists(pdfFile) == false)
            {
                MessageBox.Show("Arquivo de origem inválido!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            /// Operation source file
            try
            {
                PdfReader pdfReader = new PdfReader(pdfFile);
                FileStream pdfStream = new FileStream(outPdfFile, FileMode.Create);
                Int32 numberOfPages = pdfReader.NumberOfPages;

                /// Edit and save a existing PDF using iTextSharp library
                try
                {
                    using (PdfStamper pdfStamper = new PdfStamper(pdfReader, pdfStream))
                    {
                        /// Simple text to watermark
                        BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                        float footerX;
                        // y = 20 sets the label's distance from the bottom, and footerMargin is
                        // the inset from each page's right edge.
                        float footerY = 20f;
                        float footerMargin = 15;
                        float footerAngle = 90f;

                        // Each page's right edge comes from its rotated size, so landscape or
                        // rotated pages still get the label inside their own right border.
                        /// Write into PDF pages
                        for (Int32 i = 1; i <= numberOfPages; ++i)
                        {
                            PdfContentByte pdfContent = pdfStamper.GetOverContent(i);
                            // GetRight(15) is the right edge minus 15, so a 595-wide portrait page
                            // gives x = 580 and an 842-wide landscape page gives x = 827.
                            footerX = pdfReader.GetPageSizeWithRotation(i).GetRight(footerMargin);
                            pdfContent.BeginText();
                            pdfContent.SetFontAndSize(bf, 6);
                            // With text "Contrato" on page 2 of 5 the label becomes "Contrato -
                            // PÁGINA: 2 DE 5". Null or empty text gives "PÁGINA: 2 DE 5".
                            String pageLabel = !String.IsNullOrEmpty(text) ? text + " - "  : "";
                            pageLabel = pageLabel + "PÁGINA: " + i.ToString() + " DE " + numberOfPages.ToString();
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, pageLabel, footerX, footerY, footerAngle);
                            pdfContent.EndText();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same cleanup as in EnumeratePages: close, then delete the partial output,
                    // then report.
                    pdfStream.Close();
                    File.Delete(outPdfFile);
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    if (pdfReader != null) pdfReader.Close();
                }
            }
            catch 
            {
                MessageBox.Show("Falha no processamento do arquivo!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stamps a validation sentence containing url_validation and key_file along the right edge
        /// of every page. key_file is inserted as given, and null yields nothing after "chave: ".
        /// </summary>
        public static void WriteKeyInPages(
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String key_file
            )
        {
            /// Check file source
            if (File.Exists(pdfFile) == false)
            {
                MessageBox.Show("Arquivo de origem inválido!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            /// Operation source file
            try
            {
                PdfReader pdfReader = new PdfReader(pdfFile);
                FileStream pdfStream = new FileStream(outPdfFile, FileMode.Create);
                Int32 numberOfPages = pdfReader.NumberOfPages;

                /// Edit and save a existing PDF using iTextSharp library
                try
                {
                    using (PdfStamper pdfStamper = new PdfStamper(pdfReader, pdfStream))
                    {
                        /// Simple text to watermark
                        BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                        // rightMargin is the x position and bottomMargin is the y position;
                        // rotation 90 makes the sentence run upward.
                        float rightMargin;
                        float bottomMargin = 15;
                        float rotation = 90;

                        /// Write into PDF pages
                        for (Int32 i = 1; i <= numberOfPages; ++i)
                        {
                            PdfContentByte pdfContent = pdfStamper.GetOverContent(i);
                            // Right - 15 matches GetRight(15) in LateralEnumeratePages; a 595-wide
                            // page gives x = 580.
                            rightMargin = pdfReader.GetPageSizeWithRotation(i).Right - 15f;
                            pdfContent.BeginText();
                            pdfContent.SetFontAndSize(bf, 7);
                            // The sentence does not depend on i, so the same text is written on
                            // every page.
                            String keyData = "Documento poderá ser autenticado em " + Classes.Constants.url_validation + " utilizando a chave: " + key_file;
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, keyData, rightMargin, bottomMargin, rotation);
                            pdfContent.EndText();
                        }
                    }
                }
                catch (Exception ex)
                {
                    pdfStream.Close();
                    File.Delete(outPdfFile);
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    if (pdfReader != null) pdfReader.Close();
                }
            }
            catch 
            {
                MessageBox.Show("Falha no processamento do arquivo!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the arguments to a fixed log file, loads the company logo, lets the user pick a
        /// time-valid certificate from the current user's personal store whose subject matches
        /// usuario, and passes it to iTextClass. Returns the '|'-separated string from iTextClass,
        /// or "" when no certificate is chosen. There is no try block, so I/O, store and validation
        /// errors reach the caller.
        /// </summary>
        public static string SignPdfWithCert(
            [MarshalAs(UnmanagedType.LPWStr)] String servidor,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario,
            [MarshalAs(UnmanagedType.LPWStr)] String senha,
            [MarshalAs(UnmanagedType.LPWStr)] String empresa,
            bool nova_pagina,
            int assinaturas,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_data,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_chave,
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile
            )
        {
            // Overwrites the log on each call; if the folder does not exist, the StreamWriter
            // constructor throws to the caller.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(@"C:\SELVANOR\Temp\Test1.txt")) 
            {
                //escreve no arquivo usando o objeto file
                file.WriteLine(servidor);
                file.WriteLine(usuario);
                // senha is never written; a fixed mask line takes its place so the following lines
                // keep their positions.
                file.WriteLine("********");
                file.WriteLine(empresa);
                file.WriteLine(anexo_data);
                file.WriteLine(anexo_chave);
                file.WriteLine(pdfFile);
                file.WriteLine(outPdfFile);
            }

            byte[] imagem = null;

            String data = "";
            // The second argument true opens the same file for appending, so these trace lines
            // follow the argument dump.
            System.IO.StreamWriter logfile = new System.IO.StreamWriter(@"C:\SELVANOR\Temp\Test1.txt", true);
            logfile.WriteLine("declarou imagem");

            logfile.WriteLine("declarou strings");

            logfile.WriteLine("declarou CertData");

            logfile.WriteLine(outPdfFile);
            logfile.Close();

            Model.Empresas objEmpresa = new Model.Empresas(servidor, usuario, senha);
            // The logo may be null or empty; it is passed on unchanged to iTextClass.SignPdfCert.
            imagem = objEmpresa.GetLogoEmpresa(empresa);

            // "MY" is the personal certificate store, and OpenExistingOnly avoids creating the
            // store if it does not exist.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            // FindByTimeValid with DateTime.Now drops expired and not-yet-valid certificates, and
            // validOnly true also drops those that fail validation.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            // Closing the store does not invalidate the collection Find already returned.
            store.Close();
            X509Certificate2Collection result = new X509Certificate2Collection();

            // With null or empty usuario, result stays empty, the dialog lists nothing, and the
            // method returns "".
            if (!String.IsNullOrEmpty(usuario))
                result.AddRange(found.Find(X509FindType.FindBySubjectName, usuario, true));

            // SingleSelection returns at most one certificate; cancelling returns an empty
            // collection, so the loop body never runs.
            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(result, "Certificados Instalados",
            "Selecione um certificado na lista abaixo.", X509SelectionFlag.SingleSelection);

            // Get a collection of X509Certificate2 objects from the X509Certificate2Enumerator object.
            X509Certificate2Enumerator en = scollection.GetEnumerator();

            // Display the first X509Certificate2 object from the collection.
            while (en.MoveNext())
            {
                X509Certificate2 x509 = en.Current;

                // A missing or non-PDF pdfFile makes no signing call; CertData supplies the result
                // for the chosen certificate instead.
                if (System.IO.File.Exists(pdfFile) == false)
                    data = iTextClass.CertData(x509, anexo_chave);
                else
                {
                    if (Path.GetExtension(pdfFile).ToUpper() == ".PDF")
                        data = iTextClass.SignPdfCert(x509, pdfFile, outPdfFile, imagem, nova_pagina, assinaturas, anexo_chave, anexo_data);
                    else
                        data = iTextClass.CertData(x509, anexo_chave);
                }

                // The third '|' field must be non-empty: "a|b||c" throws the exception below. Data
                // with fewer than three fields makes the index itself throw.
                string[] values = data.Split('|');

                if (values[2] == "")
                    throw new Exception("CNPJ/CPF do certificado não retornado!");
            }
            
            // With single selection, this is the one certificate's result, or "" if none was
            // selected.
            return data;
        }

        /// <summary>
        /// Signs by access key rather than by certificate and returns nothing. A non-PDF extension
        /// makes the call do nothing without any message, and errors from Model.Empresas or
        /// iTextClass.SignPdfKey propagate because there is no try block.
        /// </summary>
        public static void SignPdfWithKey(
            [MarshalAs(UnmanagedType.LPWStr)] String servidor,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario,
            [MarshalAs(UnmanagedType.LPWStr)] String senha,
            [MarshalAs(UnmanagedType.LPWStr)] String empresa,
            bool nova_pagina,
            int assinaturas,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario_nome,
            [MarshalAs(UnmanagedType.LPWStr)] String chave,
            [MarshalAs(UnmanagedType.LPWStr)] String chave_data,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_data,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_chave,
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile
            )
        {
            /// Check file source
            if (File.Exists(pdfFile) == false)
            {
                MessageBox.Show("Arquivo de origem inválido! (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The comparison is case-insensitive, as in CountPages.
            if (Path.GetExtension(pdfFile).ToUpper() == ".PDF")
            {
                Model.Empresas objEmpresa = new Model.Empresas(servidor, usuario, senha);
                Byte[] imagem = objEmpresa.GetLogoEmpresa(empresa);
    
                // The argument order here differs from this method's own parameters: usuario and
                // usuario_nome come first and chave, chave_data come last. Keep the two lists
                // matched when either signature changes.
                iTextClass.SignPdfKey(usuario,
                                        usuario_nome,
                                        pdfFile,
                                        outPdfFile,
                                        imagem,
                                        nova_pagina,
                                        assinaturas,
                                        anexo_chave,
                                        anexo_data,
                                        chave,
                                        chave_data);
            }
        }

        /// <summary>
        /// Performs the key signature inline with a caller-supplied logo: optionally appends a
        /// signature page with logo, QR code, header and separator, writes the key block on the
        /// last page, then relabels every page.
        /// </summary>
        public static void SignPdfWithKeyOld(
            [MarshalAs(UnmanagedType.LPWStr)] String pdfFile,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile,
            Byte[] imagem,
            bool nova_pagina,
            int assinaturas,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario_nome,
            [MarshalAs(UnmanagedType.LPWStr)] String chave,
            [MarshalAs(UnmanagedType.LPWStr)] String chave_data,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_data,
            [MarshalAs(UnmanagedType.LPWStr)] String anexo_chave
            )
        {
            /// Check file source
            if (File.Exists(pdfFile) == false)
            {
                MessageBox.Show("Arquivo de origem inválido! (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            /// Operation source file
            try
            {
                PdfReader pdfReader = new PdfReader(pdfFile);
                FileStream pdfStream = new FileStream(outPdfFile, FileMode.Create);
                Int32 numberOfPages = pdfReader.NumberOfPages;
                // Reused for each page label in the final loop.
                string data;

                /// Edit and save a existing PDF using iTextSharp library
                try
                {
                    // Append mode keeps the certificate signatures already in the file valid.
                    using (PdfStamper pdfStamper = new PdfStamper(pdfReader, pdfStream, '\0', true))
                    {
                        /// Simple text to watermark
                        BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                        // Page 1's size drives the geometry of the inserted page and of the key
                        // block, even when the last page has a different size.
                        Rectangle pageSize = pdfReader.GetPageSize(1);
                        // GetTop(50) is the top edge minus 50; for A4 (842 high) this is 792.
                        float topMargin = pageSize.GetTop(50);
                        float boderWidth = 21f;
                        Image img = null;

                        /// Insert a new page in PDF with background image
                        if (nova_pagina == true)
                        {
                            // On A4 the logo sits at (21, 742) and, scaled to 100 by 70, reaches
                            // up to 812.
                            if (imagem != null && imagem.Length > 0)
                            {
                                img = Image.GetInstance(new System.IO.MemoryStream(imagem));
                                img.SetAbsolutePosition(boderWidth, topMargin - 50);
                                img.ScaleAbsolute(100, 70);
                            }
                            
                            // Incrementing first makes InsertPage append after the last page, and
                            // from here on numberOfPages counts the new page, so the key block and
                            // labels include it.
                            numberOfPages++;
                            BaseColor color = new BaseColor(97, 123, 149);

                            pdfStamper.InsertPage(numberOfPages, pageSize);
                            PdfContentByte pdfContent = pdfStamper.GetOverContent(numberOfPages);

                            if (img != null) 
                                pdfContent.AddImage(img);

                            // The QR code encodes url_validation plus "?txtChave=" and anexo_chave
                            // without escaping.
                            Image qrCode = new iTextSharp.text.pdf.BarcodeQRCode(Classes.Constants.url_validation + "?txtChave=" + anexo_chave, 100, 100, null).GetImage();
                            qrCode.ScaleAbsolute(70, 70);
                            // Mirrors the logo at the right border: on A4, x = 595 - 21 - 70 = 504
                            // and y = 742.
                            qrCode.SetAbsolutePosition(pageSize.Width - boderWidth - 70, topMargin - 50);
                            pdfContent.AddImage(qrCode);

                            pdfContent.BeginText();
                            pdfContent.SetFontAndSize(bf, 12);
                            // x = 21 + 101 = 122 starts the text just right of the 100-wide logo;
                            // on A4 the three lines fall at y = 792, 772 and 752.
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, "Página de assinaturas do Anexo", boderWidth + 101, topMargin, 0);
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, "Data do Anexo: " + anexo_data, boderWidth + 101, topMargin - 20f, 0);
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, "Chave do Anexo: " + anexo_chave, boderWidth + 101, topMargin - 40f, 0);
                            pdfContent.SetFontAndSize(bf, 9);
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, "O documento poderá ser validado no seguinte endereço: " + Classes.Constants.url_validation, boderWidth, topMargin - 60f, 0);
                            pdfContent.EndText();
                            pdfContent.SetColorStroke(color);
                            // On A4 the separator lies at 842 - 120 = 722, which is 20 below the
                            // bottom of the logo and QR code.
                            pdfContent.MoveTo(boderWidth, pageSize.Height - 50 - 70);
                            pdfContent.LineTo(pageSize.Width - boderWidth, pageSize.Height - 50 - 70);
                            pdfContent.Stroke();
                        }

                        // Both branches give assinaturas + 1: 0 becomes 1 and 2 becomes 3, making
                        // this block the next slot after the existing signatures.
                        assinaturas = assinaturas == 0 ? 1 : assinaturas + 1;
                        float signatureHeight = 40;
                        float keyData_y = topMargin - 60;

                        // On A4 keyData_y starts at 732. One slot gives 732 - 40 = 692. Three
                        // slots give 732 - 120 - 30 = 582, and the block's four lines then run
                        // down to 552.
                        keyData_y = keyData_y - (assinaturas * signatureHeight);
                        if (assinaturas > 1)
                            keyData_y = keyData_y - (assinaturas * 10);

                        // Without nova_pagina this is the original last page, so the block is
                        // drawn over whatever content that page already has.
                        PdfContentByte signatureContent = pdfStamper.GetOverContent(numberOfPages);
                        signatureContent.BeginText();
                        signatureContent.SetFontAndSize(bf, 9);
                        signatureContent.ShowTextAligned(Element.ALIGN_LEFT, "Assinado com chave de acesso de ", boderWidth, keyData_y, 0);
                        signatureContent.ShowTextAligned(Element.ALIGN_LEFT, usuario_nome + " " + usuario, boderWidth, keyData_y - 10, 0);
                        signatureContent.ShowTextAligned(Element.ALIGN_LEFT, "Chave de Acesso: " + chave, boderWidth, keyData_y - 20, 0);
                        signatureContent.ShowTextAligned(Element.ALIGN_LEFT, "Data da Chave: " + chave_data, boderWidth, keyData_y - 30, 0);
                        signatureContent.EndText();

                        /// Write into PDF pages
                        for (Int32 i = 1; i <= numberOfPages; ++i)
                        {
                            PdfContentByte pdfContent = pdfStamper.GetOverContent(i);
                            pdfContent.BeginText();
                            pdfContent.SetFontAndSize(bf, 6);
                            data = "Pág. " + i.ToString() + "/" + numberOfPages.ToString();
                            pdfContent.ShowTextAligned(Element.ALIGN_LEFT, data, 19, 11, 90);
                            pdfContent.EndText();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same cleanup as the other stamping methods, with " (DLL)" appended to
                    // identify the source of the message.
                    pdfStream.Close();
                    File.Delete(outPdfFile);
                    MessageBox.Show(ex.Message + " (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    if (pdfReader != null) pdfReader.Close();
                }
            }
            catch 
            {
                MessageBox.Show("Falha na assinatura do arquivo! (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a new A4 PDF containing the logo, a centered four-line header, the title "ÍNDICE"
        /// and a bulleted list of items. items arrives from COM as a SafeArray of BSTR strings.
        /// </summary>
        public static void CreateIndexPdf(
            [MarshalAs(UnmanagedType.LPWStr)] String servidor,
            [MarshalAs(UnmanagedType.LPWStr)] String usuario,
            [MarshalAs(UnmanagedType.LPWStr)] String senha,
            [MarshalAs(UnmanagedType.LPWStr)] String empresa,
            [MarshalAs(UnmanagedType.LPWStr)] String linha1,
            [MarshalAs(UnmanagedType.LPWStr)] String linha2,
            [MarshalAs(UnmanagedType.LPWStr)] String linha3,
            [MarshalAs(UnmanagedType.LPWStr)] String linha4,
            [MarshalAs(UnmanagedType.LPWStr)] String outPdfFile,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
        String[] items)
        {
            /// Operation source file
            try
            {
                byte[] imagem;
                Image img = null;
                float boderWidth = 21f;

                /// Create of new iTextSharp document
                FileStream pdfStream = new FileStream(outPdfFile, FileMode.Create);

                try
                {
                    // Margins are 25 left and right and 30 top and bottom.
                    Document pdfDocument = new Document(iTextSharp.text.PageSize.A4, 25, 25, 30, 30);
                    PdfWriter pdfWriter = PdfWriter.GetInstance(pdfDocument, pdfStream);
                    BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
                    // Bold 12-point type is used for both the header and the title.
                    Font headerFont = new Font(bf, 12, Font.BOLD);

                    /// Open document
                    pdfDocument.Open();
                    // Fetched after Open, so a failure here goes to the inner catch, which deletes
                    // the partially written file.
                    Model.Empresas objEmpresa = new Model.Empresas(servidor, usuario, senha);
                    imagem = objEmpresa.GetLogoEmpresa(empresa);
                    // Document.GetTop measures from the top margin: on A4, 842 - 30 - 50 = 762,
                    // which puts the logo at (21, 712).
                    float topMargin = pdfDocument.GetTop(50);

                    if (imagem != null && imagem.Length > 0)
                    {
                        img = Image.GetInstance(new System.IO.MemoryStream(imagem));
                        img.SetAbsolutePosition(boderWidth, topMargin - 50);
                        img.ScaleAbsolute(100, 70);
                    }

                    /// Add text on document [Cabecalho]
                    BaseColor color = new BaseColor(97, 123, 149);

                    if (img != null)
                        pdfDocument.Add(img);

                    /// Create Paragraph
                    Paragraph p = new Paragraph(new Chunk(linha1 + Environment.NewLine +
                                                          linha2 + Environment.NewLine +
                                                          linha3 + Environment.NewLine +
                                                          linha4 + Environment.NewLine, headerFont));

                    // Null lines concatenate as empty strings and appear as blank lines in the
                    // header.
                    p.Alignment = Element.ALIGN_CENTER;
                    pdfDocument.Add(p);
                    p = new Paragraph(new Chunk("ÍNDICE", headerFont));
                    p.Alignment = Element.ALIGN_CENTER;
                    pdfDocument.Add(p);
                    // false makes the list unnumbered; 20 is the indent reserved for each symbol.
                    iTextSharp.text.List lst = new iTextSharp.text.List(false, 20f);

                    // An empty array produces a document with only the header and title; a null
                    // array throws here and is handled by the inner catch.
                    if (items.Length > 0)
                    {
                        lst.SetListSymbol("•");
                        lst.IndentationLeft = 20f;
                        foreach (String item in items)
                            lst.Add(new ListItem(item));

                        pdfDocument.Add(lst);
                    }

                    /// Close document
                    pdfDocument.Close();
                    // The document is closed before the writer, and both before the stream, so all
                    // content is flushed to the file first.
                    pdfWriter.Close();
                    pdfStream.Close();
                }
                catch (Exception ex)
                {
                    pdfStream.Close();
                    File.Delete(outPdfFile);
                    MessageBox.Show(ex.Message + " (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on both paths; calling Close again on an already closed FileStream has
                    // no effect.
                    if (pdfStream != null) pdfStream.Close();
                }
            }
            catch
            {
                // Catches a failure to create the output stream. The message text is the same one
                // the signing methods use.
                MessageBox.Show("Falha na assinatura do arquivo! (DLL)", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
