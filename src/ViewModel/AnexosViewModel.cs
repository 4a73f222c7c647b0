/*
 * Plain property bag for an annex row with column-style names and no logic; ANX_DATA is the only
 * DateTime, and ASSINATURAS and NOVA_PAG are held as strings.
 */
using System;

namespace PDFManager.ViewModel
{
    public class AnexosViewModel
    {
        public int ANX04_ID { get; set; }
        public string EMP_CNPJ { get; set; }
        public int ANX_ID { get; set; }
        public string ANX_DESCRICAO { get; set; }
        public string ANX_ARQUIVO { get; set; }        
        public DateTime ANX_DATA { get; set; }
        public string ANX_CHAVE { get; set; }
        public string ASSINATURAS { get; set; }
        public string NOVA_PAG { get; set; }        
    }
}
