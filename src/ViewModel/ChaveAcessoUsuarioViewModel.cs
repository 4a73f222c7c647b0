/*
 * Plain property bag pairing a company and user code with an integer key, its date, a boolean
 * status and a validity string.
 */
using System;

namespace PDFManager.ViewModel
{
    public class ChaveAcessoUsuarioViewModel
    {
        public string EMP_CNPJ { get; set; }
        public string USU_CODIGO { get; set; }
        public int USU01_CHAVE { get; set; }
        public DateTime USU01_DATA { get; set; }
        public bool USU01_STATUS { get; set; }
        public string USU01_VALIDO { get; set; }
    }
}
