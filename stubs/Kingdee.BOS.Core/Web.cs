// Stand-in of the K3 Cloud platform: the web site the plug-ins' files live in (K3_WEB, default a temporary folder), its
// paths, and Excel files (read and written through NPOI).
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Kingdee.BOS.Core
{
    /// <summary>
    /// Gives the plug-ins a web site on disk and Excel files in it. SiteRoot is the K3_WEB folder,
    /// or K3Cloud/WebSite under the temporary folder, and the path helpers join it with site
    /// folders. EnterSite creates that folder and sets a request on the current thread, so
    /// HttpContext.Current.Server.MapPath resolves under it. Exports go through one workbook, which
    /// BeginExport must create before ExportToFile and EndExport run.
    /// </summary>
    public static class KeyConst
    {
        /// <summary>The site folder of the import templates.</summary>
        public const string IMPORTTEMPLATE_PATH = "ImportTemplate";
    }
}

namespace Kingdee.BOS.Util
{
    /// <summary>Paths of the web site: the folder K3_WEB (default: the temporary folder's K3Cloud/WebSite), virtual root "/".</summary>
    public static class PathUtils
    {
        public static string SiteRoot
        {
            get { return Environment.GetEnvironmentVariable("K3_WEB") ?? Path.Combine(Path.GetTempPath(), "K3Cloud", "WebSite"); }
        }

        public static string GetValidFileName(string fileName)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
            return fileName;
        }

        public static string GetPhysicalPath(string directory, string fileName) { return Path.Combine(SiteRoot, directory.Replace('\\', '/'), fileName); }
        public static string GetServerPath(string directory) { return "/" + directory.Replace('\\', '/').Trim('/') + "/"; }
        public static string GetServerPath(string directory, string fileName) { return GetServerPath(directory) + fileName; }

        /// <summary>A request of the site on this thread, so that Mono's System.Web maps its paths (HttpContext.Current.Server.MapPath).</summary>
        public static void EnterSite()
        {
            Directory.CreateDirectory(SiteRoot);
            AppDomain.CurrentDomain.SetData(".appPath", SiteRoot + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new SiteRequest(SiteRoot));
        }

        private class SiteRequest : SimpleWorkerRequest
        {
            private readonly string root;
            public SiteRequest(string root) : base("/", root + "/", "default.aspx", "", new StringWriter()) { this.root = root; }
            public override string MapPath(string path) { return Path.Combine(root, path.TrimStart('/')); }
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.Excel
{
    using Kingdee.BOS.Core.DynamicForm;

    /// <summary>Excel files of a view: a DataSet's tables written as sheets (.xls), a file's sheets read as tables of text cells.</summary>
    public class ExcelOperation : IDisposable
    {
        private HSSFWorkbook workbook;

        public ExcelOperation(IDynamicFormView view) { }

        public void BeginExport() { workbook = new HSSFWorkbook(); }

        public void ExportToFile(DataSet ds, string output)
        {
            foreach (DataTable table in ds.Tables)
            {
                ISheet sheet = workbook.CreateSheet(string.IsNullOrEmpty(table.TableName) ? "Sheet" + (workbook.NumberOfSheets + 1) : table.TableName);
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < table.Columns.Count; c++) row.CreateCell(c).SetCellValue(Convert.ToString(table.Rows[r][c]));
                }
            }
        }

        public void EndExport(string filePath)
        {
            using (var file = System.IO.File.Create(filePath)) workbook.Write(file);
        }

        public DataSet ReadFromFile(string filePath)
        {
            var ds = new DataSet();
            using (var file = System.IO.File.OpenRead(filePath))
            {
                IWorkbook book = WorkbookFactory.Create(file);
                for (int s = 0; s < book.NumberOfSheets; s++)
                {
                    ISheet sheet = book.GetSheetAt(s);
                    var table = new DataTable(sheet.SheetName);
                    for (int r = 0; r <= sheet.LastRowNum; r++)
                    {
                        IRow row = sheet.GetRow(r);
                        int cells = row == null ? 0 : row.LastCellNum;
                        while (table.Columns.Count < cells) table.Columns.Add();
                        var values = new object[table.Columns.Count];
                        for (int c = 0; c < cells; c++)
                        {
                            ICell cell = row.GetCell(c);
                            values[c] = cell == null ? "" : cell.CellType == CellType.Numeric ? cell.NumericCellValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : cell.ToString();
                        }
                        table.Rows.Add(values);
                    }
                    ds.Tables.Add(table);
                }
            }
            return ds;
        }

        public void Dispose() { }
    }
}
