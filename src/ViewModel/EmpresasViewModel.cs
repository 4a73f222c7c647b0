/*
 * Plain property bag for a company: CNPJ, full and short names, and logo bytes.
 */
namespace PDFManager.ViewModel
{
    public class EmpresasViewModel
    {
        public string EMP_CNPJ { get; set; }
        public string EMP_NOME { get; set; }
        public string EMP_NOME_ABREV { get; set; }
        public byte[] EMP_LOGO { get; set; }
    }
}
