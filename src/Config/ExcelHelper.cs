using System;
using System.Collections.Generic;
using System.Data;

namespace SolmeRo.Config
{
    /// <summary>
    /// The account sheet of the config wizard as an Excel workbook.
    /// </summary>
    class ExcelHelper
    {
        public bool ExportExcel(string file)
        {
            throw new NotImplementedException();
        }

        public DataTable ImportExcel(string file)
        {
            throw new NotImplementedException();
        }

        public List<string> getRepData(DataTable data)
        {
            throw new NotImplementedException();
        }

        public List<Account> toAccountList(DataTable data)
        {
            throw new NotImplementedException();
        }
    }
}
