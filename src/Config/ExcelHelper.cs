using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace SolmeRo.Config
{
    /// <summary>
    /// The account sheet of the config wizard as an Excel workbook.
    /// </summary>
    class ExcelHelper
    {
        /// <summary>
        /// The account grid's columns, in order; the sheet's header row names them so.
        /// </summary>
        private static readonly string[] COLUMNS =
        {
            "FileName", "DisplayName", "SipAccount", "SipPasswd", "SipServer", "SipPort",
            "BackUpSipServer", "BackUpSipSrvPort", "LocalDomain", "Ip", "HotLineNum", "MwiNum"
        };

        /// <summary>
        /// Writes an empty sheet for the user to fill in: .xls as the old format, any other
        /// extension as .xlsx.
        /// </summary>
        public bool ExportExcel(string file)
        {
            try
            {
                IWorkbook workbook = Path.GetExtension(file).ToLower().Equals(".xls")
                    ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
                IRow header = workbook.CreateSheet("Account").CreateRow(0);
                for (int i = 0; i < COLUMNS.Length; i++)
                {
                    header.CreateCell(i).SetCellValue(COLUMNS[i]);
                }

                using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(stream);
                }
                workbook.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The first sheet as a table: one column per header cell, one row per non-empty sheet
        /// row, every cell as the text Excel shows. Null when the file cannot be read.
        /// </summary>
        public DataTable ImportExcel(string file)
        {
            try
            {
                DataTable data = new DataTable();
                IWorkbook workbook;
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    workbook = WorkbookFactory.Create(stream);
                }
                ISheet sheet = workbook.GetSheetAt(0);
                DataFormatter formatter = new DataFormatter();

                IRow header = sheet.GetRow(sheet.FirstRowNum);
                for (int i = 0; i < header.LastCellNum; i++)
                {
                    data.Columns.Add(formatter.FormatCellValue(header.GetCell(i)).Trim());
                }

                for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row == null)
                        continue;

                    DataRow dataRow = data.NewRow();
                    bool empty = true;
                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        string text = formatter.FormatCellValue(row.GetCell(i)).Trim();
                        dataRow[i] = text;
                        empty = empty && text.Length == 0;
                    }
                    if (!empty)
                        data.Rows.Add(dataRow);
                }
                workbook.Close();
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The file names that occur in more than one row, each named once.
        /// </summary>
        public List<string> getRepData(DataTable data)
        {
            List<string> repeated = new List<string>();
            if (data == null || !data.Columns.Contains(COLUMNS[0]))
                return repeated;

            HashSet<string> seen = new HashSet<string>();
            foreach (DataRow row in data.Rows)
            {
                string name = row[COLUMNS[0]].ToString();
                if (!seen.Add(name) && !repeated.Contains(name))
                    repeated.Add(name);
            }
            return repeated;
        }

        /// <summary>
        /// One Account per row, its fields from the columns of the same names; null without data.
        /// </summary>
        public List<Account> toAccountList(DataTable data)
        {
            if (data == null)
                return null;

            List<Account> accounts = new List<Account>();
            foreach (DataRow row in data.Rows)
            {
                Account account = new Account();
                foreach (string column in COLUMNS)
                {
                    if (data.Columns.Contains(column))
                        typeof(Account).GetProperty(column).SetValue(account, row[column].ToString());
                }
                accounts.Add(account);
            }
            return accounts;
        }
    }
}
