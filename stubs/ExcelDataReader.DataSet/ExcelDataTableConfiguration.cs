// Stand-in for the ExcelDataReader.DataSet package, which no registry here serves.
namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }
}
